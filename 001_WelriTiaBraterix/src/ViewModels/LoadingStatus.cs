/*
 * Holds loading state for binding. IsLoading raises change notification but IsDataLoaded does not.
 * SetStatus writes both values, either at once or, when runAsyncInUIThread is true, later through
 * the dispatcher so that a background thread can update bound values.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelriTia.Braterix.ViewModels
{
    public class LoadingStatus : PageViewModelBase
    {
        private bool _isLoading;
        public bool IsDataLoaded
        {
            get;
            set;
        }

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                NotifyPropertyChanged("IsLoading");
            }
        }

        public void SetStatus(bool loaded, bool loading, bool runAsyncInUIThread)
        {
            if (runAsyncInUIThread)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        IsDataLoaded = loaded;
                        IsLoading = loading;
                    });
            }
            else
            {
                IsDataLoaded = loaded;
                IsLoading = loading;
            }
        }
    }
}
