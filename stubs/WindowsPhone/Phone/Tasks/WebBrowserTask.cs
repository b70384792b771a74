// Stand-in for Microsoft.Phone.Tasks.WebBrowserTask (Microsoft.Phone.dll): Show prints the address the phone's browser would open.
using System;

namespace Microsoft.Phone.Tasks
{
    public sealed class WebBrowserTask
    {
        /// <summary>The address as a string (the 7.0 property; 7.1 prefers Uri).</summary>
        public string URL { get; set; }

        public Uri Uri { get; set; }

        public void Show()
        {
            string address = Uri != null ? Uri.OriginalString : URL;
            PhoneOutput.Write("web browser: " + address);
        }
    }
}
