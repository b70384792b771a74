/*
 * Applies the user's color theme and font size to the application's resources at run time, driven
 * by SettingManager. Colors are set in two stages. First, colors from a dark or light base theme
 * are copied into brushes already in Application.Current.Resources. Then one merged dictionary
 * chosen by the exact theme is swapped in. Font size is handled by swapping a single merged
 * dictionary. The dictionaries added are kept in static fields so the next call can remove them,
 * which keeps repeated calls from piling them up. DarkTheme records the chosen base for other code
 * to read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Resources;

using WelriTia.Utility;

namespace WelriTia.Braterix.Utility
{
    public class ThemeManager
    {
        private static bool _FontSizeUpdated = false;
        private static bool _ThemeUpdated = false;
        /// <summary>
        /// The custom color dictionary currently merged, kept so the next call can remove it.
        /// </summary>
        private static ResourceDictionary customColorsDict = null;
        /// <summary>
        /// The font dictionary currently merged, kept so the next call can remove it.
        /// </summary>
        private static ResourceDictionary sizeDict = null;
        /// <summary>
        /// Set by ApplyCustomColorTheme: true for night mode or a dark style. Other styles follow
        /// the platform's PhoneDarkThemeVisibility resource.
        /// </summary>
        public static bool DarkTheme = false;

        /// <summary>
        /// Colors are applied before fonts. An exception from either is swallowed here, although
        /// both methods also catch their own.
        /// </summary>
        public static void ApplyCustomThemes(bool force)
        {
            try
            {
                ApplyCustomColorTheme(force);
                ApplyFontSettings(force);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Night mode overrides the chosen theme. System and unknown styles follow the phone's own
        /// dark or light setting.
        /// </summary>
        public static void ApplyCustomColorTheme(bool forceUpdate)
        {
            try
            {
                WelriTia.Utility.Logger.Log("Setting custom base themes");
                // Returns early only when the call is not forced and the flag is already set.
                if (!forceUpdate && _FontSizeUpdated)
                {
                    return;
                }

                string themeSource = null;

                if (SettingManager.EnableNightMode)
                {
                    DarkTheme = true;
                }
                else if (SettingManager.Theme == ThemeStyle.Dark || SettingManager.Theme == ThemeStyle.DarkGray ||
                        SettingManager.Theme == ThemeStyle.DarkBlue)
                {
                    DarkTheme = true;
                }
                else if (SettingManager.Theme == ThemeStyle.Light || SettingManager.Theme == ThemeStyle.LightBlue || 
                    SettingManager.Theme == ThemeStyle.LightGreen)
                {
                    DarkTheme = false;
                }
                else
                {
                    // The resource is unboxed as Visibility; a missing key or a value of another
                    // type throws and is logged by the catch below.
                    DarkTheme = ((Visibility)Application.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Visible);
                }
                
                themeSource = DarkTheme ? "/Braterix;component/Themes/DarkThemeBase.xaml" : "/Braterix;component/Themes/LightThemeBase.xaml";
                
                System.Uri themeUri = null;
                if (themeSource != null)
                {
                    themeUri = new Uri(themeSource, UriKind.Relative);
                    // The base file is loaded through a fresh wrapper dictionary and read back as
                    // its first merged dictionary. Its entries serve only as a source of colors,
                    // and the wrapper is never added to the application.
                    ResourceDictionary newThemeDict = new ResourceDictionary();                    
                    ResourceDictionary baseThemeDict = new ResourceDictionary() { Source = themeUri };
                    newThemeDict.MergedDictionaries.Add(baseThemeDict);

                    ResourceDictionary appDicts = Application.Current.Resources;
                    // Existing brushes are changed in place rather than replaced, so elements
                    // already holding these brush objects repaint with the new colors. Keys
                    // missing from the application resources, or entries that are not solid color
                    // brushes on both sides, are skipped.
                    foreach (DictionaryEntry keyValue in newThemeDict.MergedDictionaries[0])
                    {
                        SolidColorBrush newColor = keyValue.Value as SolidColorBrush;
                        SolidColorBrush oldColor = appDicts[keyValue.Key] as SolidColorBrush;
                        if (oldColor != null && newColor != null)
                        {
                            oldColor.Color = newColor.Color;
                        }
                    }
                    if (SettingManager.EnableNightMode)
                    {
                        SolidColorBrush foregroundBrush = appDicts["PhoneForegroundBrush"] as SolidColorBrush;
                        // Night mode dims the foreground to opaque mid gray, RGB 120,120,120. This
                        // runs after the dark base colors were copied, so it overrides them. A
                        // missing brush throws and is logged.
                        foregroundBrush.Color = Color.FromArgb(255, 120, 120, 120);
                    }
                }
                // Runs after the brush update, so the theme-specific dictionary is merged on top.
                LoadCustomDictionary();
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }
        private static void LoadCustomDictionary()
        {
            try
            {
                WelriTia.Utility.Logger.Log("Setting custom color themes");
                // Removing the previous instance first keeps a single custom color dictionary in
                // the merged list across calls.
                if (customColorsDict != null && Application.Current.Resources.MergedDictionaries.Contains(customColorsDict))
                {
                    Application.Current.Resources.MergedDictionaries.Remove(customColorsDict);
                }

                customColorsDict = new ResourceDictionary();
                
                // Night mode loads the same file as the Dark style. A style not named below, such
                // as System, gets a dictionary with no Source, which is still merged and adds no
                // resources.
                if (SettingManager.EnableNightMode)
                {
                    customColorsDict.Source = new Uri("/Braterix;component/Themes/DarkTheme.xaml", UriKind.RelativeOrAbsolute);
                }
                else if (SettingManager.Theme == ThemeStyle.Dark)
                {
                    customColorsDict.Source = new Uri("/Braterix;component/Themes/DarkTheme.xaml", UriKind.RelativeOrAbsolute);
                }
                else if (SettingManager.Theme == ThemeStyle.DarkGray)
                {
                    customColorsDict.Source = new Uri("/Braterix;component/Themes/DarkThemeGray.xaml", UriKind.RelativeOrAbsolute);
                }
                else if (SettingManager.Theme == ThemeStyle.Light)
                {
                    customColorsDict.Source = new Uri("/Braterix;component/Themes/LightTheme.xaml", UriKind.RelativeOrAbsolute);
                }
                else if (SettingManager.Theme == ThemeStyle.LightBlue)
                {
                    customColorsDict.Source = new Uri("/Braterix;component/Themes/LightThemeBlue.xaml", UriKind.RelativeOrAbsolute);
                }
                else if (SettingManager.Theme == ThemeStyle.DarkBlue)
                {
                    customColorsDict.Source = new Uri("/Braterix;component/Themes/DarkThemeBlue.xaml", UriKind.RelativeOrAbsolute);
                }
                else if (SettingManager.Theme == ThemeStyle.LightGreen)
                {
                    customColorsDict.Source = new Uri("/Braterix;component/Themes/LightThemeGreen.xaml", UriKind.RelativeOrAbsolute);
                }
                
                // Appended last, so its keys take precedence over earlier merged dictionaries
                // during lookup. Exceptions in this method are swallowed without logging.
                Application.Current.Resources.MergedDictionaries.Add(customColorsDict);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// The previous font dictionary is removed first, so each call leaves one in the merged
        /// list.
        /// </summary>
        public static void ApplyFontSettings(bool forceUpdate)
        {
            try
            {
                if (!forceUpdate && _FontSizeUpdated)
                {
                    return;
                }
                if (sizeDict != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(sizeDict);
                }
                sizeDict = new ResourceDictionary();
                // A FontSize outside the three cases leaves sizeDict empty, yet it is still
                // merged.
                switch (SettingManager.FontSize)
                {
                    case MyFontSize.Small:
                        sizeDict.Source = new Uri("/Braterix;component/Themes/FontResource_Small.xaml", UriKind.RelativeOrAbsolute);
                        break;
                    case MyFontSize.Medium: 
                        sizeDict.Source = new Uri("/Braterix;component/Themes/FontResource_Medium.xaml", UriKind.RelativeOrAbsolute);
                        break;
                    case MyFontSize.Large:
                        sizeDict.Source = new Uri("/Braterix;component/Themes/FontResource_Large.xaml", UriKind.RelativeOrAbsolute);
                        break;
                }              
                Application.Current.Resources.MergedDictionaries.Add(sizeDict);
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }
    }
}
