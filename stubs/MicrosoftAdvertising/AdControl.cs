// Stand-in for the Microsoft Advertising SDK for Windows Phone: an ad service, so it shows no ad and reports that as the SDK's error.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Advertising
{
    public class AdErrorEventArgs : EventArgs
    {
        public AdErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; private set; }
    }
}

namespace Microsoft.Advertising.Mobile.UI
{
    public class AdControl : Control
    {
        private readonly string adUnitId;

        /// <summary>Like the SDK's control, it asks for its first ad once it is on the page.</summary>
        public AdControl(string applicationId, string adUnitId, bool isAutoRefreshEnabled)
        {
            this.adUnitId = adUnitId;
            Loaded += (sender, e) => Refresh();
        }

        public event EventHandler AdRefreshed;

        public event EventHandler<Microsoft.Advertising.AdErrorEventArgs> ErrorOccurred;

        public event EventHandler IsEngagedChanged;

        public bool IsAutoCollapseEnabled { get; set; }

        public bool IsEngaged { get; private set; }

        /// <summary>
        /// Asks for an ad; there is never one here, so ErrorOccurred follows on the UI thread.
        /// </summary>
        public void Refresh()
        {
            Microsoft.Phone.Tasks.PhoneOutput.Write("ad requested for unit " + adUnitId + ": no ad");
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (ErrorOccurred != null)
                {
                    ErrorOccurred(this, new Microsoft.Advertising.AdErrorEventArgs(new Exception("No ad available.")));
                }
            });
        }
    }
}
