/*
 * Wraps an ad control with timed refreshing. The constructor creates, sizes and styles the control
 * and connects its refresh, engagement and error events to optional callbacks. StartRotation
 * starts a dispatcher timer that refreshes the ad every rotationInterval seconds and records the
 * request time; the timer is paused while the user engages an ad and resumed when engagement ends.
 * An interval of 60 is special: the control is created in test mode and StartRotation starts no
 * timer. StopRotation stops and discards the timer.
 */
using System;
using System.Windows;

using System.Windows.Threading;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Advertising;
using WelriTia.Braterix.Control;
using WelriTia.Utility;

namespace WelriTia.Braterix.Utility
{
    

    public class AdControlWrapper
    {
        private const int AdRequestInterval = 30;

        private DispatcherTimer adRequestTimer;

        private int rotationInterval;

        private AdControl adControl;

       public AdControl Ad
        {
            get
            {
                return this.adControl;
            }
            set
            {
                this.adControl = value;
            }
        }

        #region Callbacks

        public AdControlEventCallBack NewAdCallBack { get; set; }

        public AdControlEventCallBack HideAdCallBack { get; set; }

        public AdControlEventCallBack AdEngagedCallBack { get; set; }

        public AdControlEventCallBack AdDisEngagedCallBack { get; set; }

        #endregion


        #region Constructor

        public AdControlWrapper(
            string appId,
            string unitId, 
            int width,
            int height,
            int rotationInterval, 
            AdControlEventCallBack newAdCallBack,
            AdControlEventCallBack errorCallBack)
        {
            bool testMode = false;
            if (rotationInterval == 60)
            {
                testMode = true;
            }
            adControl = new AdControl(appId, unitId, testMode);
            adControl.Width = width;
            adControl.Height = height;
            adControl.Style = Application.Current.Resources["AdControlStyle"] as Style;
            adControl.IsAutoCollapseEnabled = true;

            this.rotationInterval = rotationInterval;
            NewAdCallBack = newAdCallBack;
            // The error callback is stored as HideAdCallBack, which the error handler calls;
            // AdEngagedCallBack and AdDisEngagedCallBack can only be set through their properties.
            HideAdCallBack = errorCallBack;

            this.adControl.AdRefreshed += new EventHandler(adControl_AdRefreshed);
            this.adControl.IsEngagedChanged += new EventHandler(adControl_IsEngagedChanged);
            this.adControl.ErrorOccurred += new EventHandler<AdErrorEventArgs>(adControl_ErrorOccurred);

        }

        #endregion

        #region Public Methods

        public void StartRotation()
        {
            if (this.rotationInterval != 60)
            {
                this.adRequestTimer = new DispatcherTimer();
                this.adRequestTimer.Tick += new System.EventHandler(AdRequestTimerEvent);
                // This TimeSpan constructor takes hours, minutes and seconds, so an interval of 30
                // refreshes the ad every 30 seconds.
                this.adRequestTimer.Interval = new System.TimeSpan(0, 0, rotationInterval);
                this.adRequestTimer.Start();
            }
        }

        public void StopRotation()
        {
            if (this.adRequestTimer != null)
            {
                this.adRequestTimer.Stop();
                this.adRequestTimer = null;
            }
        }
        #endregion



        #region AdControl Handlers
        private void AdRequestTimerEvent(object sender, EventArgs e)
        {
            try
            {
                adControl.Refresh();
               
                // The request time is recorded only after Refresh returns without throwing.
                MyAdControl.SetAdRequestTime();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private void adControl_ErrorOccurred(object sender, AdErrorEventArgs e)
        {
            try
            {
                if (this.HideAdCallBack != null)
                {
                    // Hiding comes before logging, so the callback runs even if reading the error
                    // message fails.
                    this.HideAdCallBack();
                }
                Logger.Log(e.Error.Message);
            }
            catch (Exception)
            {

            }
        }

        private void adControl_IsEngagedChanged(object sender, EventArgs e)
        {
            try
            {
                if (adControl.IsEngaged)
                {
                    if (this.AdEngagedCallBack != null)
                    {
                        this.AdEngagedCallBack();
                    }
                    // The null and IsEnabled checks make pausing and resuming do nothing when no
                    // timer exists, which is the case with an interval of 60, before StartRotation
                    // or after StopRotation.
                    if (this.adRequestTimer != null && this.adRequestTimer.IsEnabled)
                    {
                        this.adRequestTimer.Stop();
                        
                    }
                }
                else
                {
                    if (this.AdDisEngagedCallBack != null)
                    {
                        this.AdDisEngagedCallBack();
                    }
                    if (this.adRequestTimer != null && !this.adRequestTimer.IsEnabled)
                    {
                        this.adRequestTimer.Start();
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        private void adControl_AdRefreshed(object sender, EventArgs e)
        {
            try
            {
                if (this.NewAdCallBack != null)
                {
                    this.NewAdCallBack();
                }
            }
            catch (Exception)
            {

            }
        }

        #endregion
    }
}
