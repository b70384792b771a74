/*
 * Chooses ad settings. The first read of Settings loads the copy kept in the settings store, and
 * if the last download is at least a day old or never happened, it queues a web request whose XML
 * reply replaces and stores the settings. Until a copy exists, built-in defaults are used. Click
 * tracking uses the same store: SetClickTime records the moment of a click, and
 * ShouldDisplayAdAfterClick hides ads until TimeToStopAfterClick seconds have passed.
 */
namespace WelriTia.Braterix.Utility {
    using System;
    using System.IO;
    using System.IO.IsolatedStorage;

    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    using System.Xml.Serialization;
    using WelriTia.Utility;

    public class AdSetting {
        public AdSetting() {
            // Set in the constructor so that default-built settings and XML replies that lack this
            // element both get 7200 seconds (two hours). XmlSerializer builds objects through this
            // parameterless constructor.
            TimeToStopAfterClick = DefaultAdDisableTime;
        }

        public int DefaultAd { get; set; }
        public bool ClickToStop { get; set; }
        public string MSPageId { get; set; }
        public string MSListId { get; set; }
        public string MSTopListId { get; set; }
        public int MSInterval { get; set; }
        public string AdMobAdUnitId { get; set; }

        public int TimeToStopAfterClick { get; set; }
        
        private const int DefaultAdDisableTime = 7200;

        /// <summary>
        /// The DefaultAd value that selects the Microsoft ad; any other value selects AdMob.
        /// </summary>
        public const int MicrosoftAdvertising = 0;
    }

    public class AdSettingManager {
        private const string AdSettingUrl = "http://adconfig.example/GetSetting.aspx?type=ad&curver=2.2";
        private const string DateKey = "AdSettingDate";
        private const string AdSettingKey = "AdSettings";
        private const string SettingsKeyAdClickTime = "AdClickTime";
        
        private static DateTime? LastClickTime = null;

        /// <summary>
        /// Never returns null: a missing or unreadable stored copy is replaced by
        /// GetDefaultAdSetting.
        /// </summary>
        public static AdSetting Settings {
            get {
                GetDailySettings();

                if (_settings == null) {
                    _settings = GetDefaultAdSetting();
                }

                return _settings;
            }
        }

        public static void SetClickTime() {
            LastClickTime = DateTime.Now;
            // Also stored under AdClickTime, so the time can be read back in a later run when the
            // static field starts empty.
            SettingManager.StoreSetting(SettingsKeyAdClickTime, LastClickTime.Value);
        }

        public static bool ShouldDisplayAdAfterClick() {
            bool result = true;

            // With no stored click, the fallback lies TimeToStopAfterClick + 1 seconds in the
            // past, so the gap already exceeds the limit and ads show.
            if (LastClickTime == null)
            {
                LastClickTime = SettingManager.TryGetSetting(SettingsKeyAdClickTime, DateTime.Now.Subtract(new TimeSpan(0,0, Settings.TimeToStopAfterClick + 1)));
            }

            var nowTime = DateTime.Now;
            // Example with the 7200-second default: a click 3600 seconds ago gives a gap of 3600,
            // which is below the limit, so ads stay hidden. At 7200 or more they show again.
            int timeGap = (int) nowTime.Subtract(LastClickTime.Value).TotalSeconds;

            if (timeGap < Settings.TimeToStopAfterClick) {
                result = false;
            }

            return result;
        }

        private static bool hasReadSettings = false;
        private static AdSetting _settings = null;

        internal static void GetDailySettings()  {
            // Runs once per process, because hasReadSettings is set after the first pass even when
            // the download is still pending or later fails.
            if (!hasReadSettings) {
                DateTime now = DateTime.Now;
                // With no stored date, the fallback is 25 hours ago, so TimeSpan.Days is 1 and a
                // download is queued. A gap of 23 hours gives Days 0 and no download.
                var lastDate = SettingManager.TryGetSetting(DateKey, now.Subtract(new TimeSpan(25, 0, 0)));

                _settings = GetSettingsFromIsoStorage();

                if (now.Subtract(lastDate).Days >= 1) {
                    GetAdSettingsFromWeb();
                }

                hasReadSettings = true;
            }
        }

        private static AdSetting GetDefaultAdSetting() {
            return new AdSetting {
                DefaultAd = AdSetting.MicrosoftAdvertising,
                ClickToStop = true,
                
                AdMobAdUnitId ="ADMOB_AD_UNIT_ID",

                MSInterval = 61,
                MSPageId = "MS_AD_UNIT_ID",
                MSListId = "",
                MSTopListId = "",
            };
        }

        /// <summary>
        /// Returns null when nothing is stored or the read throws. The Settings getter then falls
        /// back to defaults.
        /// </summary>
        private static AdSetting GetSettingsFromIsoStorage() {
            AdSetting result = null;

            try {
                var settings = SettingManager.TryGetSetting<AdSetting>(AdSettingKey, null);

                if (settings != null) {
                    result = settings;
                }
            }
            catch (Exception) {
            }

            return result;
        }

        private static void GetAdSettingsFromWeb()  {
            HttpRequestData data = new HttpRequestData(AdSettingUrl);
            WebRequestManager.Instance.QueueRequest(Callback, data, WebRequestPriority.High);
        }

        /// <summary>
        /// Runs when the queued request finishes. A missing body, bad XML or a null result leaves
        /// both the current settings and the stored date untouched, so the date check can queue
        /// another download on a later launch.
        /// </summary>
        private static void Callback(WebRequestHelper request) {
            try {
                if (request.ResponseData != null && request.ResponseData.Response != null) {
                    var responseData = request.ResponseData.Response.ToArray();
                    var html = Encoding.UTF8.GetString(responseData, 0, responseData.Length);
                    StringReader sr = new StringReader(html);
                    XmlSerializer serializer = new XmlSerializer(typeof(AdSetting));
                    AdSetting result = serializer.Deserialize(sr) as AdSetting;

                    if (result != null) {
                        _settings = result;
                        SettingManager.StoreSetting(AdSettingKey, Settings);
                        SettingManager.StoreSetting(DateKey, DateTime.Now);
                    }
                }
            }
            catch (Exception) {
            }
        }
    }
}
