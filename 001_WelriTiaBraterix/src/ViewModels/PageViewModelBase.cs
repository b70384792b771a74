/*
 * Base view model that raises PropertyChanged for subclasses and holds the ShowNetworkError flag
 * they check before showing error dialogs.
 */
using System.ComponentModel;
using WelriTia.Utility;
using System.Windows;

namespace WelriTia.Braterix.ViewModels
{
    public class PageViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool ShowNetworkError
        {
            get;
            set;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            // The handler is copied first, so an unsubscribe between the check and the call cannot
            // make it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
