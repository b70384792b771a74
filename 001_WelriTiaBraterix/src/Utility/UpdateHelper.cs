/*
 * Finds the latest published version number at most about once a day. CheckVersionDaily answers
 * from the in-memory LatestVersion, or from the stored setting when the last check is under a day
 * old. Otherwise GetCurVersionNum queues an HTTP request, and HttpRequestCallBack parses the
 * response, stores it with the check time and passes it on. The callback waits in a static field
 * until the response arrives, so only the most recent caller's callback receives the fetched
 * number. Exceptions are swallowed throughout, and then no callback runs.
 */
using System;
using WelriTia.Utility;
using System.Text;
namespace WelriTia.Braterix.Utility
{
    public class UpdateHelper
    {
        private const string VersionUrl = "http://www.versionservice.example/GetSetting.aspx?type=ver&curver=2.2";
        private const string DateKey = "VersionCheckDate";
        private const string VersionKey = "Version";
        /// <summary>
        /// Shared by every caller; a second GetCurVersionNum before the first response replaces it.
        /// </summary>
        private static VersionNumberAvailable callback;
        /// <summary>
        /// Stays null until a positive version is fetched or a stored one is read, and is then
        /// reused for the rest of the process without a new check.
        /// </summary>
        public static double? LatestVersion;
        public static void CheckVersionDaily(VersionNumberAvailable callback)
        {
            try
            {
                if (LatestVersion==null)
                {
                    DateTime date=DateTime.Now;
                    // The fallback of 25 hours ago is more than a day old, so when it is used the
                    // test below triggers a fetch.
                    DateTime lastCheck=SettingManager.TryGetSetting(DateKey, date.Subtract(new TimeSpan(25, 0, 0)));
                    string lastVersion = SettingManager.TryGetSetting(VersionKey, "");
                    // Days counts whole days, so a fetch happens only after 24 hours or more, or
                    // when no version has been stored.
                    if (date.Subtract(lastCheck).Days >= 1 || lastVersion == "") // one day passed
                    {
                        GetCurVersionNum(callback);
                    }
                    else
                    {
                        // A stored value that does not parse throws into the empty catch, and the
                        // callback is not called.
                        LatestVersion=Convert.ToDouble(lastVersion, System.Globalization.CultureInfo.InvariantCulture);
                        callback(LatestVersion.Value);
                    }
                }
                else
	            {
                    callback(LatestVersion.Value);
	            }
            }
            catch (Exception)
            {

            }
        }
        public static void GetCurVersionNum(VersionNumberAvailable callback)
        {
            UpdateHelper.callback = callback;
            HttpRequestData hd = new HttpRequestData(VersionUrl);
            hd.AllowRedirect = true;
            WebRequestManager.Instance.QueueRequest(new WebRequestCallback(HttpRequestCallBack), hd, WebRequestPriority.Middle);
            return;
        }
        private static void HttpRequestCallBack(WebRequestHelper request)
        {
            try
            {
                if (request.ResponseData != null && request.ResponseData.Response != null)
                {
                    byte[] buffer = request.ResponseData.Response.ToArray();
                    string latestVersion = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                    double dnum = -1;
                    try
                    {
                        dnum =Convert.ToDouble(latestVersion, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    {
                      
                    }
                    // Only a positive number is stored, so a failed fetch leaves LatestVersion
                    // null and the next call fetches again; the callback still receives -1.
                    if (dnum>0)
                    {
                        SettingManager.StoreSetting(VersionKey, latestVersion);
                        SettingManager.StoreSetting(DateKey, DateTime.Now);
                        SettingManager.Save();
                        LatestVersion = dnum;
                    }
                     if (callback != null)
                    {
                        callback(dnum);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
     
    }
   
}
