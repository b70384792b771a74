// Stand-in for System.Windows.Controls.Frame (phone platform): the ContentControl that shows the current page; its NavigationService does the navigating.
using System.Windows.Navigation;

namespace System.Windows.Controls
{
    public class Frame : ContentControl
    {
        private readonly NavigationService navigationService;

        public Frame()
        {
            navigationService = new NavigationService(this);
        }

        public bool CanGoBack
        {
            get { return navigationService.CanGoBack; }
        }

        public Uri CurrentSource
        {
            get { return navigationService.CurrentSource; }
        }

        public Uri Source
        {
            get { return navigationService.CurrentSource; }
            set { navigationService.Navigate(value); }
        }

        public event NavigatingCancelEventHandler Navigating;

        public event NavigatedEventHandler Navigated;

        public event NavigationFailedEventHandler NavigationFailed;

        public bool Navigate(Uri source)
        {
            return navigationService.Navigate(source);
        }

        public void GoBack()
        {
            navigationService.GoBack();
        }

        internal NavigationService NavigationService
        {
            get { return navigationService; }
        }

        internal void RaiseNavigating(NavigatingCancelEventArgs e)
        {
            NavigatingCancelEventHandler handler = Navigating;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        internal void RaiseNavigated(NavigationEventArgs e)
        {
            NavigatedEventHandler handler = Navigated;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        internal void RaiseNavigationFailed(NavigationFailedEventArgs e)
        {
            NavigationFailedEventHandler handler = NavigationFailed;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
