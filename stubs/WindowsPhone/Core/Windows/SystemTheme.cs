// Stand-in for the phone's built-in theme resources (dark theme, blue accent) that Application.Resources falls back to.
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows
{
    internal static class SystemTheme
    {
        /// <summary>
        /// The theme is fixed: a dark background and one blue accent whatever the device is set to,
        /// where the phone takes both from the user's theme and accent settings. Only the keys
        /// below exist, far fewer than the phone's theme defines, so any other theme key is not
        /// found.
        /// </summary>
        internal static ResourceDictionary Create()
        {
            ResourceDictionary theme = new ResourceDictionary();
            Color foreground = Colors.White;
            Color background = Colors.Black;
            Color accent = Color.FromArgb(255, 27, 161, 226);
            theme.Add("PhoneForegroundColor", foreground);
            theme.Add("PhoneBackgroundColor", background);
            theme.Add("PhoneAccentColor", accent);
            theme.Add("PhoneForegroundBrush", new SolidColorBrush(foreground));
            theme.Add("PhoneBackgroundBrush", new SolidColorBrush(background));
            theme.Add("PhoneAccentBrush", new SolidColorBrush(accent));
            theme.Add("PhoneContrastForegroundBrush", new SolidColorBrush(background));
            theme.Add("PhoneContrastBackgroundBrush", new SolidColorBrush(foreground));
            theme.Add("PhoneSubtleBrush", new SolidColorBrush(Color.FromArgb(153, 255, 255, 255)));
            theme.Add("PhoneDisabledBrush", new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)));
            theme.Add("PhoneBorderBrush", new SolidColorBrush(Color.FromArgb(191, 255, 255, 255)));
            theme.Add("PhoneChromeBrush", new SolidColorBrush(Color.FromArgb(255, 31, 31, 31)));
            theme.Add("PhoneDarkThemeVisibility", Visibility.Visible);
            theme.Add("PhoneLightThemeVisibility", Visibility.Collapsed);
            theme.Add("PhoneFontFamilyNormal", new FontFamily("Segoe WP"));
            theme.Add("PhoneFontFamilyLight", new FontFamily("Segoe WP Light"));
            theme.Add("PhoneFontFamilySemiLight", new FontFamily("Segoe WP SemiLight"));
            theme.Add("PhoneFontFamilySemiBold", new FontFamily("Segoe WP Semibold"));
            theme.Add("PhoneFontSizeSmall", 18.667);
            theme.Add("PhoneFontSizeNormal", 20.0);
            theme.Add("PhoneFontSizeMedium", 22.667);
            theme.Add("PhoneFontSizeMediumLarge", 25.333);
            theme.Add("PhoneFontSizeLarge", 32.0);
            theme.Add("PhoneFontSizeExtraLarge", 42.667);
            theme.Add("PhoneFontSizeExtraExtraLarge", 72.0);
            theme.Add("PhoneHorizontalMargin", new Thickness(12, 0, 12, 0));
            theme.Add("PhoneMargin", new Thickness(12));
            theme.Add("PhoneTextNormalStyle", TextStyle(theme, "PhoneFontFamilyNormal", "PhoneFontSizeNormal", "PhoneForegroundBrush"));
            theme.Add("PhoneTextSubtleStyle", TextStyle(theme, "PhoneFontFamilyNormal", "PhoneFontSizeNormal", "PhoneSubtleBrush"));
            theme.Add("PhoneTextAccentStyle", TextStyle(theme, "PhoneFontFamilySemiBold", "PhoneFontSizeNormal", "PhoneAccentBrush"));
            theme.Add("PhoneTextSmallStyle", TextStyle(theme, "PhoneFontFamilyNormal", "PhoneFontSizeSmall", "PhoneSubtleBrush"));
            theme.Add("PhoneTextTitle1Style", TextStyle(theme, "PhoneFontFamilySemiLight", "PhoneFontSizeExtraExtraLarge", "PhoneForegroundBrush"));
            theme.Add("PhoneTextTitle2Style", TextStyle(theme, "PhoneFontFamilySemiLight", "PhoneFontSizeLarge", "PhoneForegroundBrush"));
            theme.Add("PhoneTextTitle3Style", TextStyle(theme, "PhoneFontFamilyNormal", "PhoneFontSizeMedium", "PhoneForegroundBrush"));
            theme.Add("PhoneTextLargeStyle", TextStyle(theme, "PhoneFontFamilySemiLight", "PhoneFontSizeLarge", "PhoneForegroundBrush"));
            theme.Add("PhoneTextExtraLargeStyle", TextStyle(theme, "PhoneFontFamilySemiLight", "PhoneFontSizeExtraLarge", "PhoneForegroundBrush"));
            theme.Add("PhoneTextGroupHeaderStyle", TextStyle(theme, "PhoneFontFamilySemiLight", "PhoneFontSizeLarge", "PhoneSubtleBrush"));
            return theme;
        }

        private static Style TextStyle(ResourceDictionary theme, string family, string size, string brush)
        {
            Style style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontFamilyProperty, theme[family]));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, theme[size]));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, theme[brush]));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, theme["PhoneHorizontalMargin"]));
            return style;
        }
    }
}
