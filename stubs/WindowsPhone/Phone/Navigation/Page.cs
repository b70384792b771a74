// Stand-in for System.Windows.Controls.Page (phone platform): a UserControl the frame navigates to.
using System.Windows.Navigation;

namespace System.Windows.Controls
{
    public class Page : UserControl
    {
        public NavigationContext NavigationContext { get; internal set; }

        public NavigationService NavigationService { get; internal set; }

        public string Title { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }

        internal void NavigatedTo(NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void NavigatedFrom(NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }

        internal void NavigatingFrom(NavigatingCancelEventArgs e)
        {
            OnNavigatingFrom(e);
        }
    }
}
