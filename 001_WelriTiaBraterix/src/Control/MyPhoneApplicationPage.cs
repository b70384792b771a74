/*
 * Base page that styles the application bar from app resources when loaded, and dismisses the
 * shared notification control whenever the user navigates away. The Loaded and Unloaded handlers
 * are attached only outside the design tool. GetAppBarButton gives subclasses bounds-checked
 * access to the bar's icon buttons.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Ink;
using Microsoft.Phone.Shell;
using System.ComponentModel;

namespace WelriTia.Braterix.Control
{
    public class MyPhoneApplicationPage : PhoneApplicationPage
    {
        public MyPhoneApplicationPage()
        {
            try
            {
                if (!DesignerProperties.IsInDesignTool)
                {
                    this.Loaded += new RoutedEventHandler(MyPhoneApplicationPage_Loaded);
                    this.Unloaded += new RoutedEventHandler(MyPhoneApplicationPage_Unloaded);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        void MyPhoneApplicationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Both handlers are detached on the first Unloaded, so a page that is unloaded and
            // later loaded again does not restyle its bar a second time.
            this.Loaded -= MyPhoneApplicationPage_Loaded;
            this.Unloaded -= MyPhoneApplicationPage_Unloaded;
        }

        void MyPhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!DesignerProperties.IsInDesignTool)
            {
                CustomizeAppBar();
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            App.SharedInstance.NotificationControl.Dismiss();
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Subclasses can override this to style the bar differently. Any exception is swallowed
        /// and leaves the bar unchanged, for example when the AppBarBackgroundColor resource is
        /// missing and the Color cast fails.
        /// </summary>
        protected virtual void CustomizeAppBar()
        {
            try
            {
                if (ApplicationBar != null && Application.Current != null && Application.Current.Resources != null)
                {
                    Color theme_backgroundColor = (Color)Application.Current.Resources["AppBarBackgroundColor"];
                    SolidColorBrush theme_foregroundBrush = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
                    // Both colors are applied only when the foreground resource is a
                    // SolidColorBrush, so the bar is not left with just its background changed.
                    if (theme_foregroundBrush != null)
                    {
                        ApplicationBar.BackgroundColor = theme_backgroundColor;
                        ApplicationBar.ForegroundColor = theme_foregroundBrush.Color;
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Returns null for a negative or too-large index, for a button that is not an
        /// ApplicationBarIconButton, or when reading the bar throws, such as when the page has no
        /// ApplicationBar.
        /// </summary>
        protected ApplicationBarIconButton GetAppBarButton(int buttonIndex)
        {
            ApplicationBarIconButton ret = null;
            try
            {
                if (buttonIndex >= 0 && buttonIndex < ApplicationBar.Buttons.Count)
                {
                    ret = ApplicationBar.Buttons[buttonIndex] as ApplicationBarIconButton;
                }
            }
            catch (Exception)
            {
                // Does nothing
            }
            return ret;
        }
    }

}
