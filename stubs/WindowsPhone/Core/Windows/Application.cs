// Stand-in for Silverlight's System.Windows.Application (Current, Resources, RootVisual, XAML loading, resource streams).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Resources;

namespace System.Windows
{
    public class Application
    {
        // Per application, as each start is a new process on the phone (the app may change these brushes in place).
        private readonly ResourceDictionary systemTheme = SystemTheme.Create();
        private UIElement rootVisual;
        private ResourceDictionary resources;

        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            Host = new SilverlightHost();
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current { get; private set; }

        // The application's resources; keys it lacks come from the phone's theme resources.
        public ResourceDictionary Resources
        {
            get { return resources; }
            set
            {
                resources = value;
                resources.Fallback = systemTheme;
            }
        }

        public SilverlightHost Host { get; private set; }

        public IList ApplicationLifetimeObjects { get; private set; }

        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                // This stub lets RootVisual be replaced at any time, unlike Silverlight, where it
                // can be set only once.
                if (rootVisual == value)
                {
                    return;
                }
                if (rootVisual != null)
                {
                    rootVisual.SetLoaded(false);
                }
                rootVisual = value;
                if (rootVisual != null)
                {
                    rootVisual.SetLoaded(true);
                }
            }
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }

        // A file shipped with the application: "Resources/help.html" or "/Assembly;component/path".
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            // In this stub only resources embedded in an assembly are found, unlike Silverlight on
            // the phone, which also reads files shipped as content in the application package.
            Stream stream = ComponentResources.Open(uriResource);
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }

        // An exception that UI work did not catch: raised as UnhandledException and printed to stderr.
        internal static void ReportUnhandledException(Exception e)
        {
            Console.Error.WriteLine("[ui] unhandled exception: " + e);
            Application app = Current;
            if (app == null || app.UnhandledException == null)
            {
                return;
            }
            try
            {
                // Handled is not read back after the handlers run, so the UI thread goes on either
                // way in this stub, unlike Silverlight on the phone, where an exception left
                // unhandled closes the app.
                app.UnhandledException(app, new ApplicationUnhandledExceptionEventArgs(e, false));
            }
            catch (Exception inner)
            {
                Console.Error.WriteLine("[ui] exception in UnhandledException handler: " + inner);
            }
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }

    public interface IApplicationService
    {
        void StartService(ApplicationServiceContext context);

        void StopService();
    }

    public class ApplicationServiceContext
    {
        public ApplicationServiceContext()
        {
            ApplicationInitParams = new Dictionary<string, string>();
        }

        public Dictionary<string, string> ApplicationInitParams { get; private set; }
    }

    public class Deployment : DependencyObject
    {
        private static readonly Deployment current = new Deployment();

        public static Deployment Current
        {
            get { return current; }
        }
    }
}
