/*
 * Manages the user's login to the remote site and the credentials it yields. Login either reuses
 * the ID, key and chk values cached in settings while their stored expiry is still in the future,
 * or posts the user name and password as a form. On success the response must contain a fixed
 * marker text, and the wl_user cookie is split into id, k and chk. Those values are cached and,
 * through PreProcessUrl, appended to request URLs while LoadingStatus.IsDataLoaded is true.
 * LoadingStatus tracks progress and is announced through NotifyPropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using WelriTia.Utility;
using System.Windows;
using WelriTia.Braterix.Utility;
using System.Net;
using System.Windows.Resources;
namespace WelriTia.Braterix.ViewModels
{
    /// <summary>
    /// 用户账户管理模块
    /// </summary>
    public class AccountManagerViewModel:PageViewModelBase
    {
        private const string LoginUrl = "http://3g.braterix.cn/action/user_logon.jsp";
        private static AccountManagerViewModel _instance;
        public LoadingStatus LoadingStatus { get; set; }
        /// <summary>
        /// The setter allows replacing the shared instance. Every construction reinstalls its own
        /// PreProcessUrl as the global HttpRequestData.UrlPreprocessDelegate, so the instance built
        /// last decides how URLs are rewritten.
        /// </summary>
        public static AccountManagerViewModel SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new AccountManagerViewModel();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }
        string userName;
        public string UserName
        {
            get
            {
                return userName;
            }
            set
            {
                userName = value;
                NotifyPropertyChanged("UserName");
            }
        }
        string password;
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                password = value;
                NotifyPropertyChanged("Password");
            }
        }
        /// <summary>
        /// "0" for ID and Key and an empty CHK mean "not logged in". HasLoggedIn, LoadCachedCookies
        /// and Logout all rely on these values.
        /// </summary>
        public string LoggedIn_ID { get; set; }
        public string LoggedIn_Key { get; set; }
        public string LoggedIn_CHK { get; set; }
        public AccountManagerViewModel()
        {
            LoadingStatus = new LoadingStatus();
            HttpRequestData.UrlPreprocessDelegate = PreProcessUrl;
        }
        /// <summary>
        /// These keys are read back by LoadCachedCookies on the next non-forced Login.
        /// </summary>
        public void SaveUserInfo()
        {
            SettingManager.StoreSetting<string>("UserName", UserName);
            SettingManager.StoreSetting<string>("Password", Password);
        }
        public void ClearUserInfo()
        {
            SettingManager.RemoveSetting("UserName");
            SettingManager.RemoveSetting("Password");
            UserName = "";
            Password = "";
        }
        /// <summary>
        /// Stored UserName and Password are kept. Because the cached ID is removed, a later
        /// Login(false) ends as not loaded and does not resubmit; only Login(true) posts the form
        /// again.
        /// </summary>
        public void Logout()
        {
            LoggedIn_ID = "0";
            LoggedIn_Key = "0";
            LoggedIn_CHK = "";
            SettingManager.RemoveSetting("LoginID");
            SettingManager.RemoveSetting("LoginKey");
            SettingManager.RemoveSetting("LoginCHK");
            SettingManager.RemoveSetting("LoginExprTime");
            LoadingStatus.IsDataLoaded = false;
            NotifyPropertyChanged("LoadingStatus");
        }
        /// <summary>
        /// 检测是否已经登录
        /// </summary>
        public bool HasLoggedIn()
        {
           // All four checks must hold. A cached ID without a chk value, or one loaded while
           // IsDataLoaded is false, counts as logged out.
           return LoadingStatus.IsDataLoaded&&LoggedIn_ID!="0"&&LoggedIn_Key!="0"&&LoggedIn_CHK!="";
        }
        /// <summary>
        /// Without forceRefresh, it returns if a login is in progress or already done; for example,
        /// IsLoading true with forceRefresh false does nothing. With forceRefresh, the form is
        /// always posted, even while another login is in flight.
        /// </summary>
        public void Login(bool forceRefresh)
        {
            if (LoadingStatus.IsLoading || LoadingStatus.IsDataLoaded)
            {
                if (!forceRefresh)
                {
                    return;
                }
            }
            // Each path later clears IsLoading, either through SetLoadingStatus or through the
            // empty-input branch of SubmitLogIn.
            LoadingStatus.IsLoading = true;
            if (forceRefresh)
            {
                SubmitLogIn();
                return;
            }
            LoadCachedCookies();
        } 
        #region 用户数据管理工具
        DateTime loginExpireTime;
        private void LoadCachedCookies()
        {
            UserName = SettingManager.TryGetSetting<string>("UserName", "");
            Password = SettingManager.TryGetSetting<string>("Password", "");
            loginExpireTime = SettingManager.TryGetSetting<DateTime>("LoginExprTime", DateTime.MinValue);
            LoggedIn_ID = SettingManager.TryGetSetting<string>("LoginID", "0");
            LoggedIn_Key = SettingManager.TryGetSetting<string>("LoginKey", "0");
            LoggedIn_CHK = SettingManager.TryGetSetting<string>("LoginCHK", "");
            // Resubmission is due when no expiry was stored (the MinValue default) or the expiry
            // is at or before now. For example, a cookie that expired yesterday triggers a new
            // form post.
            bool shouldResubmit = loginExpireTime == DateTime.MinValue || DateTime.Compare(loginExpireTime, DateTime.Now) <= 0;
            // Either cache branch needs an ID other than "0" and a non-empty CHK. A resubmit posts
            // the UserName and Password just loaded from settings.
            if (shouldResubmit && LoggedIn_ID != "0" && LoggedIn_CHK != "")
            {
                Logger.Log("Submit login request to remote server");
                SubmitLogIn();
                return;
            }
            else if (!shouldResubmit && LoggedIn_ID != "0" && LoggedIn_CHK != "")
            {
                Logger.Log("Loaded login status from cache");
                SetLoadingStatus(false, true);
            }
            else
            {
                // With no usable cached login, the status becomes not loading and not loaded, and
                // no request is sent.
                SetLoadingStatus(false, false);
            }
        }
        /// <summary>
        /// Writes the same four keys that LoadCachedCookies reads and Logout removes.
        /// </summary>
        private void SaveLogIn()
        {
            SettingManager.StoreSetting<DateTime>("LoginExprTime", loginExpireTime);
            SettingManager.StoreSetting<string>("LoginID", LoggedIn_ID);
            SettingManager.StoreSetting<string>("LoginKey", LoggedIn_Key);
            SettingManager.StoreSetting<string>("LoginCHK", LoggedIn_CHK);
        }
        #endregion
        #region 用户登录管理
        private void SubmitLogIn()
        {
            // Here IsLoading is cleared directly, without NotifyPropertyChanged, unlike the
            // SetLoadingStatus paths.
            if (string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password))
            {
                Utilities.ShowMessage(" ", "请输入用户名和密码", "确认");
                LoadingStatus.IsLoading = false;
                return;
            }
            string strRequestBody = string.Format("b=null&user_name={0}&user_passwd={1}&is_auto=1&act={2}",
                HttpUtility.UrlEncode(userName), HttpUtility.UrlEncode(password), HttpUtility.UrlEncode("登录社区"));
            HttpRequestData requestData = new HttpRequestData(LoginUrl, strRequestBody.ToString(), "POST");
            requestData.ContentType = "application/x-www-form-urlencoded";
            // Replaces the shared static container. Callback later reads the wl_user cookie from
            // it.
            WebRequestHelper.CookieContainer = new CookieContainer();
            WebRequestManager.Instance.QueueRequest(Callback, requestData, WelriTia.Utility.WebRequestPriority.High);

        }
        private void Callback(WebRequestHelper request)
        {
            try
            {
                // An empty response is reported as a network problem and leaves the status not
                // loaded.
                if (request.ResponseData.Response == null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => { SetLoadingStatus(false, false); });
                    Utilities.ShowMessage(" ", "登录失败，请确认网络是否正常", "确认");
                    return;
                }
                byte[] buffer = request.ResponseData.Response.ToArray();
                // The body is decoded as UTF-8 and searched for a fixed success text; only an
                // exact substring match counts.
                string loginResult = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                bool loggedIn = false;
                if (loginResult.Contains("已成功登录,页面自动跳转回登录前的页面"))
                {
                    CookieCollection cookies = WebRequestHelper.CookieContainer.GetCookies(new Uri("http://3g.braterix.cn"));
                    foreach (Cookie cookie in cookies)
                    {
                        if (cookie.Name == "wl_user")
                        {
                            // A value such as "id=12&k=ab&chk=cd" gives three keys. Any other
                            // count fails the login. A duplicate or differently named key throws,
                            // which the catch below reports as a network failure.
                            Dictionary<string, string> keys = GetLoginKeys(cookie.Value);
                            if (keys.Count == 3)
                            {
                                LoggedIn_ID = keys["id"];
                                LoggedIn_Key = keys["k"];
                                LoggedIn_CHK = keys["chk"];
                                // The cookie's expiry becomes the cache deadline that
                                // LoadCachedCookies compares with DateTime.Now.
                                loginExpireTime = cookie.Expires;
                                // The status change is posted to the UI dispatcher; SaveLogIn runs
                                // right after on the current thread.
                                Deployment.Current.Dispatcher.BeginInvoke(() => { SetLoadingStatus(false, true); });
                                SaveLogIn();
                                loggedIn = true;
                            }
                        }
                    }
                }
                if (!loggedIn)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => { SetLoadingStatus(false, false); });
                    Utilities.ShowMessage(" ", "登录失败，请确认用户名和密码正确", "确认");
                }
            }
            catch (Exception)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => { SetLoadingStatus(false, false); });
                Utilities.ShowMessage(" ", "登录失败，请确认网络是否正常", "确认");
            }
        }
        /// <summary>
        /// Updates both flags and raises one change notification for the whole LoadingStatus
        /// object.
        /// </summary>
        private void SetLoadingStatus(bool isLoading, bool isLoaded)
        {
            LoadingStatus.IsLoading = isLoading;
            LoadingStatus.IsDataLoaded = isLoaded;
            NotifyPropertyChanged("LoadingStatus");
        }
        /// <summary>
        /// Splits on '&amp;', then on '='. Pieces without exactly one '=', such as "flag" or
        /// "a=b=c", are skipped, and an empty string gives an empty dictionary. A repeated name
        /// makes Add throw.
        /// </summary>
        private Dictionary<string, string> GetLoginKeys(string keyValuePairString)
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();
            string[] keyPairs = keyValuePairString.Split('&');
            if (keyPairs != null && keyPairs.Length > 0)
            {
                foreach (string pair in keyPairs)
                {
                    string[] ps = pair.Split('=');
                    if (ps != null && ps.Length == 2)
                    {
                        keys.Add(ps[0], ps[1]);
                    }
                }
            }
            return keys;
        }
        #endregion
        /// <summary>
        /// Before login, URLs pass through unchanged. After login, the query is parsed, idwriter,
        /// key and chk are overwritten or added, and the query is rebuilt in dictionary enumeration
        /// order without re-encoding. For example, "p.jsp?a=1" becomes
        /// "p.jsp?a=1&amp;idwriter=ID&amp;key=K&amp;chk=C".
        /// </summary>
        string PreProcessUrl(string originalUrl)
        {
            if (!LoadingStatus.IsDataLoaded)
            {
                return originalUrl;
            }
            string resultUrl = null;
            try
            {
                Dictionary<string, string> keyValues = BrateRixUtility.GetQueryKeyValuesFromurl(originalUrl);
                keyValues["idwriter"] = LoggedIn_ID;
                keyValues["key"] = LoggedIn_Key;
                keyValues["chk"] = LoggedIn_CHK;
                string tmpStr = "";
                foreach (var item in keyValues)
                {
                    if (tmpStr != "")
                    {
                        tmpStr += "&";
                    }
                    tmpStr += item.Key + "=" + item.Value;
                }
                resultUrl = "";
                int index = originalUrl.IndexOf("?");
                // A '?' at position 0 is not treated as a query start, so "?" is appended to the
                // whole string. Any exception returns the original URL.
                if (index > 0)
                    resultUrl = originalUrl.Substring(0, index) + "?" + tmpStr;
                else
                    resultUrl = originalUrl + "?" + tmpStr;
            }
            catch (Exception)
            {
                resultUrl = originalUrl;
            }
            return resultUrl;
        }
    }
}
