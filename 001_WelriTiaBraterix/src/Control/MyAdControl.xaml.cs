/*
 * Shows a Microsoft Advertising banner inside LayoutRoot and limits how often ads are requested.
 * On Loaded the control checks settings, then either builds an AdControlWrapper at once or arms a
 * Timer whose callback queues LoadAd on the dispatcher. On Unloaded it tears down the wrapper and
 * the timer. The static lastAdRequestTime is shared by every instance, so the MSInterval gap
 * applies across all ad controls rather than to each one. Wrapper callbacks drive what is shown: a
 * new ad grows the control from 1 to 80 pixels, an error collapses it, and a click may unload it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Threading;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;
using System.Windows.Threading;
using System.Globalization;

namespace WelriTia.Braterix.Control
{
    public partial class MyAdControl : UserControl
    {
        /// <summary>
        /// Raised after a click has unloaded the ad and when the wrapper reports disengagement;
        /// both handlers are cleared on Unloaded.
        /// </summary>
        private event MyAdControlEvent AdEngaged;
        private event MyAdControlEvent AdDisengaged;

        /// <summary>
        /// Chooses which settings field supplies the ad unit ID in GetMSAdUnitID; changes are
        /// routed through OnAdUnitTypeProperty.
        /// </summary>
        public static readonly DependencyProperty AdUnitTypeProperty =
            DependencyProperty.Register("AdUnitType", typeof(MSAdUnitType), typeof(MyAdControl), new PropertyMetadata(OnAdUnitTypeProperty));

        /// <summary>
        /// 上次调用请求广告的时间
        /// </summary>
        private static DateTime lastAdRequestTime = DateTime.Now.Subtract(new TimeSpan(0, 60, 0));
        /// <summary>
        /// Created only when Loaded finds the gap since the last request too short; disposed by its
        /// own callback or on Unloaded.
        /// </summary>
        private Timer DelayedAdLoadingTimer;

        public MSAdUnitType AdUnitType {
            get { return (MSAdUnitType)GetValue(AdUnitTypeProperty); }
            set { SetValue(AdUnitTypeProperty, value); }
        }

        /// <summary>
        /// Null until LoadAd builds it and again after UnloadAd; both methods set it inside
        /// lock(this).
        /// </summary>
        private AdControlWrapper adControlWrapper;

        public MyAdControl()
        {
            InitializeComponent();

            this.Loaded += MyAdControlLoaded;
            this.Unloaded += this.MyAdControlUnloaded;

            // Starts collapsed so nothing shows until LoadAd or a received ad makes the control
            // visible.
            this.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void MyAdControlUnloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.UnloadAd();
                this.AdEngaged = null;
                this.AdDisengaged = null;

                if (DelayedAdLoadingTimer != null)
                {
                    DelayedAdLoadingTimer.Dispose();
                    DelayedAdLoadingTimer = null;
                }

                // Height 1 is the value NewAdEvent checks before expanding to 80, so a reloaded
                // control starts small again.
                this.Height = 1;
            }
            catch (Exception)
            {

            }
        }

        private void MyAdControlLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // should load ad?
                if (!ShouldLoadAd())
                {
                    this.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }

                // Keeps the control at 1 pixel until NewAdEvent sees a received ad and sets 80.
                this.Height = 1;

                int timeSinceLastAdRequest = GetTimeSinceLastAdRequest();
                // Example: with MSInterval 60 and the last request 20 seconds ago, 20 < 60, so the
                // timer is armed with a 40-second due time. The static start value lies 60 minutes
                // back, so the first control loads at once unless MSInterval exceeds 3600.
                if (timeSinceLastAdRequest >= AdSettingManager.Settings.MSInterval)
                {
                    this.LoadAd();
                }
                else
                {
                    // time gap is not enough, so delaying it
                    DelayedAdLoadingTimer = new Timer(LoadAdAfterDelay, null, new TimeSpan(0, 0, AdSettingManager.Settings.MSInterval - timeSinceLastAdRequest), new TimeSpan(10, 0, 30));
                }
            }
            catch (Exception)
            {

            }
        }

        private bool ShouldLoadAd()
        {
            bool result = true;

            // Both checks run, and either one alone suppresses the ad: AdSettingManager refusing
            // display after a click, or an empty unit ID for this AdUnitType.
            if (!AdSettingManager.ShouldDisplayAdAfterClick())
            {
                result = false;
            }

            string msAdUnitID = GetMSAdUnitID(this.AdUnitType);
            if (String.IsNullOrEmpty(msAdUnitID))
            {
                result = false;
            }

            return result;
        }

        private void LoadAdAfterDelay(object state)
        {
            try
            {
                // Timer callbacks run off the UI thread, so LoadAd, which touches LayoutRoot and
                // Visibility, is queued on the dispatcher. The timer is then disposed so it fires
                // only once.
                Deployment.Current.Dispatcher.BeginInvoke(() => this.LoadAd());
                if (DelayedAdLoadingTimer != null)
                {
                    DelayedAdLoadingTimer.Dispose();
                    DelayedAdLoadingTimer = null;
                }
            }
            catch (Exception)
            {

            }
        }

        private void LoadAd()
        {
            try
            {
                // Sets both cultures of the executing thread to en-US before the wrapper is built;
                // when reached through BeginInvoke, that is the dispatcher thread.
                CultureInfo enUS = new CultureInfo("en-US");
                Thread.CurrentThread.CurrentCulture = enUS;
                Thread.CurrentThread.CurrentUICulture = enUS;

                lock (this)
                {
                    // Any other DefaultAd value leaves the control collapsed at height 1 with no
                    // wrapper.
                    if (AdSettingManager.Settings.DefaultAd == AdSetting.MicrosoftAdvertising)
                    {
                        string id = this.GetMSAdUnitID(this.AdUnitType);

                        // The wrapper gets a fixed 480 by 80 size and MSInterval as its rotation
                        // interval; NewAdEvent and AdErroredEvent are passed in as callbacks.
                        this.adControlWrapper = new AdControlWrapper("YOUR_MS_ADVERTISING_APP_ID", id, 480, 80,
                            AdSettingManager.Settings.MSInterval, new AdControlEventCallBack(this.NewAdEvent), new AdControlEventCallBack(this.AdErroredEvent));

                        this.adControlWrapper.AdEngagedCallBack = new AdControlEventCallBack(this.ClickAdEvent);
                        this.adControlWrapper.AdDisEngagedCallBack = new AdControlEventCallBack(this.AdDisengagedEvent);

                        this.Visibility = System.Windows.Visibility.Visible;

                        // The ad is inserted as the first child of LayoutRoot, then rotation
                        // starts; UnloadAd reverses both steps.
                        LayoutRoot.Children.Insert(0, this.adControlWrapper.Ad);
                        this.adControlWrapper.StartRotation();

                        // Stamps the shared throttle time, which every other instance reads in its
                        // Loaded handler.
                        SetAdRequestTime();
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        
        /// <summary>
        /// Public and static, so code outside the control can also reset the shared throttle clock.
        /// </summary>
        public static void SetAdRequestTime()
        {
            lastAdRequestTime = DateTime.Now;
        }

        /// <summary>
        /// 返回上次调用请求广告要经过的时间
        /// </summary>
        /// <returns></returns>
        private int GetTimeSinceLastAdRequest()
        {
            DateTime now = DateTime.Now;
            // Counts whole seconds, truncated; a request 59.9 seconds ago counts as 59.
            int result = (int)(now.Subtract(lastAdRequestTime).TotalSeconds);
            return result;
        }

        private void UnloadAd()
        {
            try
            {
                lock (this)
                {
                    if (this.adControlWrapper != null)
                    {
                        // Rotation stops before the ad view leaves the tree. Clearing both
                        // references afterwards makes a second UnloadAd call do nothing.
                        this.adControlWrapper.StopRotation();

                        if (LayoutRoot.Children.Contains(this.adControlWrapper.Ad))
                        {
                            LayoutRoot.Children.Remove(this.adControlWrapper.Ad);
                        }
                        this.adControlWrapper.Ad = null;
                        this.adControlWrapper = null;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        private void NewAdEvent()
        {
            try
            {
                Logger.Log("new ad received");
                lock (this)
                {
                    // Only the initial 1-pixel height is replaced, so a height set elsewhere is
                    // left as it is.
                    if (this.Visibility == Visibility.Collapsed)
                    {
                        this.Visibility = Visibility.Visible;
                    }

                    if (this.Height == 1)
                    {
                        this.Height = 80;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        private void AdErroredEvent()
        {
            try
            {
                lock (this)
                {
                    // The wrapper is kept, so a later NewAdEvent can make the control visible
                    // again.
                    this.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private void ClickAdEvent()
        {
            try
            {
                // With ClickToStop off, a click changes nothing here and AdEngaged is not raised.
                if (!AdSettingManager.Settings.ClickToStop)
                {
                    return;
                }

                // 保存点击广告的时间
                // 更新广告的时间
                AdSettingManager.SetClickTime();

                // 隐藏广告
                this.UnloadAd();
                // After the click time is saved and the ad is unloaded, the control is collapsed.
                // ShouldLoadAd consults AdSettingManager.ShouldDisplayAdAfterClick on later loads.
                lock (this)
                {
                    this.Visibility = System.Windows.Visibility.Collapsed;
                }

                if (this.AdEngaged != null)
                {
                    this.AdEngaged(this, null);
                }
            }
            catch (Exception)
            {

            }
        }
        private void AdDisengagedEvent()
        {
            try
            {
                if (this.AdDisengaged != null)
                {
                    this.AdDisengaged(this, null);
                }
            }
            catch (Exception)
            {

            }
        }

        private string GetMSAdUnitID(MSAdUnitType type)
        {
            // Stays empty if reading settings throws, and ShouldLoadAd treats an empty ID as no
            // ad.
            string id = "";

            try
            {
                switch (type)
                {
                    case MSAdUnitType.ArticlePage:
                        id = AdSettingManager.Settings.MSPageId;
                        break;
                    case MSAdUnitType.ArticleListPage:
                        id = AdSettingManager.Settings.MSListId;
                        break;
                    case MSAdUnitType.TopArticleListPage:
                        id = AdSettingManager.Settings.MSTopListId;
                        break;
                    // Unlisted unit types use the article page ID.
                    default:
                        id = AdSettingManager.Settings.MSPageId;
                        break;
                }
            }
            catch (Exception)
            {

            }

            return id;
        }

        private void AdUnitTypeChanged()
        {
        }

        #region dependency properties changed handlers

        /// <summary>
        /// Static metadata callback that casts the owner and forwards to its instance method.
        /// </summary>
        private static void OnAdUnitTypeProperty(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((MyAdControl)o).AdUnitTypeChanged();
        }
        #endregion
    }
}
