// Stand-in for the Google AdMob SDK for Windows Phone 7: an ad service, so it shows no ad and reports that as AdFailed.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Google.AdMob.Ads.WindowsPhone7
{
    public class AdException : Exception
    {
        public AdException(string message)
            : base(message)
        {
        }
    }

    public delegate void ErrorEventHandler(object sender, AdException exception);
}

namespace Google.AdMob.Ads.WindowsPhone7.WPF
{
    public class BannerAd : Control
    {
        public BannerAd()
        {
            Loaded += (sender, e) =>
            {
                if (AdFailed != null)
                {
                    AdFailed(this, new AdException("No ad available."));
                }
            };
        }

        public string AdUnitID { get; set; }

        public event ErrorEventHandler AdFailed;

        public event RoutedEventHandler AdReceived;

        public event RoutedEventHandler AdPresentingScreen;

        public event RoutedEventHandler AdLeavingApplication;
    }
}
