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

        /// <summary>Stand-in extra: what the phone keeps of a tombstoned app's frame: each page's URI and State, the current page last.</summary>
        public List<KeyValuePair<Uri, IDictionary<string, object>>> Journal()
        {
            return NavigationService.Journal();
        }

        /// <summary>
        /// Stand-in extra: the app's new frame after a tombstone takes the journal back; the pages are made again
        /// from their URIs with their State when navigated to, the current one now (NavigationMode.Back).
        /// </summary>
        public void Restore(List<KeyValuePair<Uri, IDictionary<string, object>>> journal)
        {
            NavigationService.Restore(journal);
        }

        /// <summary>Stand-in extra: the URIs of the back stack, most recent first.</summary>
        public IEnumerable<Uri> BackStackUris
        {
            get { return NavigationService.BackStack.Select(entry => entry.Key).ToArray(); }
        }
    }
}
