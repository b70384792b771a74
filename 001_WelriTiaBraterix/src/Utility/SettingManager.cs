/*
 * Wraps the application's IsolatedStorageSettings dictionary with typed read and write helpers and
 * a set of user preferences. Each preference property reads its key once, caches the value in a
 * nullable field, and on set updates both the cache and the stored entry. The first access to the
 * dictionary runs a one-time migration that rewrites old entries and records version 1.5.0. Writes
 * change the in-memory dictionary, and Save writes it to storage. Every public method catches and
 * discards exceptions, so failures show up as defaults or lost writes.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WelriTia.Braterix.Utility
{
    public class SettingManager
    {
        /// <summary>
        /// Stays null until the first access through the Settings property; every helper reads and
        /// writes through that property.
        /// </summary>
        private static IsolatedStorageSettings _settings = null;

        /// <summary>
        /// settings
        /// </summary>
        private static IsolatedStorageSettings Settings
        {
            get
            {
                try
                {
                    if (_settings == null)
                    {
                        // The field must be set before UpdateSettings runs. The migration reads
                        // and writes through this property, and with the field still null it would
                        // call UpdateSettings again without end.
                        _settings = IsolatedStorageSettings.ApplicationSettings;

                        UpdateSettings();
                    }
                }
                catch (Exception)
                {

                }
                // If ApplicationSettings throws, null is returned, and each caller's catch turns
                // the resulting NullReferenceException into a default or a skipped write.
                return SettingManager._settings;
            }
        }

        static string _currentSettingsVersion;
        /// <summary>
        /// Holds the migration version string. An empty value means no migration has been recorded
        /// yet.
        /// </summary>
        static string CurrentSettingsVersion
        {
            get
            {
                // The empty-string fallback covers a store that has never been migrated, and the
                // first value read stays cached for the rest of the run.
                if (_currentSettingsVersion == null)
                {
                    _currentSettingsVersion = TryGetSetting<string>("CurrentSettingVer", "");
                }
                return _currentSettingsVersion;
            }
            set 
            {
                _currentSettingsVersion = value;
                // Setting the version also stores it, which is how the migration marks itself
                // done.
                StoreSetting<string>("CurrentSettingVer", value);
            }
        }

        static bool? _manualLoadImg = null;
        /// <summary>
        /// 手动加载图片
        /// </summary>
        public static bool LoadImageManually
        {
            get
            {
                // Storage is read only while the cache is empty. Later changes made through
                // StoreSetting with the same key are not seen by this property.
                if (!_manualLoadImg.HasValue)
                {
                    _manualLoadImg = TryGetSetting<bool>("ManualLoadImg", false);
                }
                return _manualLoadImg.Value;
            }
            set
            {
                _manualLoadImg = value;
                StoreSetting<bool>("ManualLoadImg", value);
            }
        }

        static bool? _loadBigImage = null;
        /// <summary>
        /// 点击加载大的原始图片
        /// </summary>
        public static bool LoadBigImage
        {
            get
            {
                if (!_loadBigImage.HasValue)
                {
                    _loadBigImage = TryGetSetting<bool>("LoadBigImg", false);
                }
                return _loadBigImage.Value;
            }
            set
            {
                _loadBigImage = value;
                StoreSetting<bool>("LoadBigImg", value);
            }
        }

        static bool? _enableGesture = null;
        /// <summary>
        /// 手势操作
        /// </summary>
        public static bool EnableGesture
        {
            get
            {
                if (!_enableGesture.HasValue)
                {
                    _enableGesture = TryGetSetting<bool>("Gesture", true);
                }
                return _enableGesture.Value;
            }
            set
            {
                _enableGesture = value;
                StoreSetting<bool>("Gesture", value);
            }
        }

        static bool? _enableNightMode = null;
        /// <summary>
        /// 启用黑夜模式
        /// </summary>
        public static bool EnableNightMode
        {
            get
            {
                if (!_enableNightMode.HasValue)
                {
                    _enableNightMode = TryGetSetting<bool>("NightMode", false);
                }
                return _enableNightMode.Value;
            }
            set
            {
                _enableNightMode = value;
                StoreSetting<bool>("NightMode", value);
            }
        }

        static bool? _preLoadNextPage = null;
        /// <summary>
        /// 预先加载下一页
        /// </summary>
        public static bool PreLoadNextPage
        {
            get
            {
                if (!_preLoadNextPage.HasValue)
                {
                    _preLoadNextPage = TryGetSetting<bool>("PreloadNextPage", true);
                }
                return _preLoadNextPage.Value;
            }
            set
            {
                _preLoadNextPage = value;
                StoreSetting<bool>("PreloadNextPage", value);
            }
        }

        static bool? _fullTextReading = null;
        /// <summary>
        /// 全文阅读
        /// </summary>
        public static bool FullTextReading
        {
            get
            {
                if (!_fullTextReading.HasValue)
                {
                    // This call resolves to the non-generic bool overload, which reaches the same
                    // out-parameter lookup.
                    _fullTextReading = TryGetSetting("FullTextReading", true);
                }
                return _fullTextReading.Value;
            }
            set
            {
                _fullTextReading = value;
                StoreSetting("FullTextReading", value);
            }
        }

        static bool? _miniAppBar = null;
        /// <summary>
        /// 迷你Appbar模式
        /// </summary>
        public static bool MiniAppBar
        {
            get
            {
                if (!_miniAppBar.HasValue)
                {
                    _miniAppBar = TryGetSetting("MiniAppBar", false);
                }
                return _miniAppBar.Value;
            }
            set
            {
                _miniAppBar = value;
                StoreSetting("MiniAppBar", value);
            }
        }

        static bool? _enableChineseIME = null;
        /// <summary>
        /// 允许中文输入法
        /// </summary>
        public static bool EnableChineseIME
        {
            get
            {
                // The migration deletes DisChineseIME, so the first read after it finds no key and
                // reports the input method as enabled.
                if (!_enableChineseIME.HasValue)
                {
                    // The stored key says "disabled", so it is inverted both ways.
                    _enableChineseIME = !TryGetSetting<bool>("DisChineseIME", false);
                }
                return _enableChineseIME.Value;
            }
            set
            {
                _enableChineseIME = value;
                StoreSetting<bool>("DisChineseIME", !value);
            }
        }

        static MyFontSize? _fontSize = null;
        /// <summary>
        /// 帖子字体大小
        /// </summary>
        public static MyFontSize FontSize
        {
            get
            {
                if (!_fontSize.HasValue)
                {
                    // Enum values are stored as they are. If the stored entry is not a MyFontSize,
                    // the cast fails and Small is used.
                    _fontSize = TryGetSetting<MyFontSize>("FontSize", MyFontSize.Small);
                }
                return _fontSize.Value;
            }
            set
            {
                _fontSize = value;
                StoreSetting<MyFontSize>("FontSize", value);
            }
        }


        static MyFontFamily? _fontFamily = null;
        /// <summary>
        /// 帖子字体
        /// </summary>
        public static MyFontFamily FontFamily
        {
            get
            {
                if (!_fontFamily.HasValue)
                {
                    _fontFamily = TryGetSetting<MyFontFamily>("FontFamily", MyFontFamily.Segoe);
                }
                return _fontFamily.Value;
            }
            set
            {
                _fontFamily = value;
                StoreSetting<MyFontFamily>("FontFamily", value);
            }
        }


        static MyLineSpace? _lineSpace = null;
        /// <summary>
        /// 帖子行距
        /// </summary>
        public static MyLineSpace LineSpace
        {
            get
            {
                if (!_lineSpace.HasValue)
                {
                    _lineSpace = TryGetSetting<MyLineSpace>("LineSpace", MyLineSpace.Small);
                }
                return _lineSpace.Value;
            }
            set
            {
                _lineSpace = value;
                StoreSetting<MyLineSpace>("LineSpace", value);
            }
        }

        static ThemeStyle? _themeStyle = null;
        /// <summary>
        /// 主题
        /// </summary>
        public static ThemeStyle Theme
        {
            get
            {
                if (!_themeStyle.HasValue)
                {
                    // On a store without version 1.5.0, the migration runs before this read. A
                    // missing theme then reads as Light, is migrated, and comes back as DarkGray.
                    _themeStyle = TryGetSetting<ThemeStyle>("ThemeStyle", ThemeStyle.Light);
                }
                return _themeStyle.Value;
            }
            set
            {
                _themeStyle = value;
                StoreSetting<ThemeStyle>("ThemeStyle", value);
            }
        }

        /// <summary>
        /// Runs when the stored version is empty or anything other than 1.5.0, and ends by writing
        /// 1.5.0 so later runs skip it. If an exception occurs part way through, the version is
        /// left unwritten and the steps repeat next time. Each step gives the same result when
        /// repeated.
        /// </summary>
        private static void UpdateSettings()
        {
            try
            {
                bool shouldUpdate = false;
                if (String.IsNullOrEmpty(SettingManager.CurrentSettingsVersion)
                    || SettingManager.CurrentSettingsVersion != "1.5.0")
                {
                    shouldUpdate = true;
                }

                if (shouldUpdate)
                {
                    // delete unused setting
                    SettingManager.DeleteSetting("DisChineseIME");

                    // 去掉原来的浅色主题改为深灰主题
                    if (SettingManager.Theme == ThemeStyle.Light || SettingManager.Theme == ThemeStyle.System)
                    {
                        SettingManager.Theme = ThemeStyle.DarkGray;
                    }

                    SettingManager.CurrentSettingsVersion = "1.5.0";
                }

            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Writes the in-memory dictionary to isolated storage. App calls this on deactivation and
        /// on closing.
        /// </summary>
        public static void Save()
        {
            try
            {
                Settings.Save();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// An absent key is a no-op; RemoveSetting behaves the same way.
        /// </summary>
        public static void DeleteSetting(String settingName)
        {
            try
            {
                if (Settings.Contains(settingName))
                {
                    Settings.Remove(settingName);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The string and bool overloads forward to the generic StoreSetting, so they share its
        /// add-or-replace logic and error handling.
        /// </summary>
        public static void StoreSetting(String settingName, String value)
        {
            SettingManager.StoreSetting<String>(settingName, value);
        }

        public static void StoreSetting(String settingName, bool value)
        {
            SettingManager.StoreSetting<bool>(settingName, value);
        }

        /// <summary>
        /// Returns defaultValue when the key is missing or holds a value of another type.
        /// </summary>
        public static String TryGetSetting(String settingName, String defaultValue)
        {
            String value;
            if (!SettingManager.TryGetSetting<String>(settingName, out value))
            {
                value = defaultValue;
            }
            return value;
        }

        public static bool TryGetSetting(String settingName, bool defaultValue)
        {
            bool value;
            if (!SettingManager.TryGetSetting<bool>(settingName, out value))
            {
                value = defaultValue;
            }
            return value;
        }

        /// <summary>
        /// Starts from defaultValue and restores it after a failed lookup, because the
        /// out-parameter overload sets value to default(TValue) when it returns false.
        /// </summary>
        public static TValue TryGetSetting<TValue>(String settingName, TValue defaultValue)
        {
            TValue value = defaultValue;

            try
            {
                if (!SettingManager.TryGetSetting<TValue>(settingName, out value))
                {
                    value = defaultValue;
                }
            }
            catch (Exception)
            {

            }
            return value;
        }

        /// <summary>
        /// Adds the key when absent and overwrites it otherwise, so one call both creates and
        /// updates. The value keeps the type it is given, which is what readers later cast to.
        /// </summary>
        public static void StoreSetting<TValue>(String settingName, TValue value)
        {
            try
            {
                if (!SettingManager.Settings.Contains(settingName))
                {
                    SettingManager.Settings.Add(settingName, value);
                }
                else
                {
                    SettingManager.Settings[settingName] = value;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns false with default(TValue) when the key is absent, when the stored value cannot
        /// be cast to TValue, or when the dictionary is unavailable. A stored null read as a
        /// reference type returns true with null.
        /// </summary>
        public static bool TryGetSetting<TValue>(String settingName, out TValue value)
        {
            try
            {
                if (SettingManager.Settings.Contains(settingName))
                {
                    value = (TValue)SettingManager.Settings[settingName];
                    return true;
                }
            }
            catch (Exception)
            {

            }
            value = default(TValue);

            return false;
        }

        public static void RemoveSetting(String settingName)
        {
            try
            {
                if (SettingManager.Settings.Contains(settingName))
                {
                    SettingManager.Settings.Remove(settingName);
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
