// Stand-in for Microsoft.Phone.Shell.SystemTray (Microsoft.Phone.dll): the status bar's visibility and opacity, attached to pages.
using System.Windows;
using Microsoft.Phone.Controls;

namespace Microsoft.Phone.Shell
{
    /// <summary>
    /// IsVisible and Opacity are attached to a page (XAML: shell:SystemTray.IsVisible="True"); the static
    /// properties read and write the values of the page on screen.
    /// </summary>
    public class SystemTray : DependencyObject
    {
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));

        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.RegisterAttached("Opacity", typeof(double), typeof(SystemTray), new PropertyMetadata(1.0));

        public static bool IsVisible
        {
            get { return GetIsVisible(CurrentPage()); }
            set { SetIsVisible(CurrentPage(), value); }
        }

        public static double Opacity
        {
            get { return GetOpacity(CurrentPage()); }
            set { SetOpacity(CurrentPage(), value); }
        }

        public static bool GetIsVisible(DependencyObject element)
        {
            return element == null ? true : (bool)element.GetValue(IsVisibleProperty);
        }

        public static void SetIsVisible(DependencyObject element, bool isVisible)
        {
            if (element != null)
            {
                element.SetValue(IsVisibleProperty, isVisible);
            }
        }

        public static double GetOpacity(DependencyObject element)
        {
            return element == null ? 1.0 : (double)element.GetValue(OpacityProperty);
        }

        public static void SetOpacity(DependencyObject element, double opacity)
        {
            if (element != null)
            {
                element.SetValue(OpacityProperty, opacity);
            }
        }

        private static DependencyObject CurrentPage()
        {
            PhoneApplicationFrame frame = Application.Current == null ? null : Application.Current.RootVisual as PhoneApplicationFrame;
            return frame == null ? null : frame.Content as DependencyObject;
        }
    }
}
