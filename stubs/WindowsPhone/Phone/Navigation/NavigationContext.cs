// Stand-in for System.Windows.Navigation.NavigationContext (phone platform): the query string of the page's URI.
using System;
using System.Collections.Generic;

namespace System.Windows.Navigation
{
    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }

        /// <summary>"a=1&amp;b=x%20y" → {a: "1", b: "x y"}: keys and values are URL-decoded once, as the phone does ('+' stays).</summary>
        internal static NavigationContext FromUri(Uri uri)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            string text = uri.OriginalString;
            int mark = text.IndexOf('?');
            if (mark >= 0)
            {
                foreach (string pair in text.Substring(mark + 1).Split('&'))
                {
                    if (pair.Length == 0)
                    {
                        continue;
                    }
                    int equals = pair.IndexOf('=');
                    string key = equals < 0 ? pair : pair.Substring(0, equals);
                    string value = equals < 0 ? "" : pair.Substring(equals + 1);
                    query[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
                }
            }
            return new NavigationContext(query);
        }
    }
}
