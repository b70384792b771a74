// Stand-in for System.Windows.Navigation.NavigationService (phone platform): creates pages from their XAML, keeps the back stack and calls the pages' navigation methods.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Controls;
using System.Windows.Markup;
using Microsoft.Phone.Controls;

namespace System.Windows.Navigation
{
    /// <summary>
    /// Navigate and GoBack return at once; the navigation runs in a following UI dispatcher item, as on the phone:
    /// Navigating (cancellable) and the old page's OnNavigatingFrom, the new page created from the XAML resource of
    /// its path in the application's assembly (or the previous page instance when going back), the old page's
    /// OnNavigatedFrom, the frame's Navigated, the new page's OnNavigatedTo, and last the frame's Content, so the
    /// page's Loaded comes after OnNavigatedTo.
    /// </summary>
    public sealed class NavigationService
    {
        private readonly Frame frame;
        private readonly List<KeyValuePair<Uri, Page>> backStack = new List<KeyValuePair<Uri, Page>>();

        internal NavigationService(Frame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        public Uri CurrentSource { get; private set; }

        public Uri Source
        {
            get { return CurrentSource; }
            set { Navigate(value); }
        }

        internal Page CurrentPage { get; private set; }

        /// <summary>The pages behind the current one, most recent first.</summary>
        internal IEnumerable<KeyValuePair<Uri, Page>> BackStack
        {
            get
            {
                List<KeyValuePair<Uri, Page>> entries = new List<KeyValuePair<Uri, Page>>(backStack);
                entries.Reverse();
                return entries;
            }
        }

        public bool Navigate(Uri source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            Deployment.Current.Dispatcher.BeginInvoke(() => Run(source, NavigationMode.New));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack)
            {
                throw new InvalidOperationException("Cannot go back when CanGoBack is false.");
            }
            Deployment.Current.Dispatcher.BeginInvoke(() => Run(null, NavigationMode.Back));
        }

        private void Run(Uri uri, NavigationMode mode)
        {
            Page target = null;
            if (mode == NavigationMode.Back)
            {
                if (backStack.Count == 0)
                {
                    return;
                }
                uri = backStack[backStack.Count - 1].Key;
                target = backStack[backStack.Count - 1].Value;
            }

            Page old = CurrentPage;
            NavigatingCancelEventArgs navigating = new NavigatingCancelEventArgs(uri, mode);
            frame.RaiseNavigating(navigating);
            if (old != null && !navigating.Cancel)
            {
                old.NavigatingFrom(navigating);
            }
            if (navigating.Cancel)
            {
                return;
            }

            if (target == null)
            {
                try
                {
                    target = CreatePage(uri);
                }
                catch (Exception e)
                {
                    NavigationFailedEventArgs failed = new NavigationFailedEventArgs(uri, e);
                    frame.RaiseNavigationFailed(failed);
                    if (!failed.Handled)
                    {
                        ExceptionDispatchInfo.Capture(e).Throw();
                    }
                    return;
                }
                target.NavigationContext = NavigationContext.FromUri(uri);
                target.NavigationService = this;
            }

            NavigationEventArgs args = new NavigationEventArgs(target, uri, mode);
            if (old != null)
            {
                old.NavigatedFrom(args);
            }
            if (mode == NavigationMode.Back)
            {
                backStack.RemoveAt(backStack.Count - 1);
            }
            else if (old != null)
            {
                backStack.Add(new KeyValuePair<Uri, Page>(CurrentSource, old));
            }
            Show(target, uri, args);
        }

        private void Show(Page page, Uri uri, NavigationEventArgs args)
        {
            CurrentPage = page;
            CurrentSource = uri;
            frame.RaiseNavigated(args);
            page.NavigatedTo(args);
            frame.Content = page;
        }

        /// <summary>The app is left (Start, a launcher, or back from the first page): the page's OnNavigatingFrom (not cancelable) and OnNavigatedFrom.</summary>
        internal void Leave()
        {
            if (CurrentPage != null)
            {
                CurrentPage.NavigatingFrom(new NavigatingCancelEventArgs(new Uri("app://external/"), NavigationMode.New));
                CurrentPage.NavigatedFrom(new NavigationEventArgs(null, new Uri("app://external/"), NavigationMode.New));
            }
        }

        /// <summary>
        /// The app comes back: the current page (a new instance from its URI with the old State, when the app was
        /// tombstoned) is navigated to again with NavigationMode.Back.
        /// </summary>
        internal void Return(bool instancePreserved)
        {
            Page page = CurrentPage;
            if (page == null)
            {
                return;
            }
            if (!instancePreserved)
            {
                Page fresh = CreatePage(CurrentSource);
                fresh.NavigationContext = NavigationContext.FromUri(CurrentSource);
                fresh.NavigationService = this;
                PhoneApplicationPage oldPhonePage = page as PhoneApplicationPage;
                PhoneApplicationPage freshPhonePage = fresh as PhoneApplicationPage;
                if (oldPhonePage != null && freshPhonePage != null)
                {
                    freshPhonePage.KeepState(oldPhonePage.State);
                }
                page = fresh;
            }
            Show(page, CurrentSource, new NavigationEventArgs(page, CurrentSource, NavigationMode.Back));
        }

        /// <summary>"/Page.xaml?k=v" → the page whose XAML resource is "Page.xaml" in the application's assembly.</summary>
        private static Page CreatePage(Uri uri)
        {
            if (uri.IsAbsoluteUri)
            {
                throw new ArgumentException("Navigation is only supported to relative URIs that are fragments, or begin with '/', or which contain ';component/'.");
            }
            string path = uri.OriginalString;
            int end = path.IndexOfAny(new[] { '?', '#' });
            if (end >= 0)
            {
                path = path.Substring(0, end);
            }
            Assembly assembly = Application.Current.GetType().Assembly;
            int component = path.IndexOf(";component/", StringComparison.Ordinal);
            if (component >= 0)
            {
                assembly = Assembly.Load(path.Substring(1, component - 1));
                path = path.Substring(component + ";component/".Length);
            }
            path = path.TrimStart('/');
            Type type = XamlReader.GetClassType(assembly, path);
            if (type == null)
            {
                throw new InvalidOperationException("No XAML was found at the location '/" + path + "'.");
            }
            try
            {
                return (Page)Activator.CreateInstance(type);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
