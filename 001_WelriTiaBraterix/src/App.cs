/*
 * Wires the phone application's lifetime: the constructor hooks the unhandled-exception handler,
 * loads the XAML resources and builds the frame, and the lifecycle handlers save and restore
 * state. On deactivation the main-page and ReBang view models go into
 * PhoneApplicationService.State, and settings, reading history and offline articles are written
 * out. On reactivation after tombstoning, the view models are read back and a login is started.
 * Closing writes only the persistent stores. The frame becomes the visual root after its first
 * navigation.
 */
namespace WelriTia.Braterix {
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using WelriTia.Utility;
    using WelriTia.Braterix.ViewModels;
    using WelriTia.Braterix.Utility;
    using WelriTia.Braterix.Control;
    using WelriTia.Braterix.Models;
    using Microsoft.Phone.Shell;
    using Microsoft.Phone.Controls;

    public partial class App : Application {
        private const string StateKey_ReBangPageVM = "ReBangVM";
        private const string StateKey_MainPagePageVM = "MainPageVM";

        public PhoneApplicationFrame RootFrame { get; private set; }
        public Notification NotificationControl { get; set; }

        /// <summary>
        /// Casts Application.Current, so other code can reach RootFrame and NotificationControl
        /// without being handed the App.
        /// </summary>
        public static App SharedInstance { 
            get { return (App)App.Current; }
        }

        private bool phoneApplicationInitialized = false;
        
        public App() {
            WelriTia.Utility.Logger.Log("Initializing App");
            UnhandledException += Application_UnhandledException;
           
            // InitializeComponent must run first, because InitializePhoneApplication reads the
            // mainAppFrameStyle resource that it loads.
            InitializeComponent();
            InitializePhoneApplication();
            
            // With a debugger attached, this shows the frame-rate counter and turns off idle
            // detection so the phone does not lock during a debug session.
            if (Debugger.IsAttached) {
                Current.Host.Settings.EnableFrameRateCounter = true;
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

            ThemeManager.ApplyCustomThemes(false);
        }

        private void Application_Launching(object sender, LaunchingEventArgs e) {
        }

        private void Application_Activated(object sender, ActivatedEventArgs e) {
            // When the process stayed in memory, the static view models are still alive. Only
            // after tombstoning are they rebuilt from saved state, with null passed as the
            // fallback for an absent key.
            if (!e.IsApplicationInstancePreserved) {
                ReBangViewModel.Instance = Utilities.GetValue<ReBangViewModel>(
                                                        PhoneApplicationService.Current.State, StateKey_ReBangPageVM, null);
                MainPageViewModel.Instance = Utilities.GetValue<MainPageViewModel>(
                                                        PhoneApplicationService.Current.State, StateKey_MainPagePageVM, null);
                
                // A null Instance means nothing was restored, so there are no category keys to
                // refill.
                if (MainPageViewModel.Instance != null) {
                    MainPageViewModel.Instance.RepopulateCategoryKeys();
                }

                AccountManagerViewModel.SharedInstance.Login(false);
            }
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e) {
            Utilities.SaveState(PhoneApplicationService.Current.State, StateKey_MainPagePageVM,   MainPageViewModel.Instance);
            Utilities.SaveState(PhoneApplicationService.Current.State, StateKey_ReBangPageVM, ReBangViewModel.Instance);

            SettingManager.Save();
            HistoricalArticleManager.SharedInstance.SaveToDisk();
            OfflineReadingViewModel.SharedInstance.SaveToIsolatedStorage();
        }

        /// <summary>
        /// The State dictionary does not survive a full close, so only the persistent stores are
        /// written here.
        /// </summary>
        private void Application_Closing(object sender, ClosingEventArgs e) {
            SettingManager.Save();
            HistoricalArticleManager.SharedInstance.SaveToDisk();
            OfflineReadingViewModel.SharedInstance.SaveToIsolatedStorage();
        }

        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e) {
            if (Debugger.IsAttached) {
                Debugger.Break();
            }
        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e) {
            if (Debugger.IsAttached) {
                Logger.Log("Exception:{0}\nMessage: {1}\nStackTrace:{2}", e.ExceptionObject.ToString(), e.ExceptionObject.Message, e.ExceptionObject.StackTrace);
                Debugger.Break();
            }
        }

        /// <summary>
        /// The flag makes a second call a no-op, so the frame and its handlers are created once.
        /// </summary>
        private void InitializePhoneApplication() {
            if (phoneApplicationInitialized)
                return;

            RootFrame = new PhoneApplicationFrame();
            RootFrame.Style = (Style)Resources["mainAppFrameStyle"];

            RootFrame.Navigated += CompleteInitializePhoneApplication;

            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            phoneApplicationInitialized = true;
        }

        /// <summary>
        /// Runs on the frame's first Navigated event. The frame becomes RootVisual only then, and
        /// the handler detaches itself so later navigations skip it.
        /// </summary>
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e) {
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #region Custom Controls

        /// <summary>
        /// Keeps a reference to the Notification control once it loads. NotificationControl stays
        /// null until then.
        /// </summary>
        private void Notification_Loaded(object sender, RoutedEventArgs e) {
            NotificationControl = sender as Notification;
        }

        #endregion
	}
}
