// Stand-in for the phone's System.Net.HttpUtility (System.Windows.dll), over System.Net.WebUtility.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string HtmlDecode(string html)
        {
            return WebUtility.HtmlDecode(html);
        }

        // Form encoding as on the phone: UTF-8, a space becomes '+'.
        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }

        public static string UrlDecode(string url)
        {
            return WebUtility.UrlDecode(url);
        }
    }
}
