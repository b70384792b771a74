/*
 * Wraps an AdMob banner, takes its ad unit ID from AdSettingManager's current settings, and turns
 * its events into parameterless callbacks. Received and failed ads are forwarded through the UI
 * dispatcher, a presented screen is forwarded directly on the raising thread, and leaving the
 * application is ignored. The new-ad and error callbacks come from the constructor, and the
 * engaged callbacks are set through properties.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Google.AdMob.Ads.WindowsPhone7;
using Google.AdMob.Ads.WindowsPhone7.WPF;


namespace WelriTia.Braterix.Utility
{
    public class AdMobWrapper
    {

        private BannerAd adControl;

        public BannerAd AdControl
        {
            get { return adControl; }
        }

        public AdControlEventCallBack NewAdCallBack { get; set; }

        public AdControlEventCallBack AdErrorCallBack { get; set; }

        public AdControlEventCallBack AdEngagedCallBack { get; set; }

        public AdControlEventCallBack AdDisEngagedCallBack { get; set; }

        public AdMobWrapper(AdControlEventCallBack newAdCallBack, AdControlEventCallBack errorCallBack)
        {
            this.adControl = new BannerAd();
            adControl.AdUnitID = AdSettingManager.Settings.AdMobAdUnitId;
            adControl.AdFailed += new ErrorEventHandler(MyAdFailedHandler);
            adControl.AdLeavingApplication += new RoutedEventHandler(MyAdLeavingApplicationHandler);
            adControl.AdPresentingScreen += new RoutedEventHandler(MyAdPresentingScreenHandler);
            adControl.AdReceived += new RoutedEventHandler(MyAdReceivedHandler);
            this.NewAdCallBack = newAdCallBack;
            this.AdErrorCallBack = errorCallBack;
        }


        private void MyAdFailedHandler(object sender, AdException exception)
        {
            // Without an error callback, failures are dropped. With one, BeginInvoke queues it
            // onto the UI thread rather than running it on the thread that raised AdFailed.
            if (AdErrorCallBack != null)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    AdErrorCallBack();
                });

            }
        }

        private void MyAdLeavingApplicationHandler(object sender, RoutedEventArgs args)
        {
        }

        private void MyAdPresentingScreenHandler(object sender, RoutedEventArgs args)
        {
            // Unlike the received and failed events, this callback runs synchronously on whatever
            // thread raised AdPresentingScreen.
            if (AdEngagedCallBack != null)
            {
                AdEngagedCallBack();
            }
        }

        private void MyAdReceivedHandler(object sender, RoutedEventArgs args)
        {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    NewAdCallBack();
                });
        }
    }
}
