// Stand-in for Microsoft.Phone.Controls.PhoneApplicationPage (Microsoft.Phone.dll): a page with an app bar, State, the back key and orientation.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : Page
    {
        private Dictionary<string, object> state = new Dictionary<string, object>();

        public PhoneApplicationPage()
        {
            SupportedOrientations = SupportedPageOrientation.Portrait;
            Orientation = PageOrientation.PortraitUp;
        }

        public IApplicationBar ApplicationBar { get; set; }

        /// <summary>Kept per page instance; it survives tombstoning.</summary>
        public IDictionary<string, object> State
        {
            // Readable at any time in this stub, unlike the phone, which throws
            // InvalidOperationException when State is used outside OnNavigatedTo through
            // OnNavigatedFrom.
            get { return state; }
        }

        public SupportedPageOrientation SupportedOrientations { get; set; }

        public PageOrientation Orientation { get; set; }

        public event EventHandler<CancelEventArgs> BackKeyPress;

        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            EventHandler<OrientationChangedEventArgs> handler = OrientationChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>The hardware back key: BackKeyPress, then OnBackKeyPress; true when the page cancelled it.</summary>
        internal bool PressBackKey()
        {
            CancelEventArgs e = new CancelEventArgs();
            EventHandler<CancelEventArgs> handler = BackKeyPress;
            if (handler != null)
            {
                handler(this, e);
            }
            OnBackKeyPress(e);
            return e.Cancel;
        }

        internal void KeepState(IDictionary<string, object> kept)
        {
            state = new Dictionary<string, object>(kept);
        }
    }
}
