// Stand-in for Microsoft.Phone.Controls.PhoneApplicationFrame (Microsoft.Phone.dll): the app's root frame, with the phone driver's hardware keys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationFrame : Frame
    {
        /// <summary>
        /// Stand-in extra: the hardware back key (call on the UI thread). The page's BackKeyPress may cancel it;
        /// otherwise the frame goes back. Returns false when there is no page to go back to: the app is to close.
        /// </summary>
        public bool PressBackKey()
        {
            PhoneApplicationPage page = NavigationService.CurrentPage as PhoneApplicationPage;
            if (page != null && page.PressBackKey())
            {
                return true;
            }
            if (CanGoBack)
            {
                GoBack();
                return true;
            }
            return false;
        }

        /// <summary>Stand-in extra: the app is left (closing, or deactivated): the page's OnNavigatingFrom and OnNavigatedFrom.</summary>
        public void LeaveApp()
        {
            NavigationService.Leave();
        }

        /// <summary>
        /// Stand-in extra: the app comes back to the foreground: the current page is navigated to again
        /// (NavigationMode.Back); after tombstoning (instancePreserved false) as a new instance keeping its State.
        /// </summary>
        public void ReturnToApp(bool instancePreserved)
        {
            NavigationService.Return(instancePreserved);
        }

        /// <summary>Stand-in extra: the URIs of the back stack, most recent first.</summary>
        public IEnumerable<Uri> BackStackUris
        {
            get { return NavigationService.BackStack.Select(entry => entry.Key).ToArray(); }
        }
    }
}
