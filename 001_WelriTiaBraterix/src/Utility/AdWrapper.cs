/*
 * Places a Microsoft Advertising ad into a page's Grid and keeps the grid's visibility in step
 * with ad events. LoadAd stores the page callbacks and skips loading during an hour-long cooldown
 * after a click. Otherwise it refreshes the daily settings and, when Microsoft Advertising is the
 * configured default, builds a rotating ad control with the unit ID for the page type. NewAd,
 * AdError and ClickingAd update ShowingAd and the container before they forward to the page, and
 * UnloadAd stops rotation and detaches the controls so a later LoadAd starts fresh.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Advertising.Mobile.UI;
using Google.AdMob.Ads.WindowsPhone7;
using Google.AdMob.Ads.WindowsPhone7.WPF;

/**
 * 广告控件的wrapper, 设置相应的 param, 实现广告的封装
 */
namespace WelriTia.Braterix.Utility
{
    public enum MSAdUnitType
    {
        //主贴列表页
        ArticleListPage,
        //主贴精瓷列表页
        TopArticleListPage,
        //主评论文章页
        ArticlePage
    }

    public class AdWrapper
    {
        /// <summary>
        /// Cooldown in seconds after an ad click, during which LoadAd does nothing.
        /// </summary>
        private const int AdDisableTime = 3600;

        /// <summary>
        /// Static, so one click starts the cooldown for every AdWrapper instance.
        /// </summary>
        private static DateTime? AdClickTime;
        private static bool MSAdErrored = false;

        private Grid adContainer;
        private AdControlWrapper msAdControl;
        private AdMobWrapper adMobControl;
        private AdControlEventCallBack newAdCallBack;
        private AdControlEventCallBack adErrorCallBack;
        
        /// <summary>
        /// When true, arriving ads still set ShowingAd, but the container stays collapsed.
        /// </summary>
        public bool HideAdTemporarly { get; set; }

        public bool ShowingAd { get; set; }

        public AdWrapper(Grid adContainer)
        {
            this.adContainer = adContainer;
        }

        public void LoadAd(MSAdUnitType msAdType, AdControlEventCallBack newAd, AdControlEventCallBack adError)
        {
            try
            {
                newAdCallBack = newAd;
                // Callbacks are stored before the cooldown check, so they are replaced even when
                // no ad gets loaded.
                adErrorCallBack = adError;

                DateTime now = DateTime.Now;
                // With no recorded click, diff equals AdDisableTime and loading goes on. A click
                // 1200 seconds ago gives diff 1200, which is below 3600, so LoadAd returns early.
                // The int cast truncates, so 3599.9 seconds counts as 3599.
                int diff = AdClickTime.HasValue ? (int)(now.Subtract(AdClickTime.Value)).TotalSeconds : AdDisableTime;
                if (diff < AdDisableTime)
                {
                    return;
                }
                AdSettingManager.GetDailySettings();
                if (AdSettingManager.Settings.DefaultAd == AdSetting.MicrosoftAdvertising)
                {
                    string adid = GetMSAdUnitID(msAdType);
                    msAdControl = new AdControlWrapper("YOUR_MS_APPLICATION_ID", adid, 480, 80, AdSettingManager.Settings.MSInterval, NewAd, AdError);
                    msAdControl.AdEngagedCallBack = ClickingAd;
                    // Inserted at index 0 so the ad is the grid's first child and later children
                    // draw over it.
                    adContainer.Children.Insert(0, msAdControl.Ad);
                    msAdControl.StartRotation();

                }

            }
            catch (Exception)
            {
            }
        }

        private string GetMSAdUnitID(MSAdUnitType type)
        {
            string adUnitId = "";
            switch (type)
            {
                case MSAdUnitType.ArticlePage:
                    adUnitId = AdSettingManager.Settings.MSPageId;
                    break;
                case MSAdUnitType.ArticleListPage:
                    adUnitId = AdSettingManager.Settings.MSListId;
                    break;
                case MSAdUnitType.TopArticleListPage:
                    adUnitId = AdSettingManager.Settings.MSTopListId;
                    break;
                // Each of the three enum values has its own case, so default is reached only by
                // values cast from integers outside the enum.
                default:
                    adUnitId = AdSettingManager.Settings.MSPageId;
                    break;
            }
            return adUnitId;
        }

        public void UnloadAd()
        {
            try
            {
                if (msAdControl != null)
                {
                    msAdControl.StopRotation();
                    // Contains guards Remove, and nulling the fields makes a repeated UnloadAd a
                    // no-op and lets LoadAd create new controls.
                    if (adContainer.Children.Contains(msAdControl.Ad))
                    {
                        adContainer.Children.Remove(msAdControl.Ad);
                    }
                    msAdControl = null;
                }
                if (adMobControl != null)
                {
                    if (adContainer.Children.Contains(adMobControl.AdControl))
                    {
                        adContainer.Children.Remove(adMobControl.AdControl);
                    }
                    adMobControl = null;
                }

            }
            catch (Exception)
            {
            }
        }

        private void NewAd()
        {
            try
            {
                if (HideAdTemporarly)
                {
                    adContainer.Visibility = Visibility.Collapsed;
                }
              
                else
                {
                    adContainer.Visibility = Visibility.Visible;
                }
                ShowingAd = true;
                if (newAdCallBack != null)
                {
                    newAdCallBack();
                }
            }
            catch (Exception)
            {
            }            
        }

        private void AdError()
        {
            try
            {
                ShowingAd = false;
                adContainer.Visibility = Visibility.Collapsed;

                
                if (adErrorCallBack != null)
                {
                    adErrorCallBack();
                }

            }
            catch (Exception)
            {
            }
        }

        private void ClickingAd()
        {
            // With ClickToStop off, a click leaves the ad running and starts no cooldown.
            if (!AdSettingManager.Settings.ClickToStop)
            {
                return;
            }
            AdClickTime = DateTime.Now;
            ShowingAd = false;

            adContainer.Visibility = Visibility.Collapsed;

            // Rotation stops here, but the control stays in the container until UnloadAd removes
            // it.
            if (msAdControl != null)
            {
                msAdControl.StopRotation();
            }
        }

    }
}
