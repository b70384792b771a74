/*
 * Describes one HTTP request: URL, method, body bytes, headers, content type, user agent, referer,
 * timeout, redirect flag and a caller-owned Tag. Every constructor except the copy constructor
 * chains to the byte-array one, which sets the defaults. A URL-only request becomes a GET with an
 * empty body. Each URL assignment can be rewritten by the static UrlPreprocessDelegate while
 * AppendAuthenticateParametersToUrl is true.
 */
namespace WelriTia.Utility
{
    using System.Collections.Generic;

    public delegate string UrlPreProcessDelegate(string originalUrl);

    /// <summary>
    /// Http Request
    /// </summary>
    public class HttpRequestData
    {
        private const int DefaultTimeout = 60;
        private byte[] postData;
        private Dictionary<string, string> headers;
        private string _url;

        /// <summary>
        /// Static, so one delegate applies to every instance; setting it later affects only URLs
        /// assigned afterwards.
        /// </summary>
        public static UrlPreProcessDelegate UrlPreprocessDelegate
        {
            get;
            set;
        }

        public byte[] PostData
        {
            get
            {
                return this.postData;
            }
        }

        public string RequestMethod
        {
            get;
            set;
        }

        /// <summary>
        /// Return headers dictionary.
        /// </summary>
        public Dictionary<string, string> Headers
        {
            get
            {
                return headers;
            }

            set
            {
                headers = value;
            }
        }

        public string ContentType
        {
            get;
            set;
        }

        public string UserAgent
        {
            get;
            set;
        }

        public HttpRequestData(string url, byte[] postData, string method)
            : this(url, postData, method, DefaultTimeout)
        {
        }

        public HttpRequestData(string url, byte[] postData, string method, int timeout)
        {
            // Set before Url so the setter runs the preprocess delegate on the constructor's URL.
            this.AppendAuthenticateParametersToUrl = true;
            this.Url = url;
            this.postData = postData;
            this.RequestMethod = method;
            this.Timeout = timeout;
            this.Headers = new Dictionary<string, string>(5);
            // Redirects are off by default; WebRequestHelper copies this to AllowAutoRedirect.
            this.AllowRedirect = false;
            this.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.5; Trident/3.1; IEMobile/7.0; Microsoft; XDeviceEmulator)";
        }

        public HttpRequestData(string url, string postString, string method)
            : this(url, postString, method, DefaultTimeout)
        {
        }

        /// <summary>
        /// The string body is encoded as UTF-8. The URL-only constructors pass an empty string,
        /// which gives an empty array rather than null.
        /// </summary>
        public HttpRequestData(string url, string postString, string method, int timeout)
            : this(url, System.Text.Encoding.UTF8.GetBytes(postString), method, timeout)
        {
        }

        public HttpRequestData(string url)
            : this(url, DefaultTimeout)
        {
        }

        public HttpRequestData(string url, int timeout)
            : this(url, "", "GET", timeout)
        {
        }

        public HttpRequestData(HttpRequestData requestData)
        {
            // AppendAuthenticateParametersToUrl is still false at this point, so the already
            // processed URL is copied without running the delegate again; the flag is copied last.
            this.Url = requestData.Url;
            this.postData = requestData.postData;
            this.RequestMethod = requestData.RequestMethod;
            // The headers dictionary and the postData array are shared with the source, not
            // duplicated, so changing one request's headers changes the other's.
            this.headers = requestData.Headers;
            this.ContentType = requestData.ContentType;
            this.Timeout = requestData.Timeout;
            this.AllowRedirect = requestData.AllowRedirect;
            this.Tag = requestData.Tag;
            this.UserAgent = requestData.UserAgent;
            this.Referer = requestData.Referer;
            this.AppendAuthenticateParametersToUrl = requestData.AppendAuthenticateParametersToUrl;
        }

        public string Url
        {
            get
            {
                return _url;
            }

            set
            {
                string updatedUrl = value;
                // Both conditions are needed; e.g. with a delegate set but the flag false, the
                // value is stored unchanged.
                if (UrlPreprocessDelegate != null && AppendAuthenticateParametersToUrl)
                {
                    updatedUrl = UrlPreprocessDelegate.Invoke(updatedUrl);
                }

                _url = updatedUrl;
            }
        }

        public string Referer
        {
            get;
            set;
        }

        public int Timeout
        {
            get;
            set;
        }

        public bool AllowRedirect
        {
            get;
            set;
        }

        public object Tag
        {
            get;
            set;
        }

        public bool AppendAuthenticateParametersToUrl
        {
            get;
            set;
        }
    }
}
