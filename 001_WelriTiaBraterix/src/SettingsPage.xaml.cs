/*
 * Settings page for reading, theme and account options. The constructor fills the theme picker
 * with six named entries. OnNavigatedTo builds the SettingsViewModel inside a delegate handed to
 * ThreadUtilty, then posts two dispatcher callbacks: one binds the panels and one sets each picker
 * to its stored SettingManager value and then raises listPickerSettingsLoaded. The
 * SelectionChanged handlers do nothing until that flag is set; after it, each choice is written
 * back to SettingManager. Theme changes set themeChanged, which is handed to MainPage when
 * navigating there.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using WelriTia.Utility;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Utility;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Windows.Resources;
using Microsoft.Advertising.Mobile.UI; using System.Collections.Generic;

namespace WelriTia.Braterix
{
    public partial class SettingsPage : MyPhoneApplicationPage
    {
        /// <summary>
        /// Created inside the delegate in OnNavigatedTo and bound to settingsPanel on the UI
        /// thread.
        /// </summary>
        SettingsViewModel vm;
        /// <summary>
        /// Set by the theme picker and the night mode switch; OnNavigatedFrom passes it to
        /// MainPage.
        /// </summary>
        bool themeChanged = false;
        /// <summary>
        /// Turned on the first time the settings tab's pivot item loads.
        /// </summary>
        bool settingsLoaded = false;
        /// <summary>
        /// Stays false until the pickers hold their stored values, so their SelectionChanged
        /// handlers do not write anything back to SettingManager before then.
        /// </summary>
        bool listPickerSettingsLoaded = false;

        /// <summary>
        /// Entry order must match the index mapping in ThemeListIndexToThemeStyle and
        /// ThemeStyleToThemeListIndex, indices 0 to 5.
        /// </summary>
        List<ThemeInfo> Themes;

        public SettingsPage()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(SettingsPage_Loaded);

            InitThemeList();
        }

        void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        void InitThemeList()
        {
            Themes = new List<ThemeInfo>();

            Themes.Add(new ThemeInfo("黑色"));
            Themes.Add(new ThemeInfo("白色"));
            Themes.Add(new ThemeInfo("深灰"));
            Themes.Add(new ThemeInfo("淡蓝"));
            Themes.Add(new ThemeInfo("深蓝"));
            Themes.Add(new ThemeInfo("淡绿"));

            themeListPicker.DataContext = this;
            themeListPicker.ItemsSource = Themes;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // e.Content is the page being navigated to; only a MainPage receives the flag, and any
            // other target gets nothing.
            MainPage main = e.Content as MainPage;
            if (null != main)
            {
                main.UpdateUIUponThemeChanged = themeChanged;
            }

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// 构造函数完成后触发，在这里加载要绑定的数据集合
        /// 应该避免在这里更新UI，可以会影响切换的动画
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            #region AsynStart代码
            try
            {
                Logger.Log("OnNavigatedTo");
                string lable = "Update settings parameters";
                ThreadStart AsynStartDelegate = new ThreadStart(
                    () =>
                    {
                        Logger.Log("AsynStartDelegate");
                        vm = new SettingsViewModel();
                        Deployment.Current.Dispatcher.BeginInvoke(
                            () =>
                            {
                                progressBar.DataContext = WelriTia.Braterix.ViewModels.AccountManagerViewModel.SharedInstance;
                                settingsPanel.DataContext = vm;
                                loginPanel.DataContext = WelriTia.Braterix.ViewModels.AccountManagerViewModel.SharedInstance;
                            });

                        // SettingManager values are read into locals here and applied inside the
                        // dispatcher callback; font size, font family and line space map to picker
                        // indices by casting the enum, the theme through
                        // ThemeStyleToThemeListIndex.
                        int fontSizeIndex = (int)SettingManager.FontSize;
                        int themeIndex = ThemeStyleToThemeListIndex(SettingManager.Theme);
                        int fontFamilyIndex = (int)SettingManager.FontFamily;
                        int lineSpaceIndex = (int)SettingManager.LineSpace;
                        // Queued after the binding callback above, so the panels get their
                        // DataContext before the pickers change.
                        Deployment.Current.Dispatcher.BeginInvoke(
                            () =>
                            {
                                fontSizeListPicker.SelectedIndex = fontSizeIndex;
                                themeListPicker.SelectedIndex = themeIndex;
                                fontFamilyListPicker.SelectedIndex = fontFamilyIndex;
                                lineSpaceListPicker.SelectedIndex = lineSpaceIndex;
                                listPickerSettingsLoaded = true; // This has to be in UI thread
                                Logger.Log("BeginInvoke end");
                            }
                            );

                        Logger.Log("AsynStartDelegate end");
                    }
                    );

                // The label and the delegate are handed to the helper together; every UI change
                // inside the delegate goes through Deployment.Current.Dispatcher.BeginInvoke.
                WelriTia.Utility.ThreadUtilty.AsynStartDelegate(lable, AsynStartDelegate);
            }
            catch (Exception)
            {
            }
            #endregion

            base.OnNavigatedTo(e);
        }

        private void ReviewBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MarketplaceReviewTask task = new MarketplaceReviewTask();
                task.Show();
            }
            catch (Exception)
            {
            }
        }

        private void FeedBackBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string email = "feedback@mail.example";
                string subject = "天涯社区浏览器意见反馈V2.2";
                string body = "";
                EmailComposeTask task = new EmailComposeTask()
                {
                    To = email,
                    Subject = subject,
                    Body = body
                };
                task.Show();
            }
            catch (Exception)
            {
            }
        }

        private void bigImageSwitch_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void manualLoadImgSwitch_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void loginBtn_Click(object sender, RoutedEventArgs e)
        {
            // Chooses the action from the button's current caption: the login caption saves the
            // entered user info and then logs in, and any other caption logs out.
            string text = loginBtn.Content as string;
            if (text == "登录")
            {
                AccountManagerViewModel.SharedInstance.SaveUserInfo();
                AccountManagerViewModel.SharedInstance.Login(true);
            }
            else
            {
                AccountManagerViewModel.SharedInstance.Logout();
            }
        }

        private void fontSizeListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!listPickerSettingsLoaded)
                    return;

                // Only indices 0 to 2 are stored as a font size; -1 or any larger index is
                // ignored.
                if (fontSizeListPicker.SelectedIndex >= 0 && fontSizeListPicker.SelectedIndex <= 2)
                {
                    SettingManager.FontSize = (MyFontSize)fontSizeListPicker.SelectedIndex;

                    // This is not necessary for now, but may be in future
                    ThemeManager.ApplyFontSettings(true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void themeListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!listPickerSettingsLoaded)
                    return;

                // An index of -1 maps to Light here; if Light is already stored the method
                // returns, otherwise the range check below rejects it.
                ThemeStyle ts = ThemeListIndexToThemeStyle(themeListPicker.SelectedIndex);
                 // Re-selecting the theme already stored does not reapply it or set themeChanged.
                 if (ts == SettingManager.Theme)
                    return;                   

                if ( themeListPicker.SelectedIndex >= 0 &&  themeListPicker.SelectedIndex <= themeListPicker.Items.Count-1)
                {
                    SettingManager.Theme = ts;
                    ThemeManager.ApplyCustomColorTheme(true);
                    // The page and root backgrounds are reloaded from the PageBackgroundBrush
                    // resource after applying, so this page shows the new theme at once.
                    this.Background = (Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush);
                    LayoutRoot.Background = (Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush);
                    themeChanged = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void recommendAppList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Every selection opens the same store link, whichever item was picked.
                string id = "http://windowsphone.com/s?appId={APP_ID}";
                WebBrowserTask task = new WebBrowserTask()
                {
                    URL = id
                };
                task.Show();

            }
            catch (Exception)
            {
            }
        }

       

        private void pivotControl_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            try
            {
                if (e.Item == this.settingsTab && !settingsLoaded)
                {
                    settingsLoaded = true;
                }
            }
            catch (Exception)
            {
            }
        }

        private void HelpBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveFilesToIsoStore();
                // The help file is copied first so the browser page can open help.html from
                // isolated storage; showUrl=0 goes along in the query string.
                NavigationService.Navigate(new Uri("/GalsaTo/EmBrowser.xaml?url=help.html&showUrl=0", UriKind.Relative));
            }
            catch (Exception)
            {
            }
        }

        private void SaveFilesToIsoStore()
        {
            try
            {
                IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();
                // Deleting any old copy makes the following check pass, so the packaged help page
                // is written fresh on each call.
                if (iso.FileExists("help.html"))
                    iso.DeleteFile("help.html");
                if (!iso.FileExists("help.html"))
                {
                    StreamResourceInfo helpResource = Application.GetResourceStream(new Uri("Resources/help.html", UriKind.Relative));
                    using (BinaryReader reader = new BinaryReader(helpResource.Stream))
                    {
                        // The whole resource stream is read in one call, its length cast to int.
                        Byte[] helpBytes = reader.ReadBytes((int)helpResource.Stream.Length);
                        this.SaveToIsoStore("help.html", helpBytes);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void SaveToIsoStore(String fileName, Byte[] data)
        {
            try
            {
                String folderName = String.Empty;
                // Example: "a/b/c.html" splits into three parts; the loop creates "a" and then "a"
                // combined with "b", and the last part is the file name. "help.html" creates no
                // folder.
                String[] saveFolders = fileName.Split("/".ToCharArray());
                IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication();
                for (int n = 0; n < saveFolders.Length - 1; n++)
                {
                    folderName = System.IO.Path.Combine(folderName, saveFolders[n]);
                    iso.CreateDirectory(folderName);
                }
                if (iso.FileExists(fileName))
                {
                    iso.DeleteFile(fileName);
                }
                // An existing file was deleted just above, so CreateFile always starts from an
                // empty file.
                using (BinaryWriter writer = new BinaryWriter(iso.CreateFile(fileName)))
                {
                    writer.Write(data);
                    writer.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        private int ThemeStyleToThemeListIndex(WelriTia.Braterix.Utility.ThemeStyle style)
        {
            int res = 0;
            switch (style)
            {
                case WelriTia.Braterix.Utility.ThemeStyle.Dark:
                    res = 0;
                    break;
                case WelriTia.Braterix.Utility.ThemeStyle.Light:
                    res = 1;
                    break;
                // System and DarkGray both show as index 2, and index 2 maps back to DarkGray, so
                // a stored System comes back as DarkGray once it is written back. Unknown styles
                // show as index 1.
                case WelriTia.Braterix.Utility.ThemeStyle.System:
                    res = 2;
                    break;
                case WelriTia.Braterix.Utility.ThemeStyle.DarkGray:
                    res = 2;
                    break;
                case WelriTia.Braterix.Utility.ThemeStyle.LightBlue:
                    res = 3;
                    break;
                case WelriTia.Braterix.Utility.ThemeStyle.DarkBlue:
                    res = 4;
                    break;
                case WelriTia.Braterix.Utility.ThemeStyle.LightGreen:
                    res = 5;
                    break;
                default:
                    res = 1;
                    break;
            }
            return res;
        }

        private WelriTia.Braterix.Utility.ThemeStyle ThemeListIndexToThemeStyle(int index)
        {
            // Each branch overwrites this start value; any index outside 0 to 5, including -1,
            // gives Light.
            WelriTia.Braterix.Utility.ThemeStyle ts = WelriTia.Braterix.Utility.ThemeStyle.DarkGray;
            switch (index)
            {
                case 0:
                    ts = WelriTia.Braterix.Utility.ThemeStyle.Dark;
                    break;
                case 1:
                    ts= WelriTia.Braterix.Utility.ThemeStyle.Light;
                    break;
                case 2:
                    ts = WelriTia.Braterix.Utility.ThemeStyle.DarkGray;
                    break;
                case 3:
                    ts = WelriTia.Braterix.Utility.ThemeStyle.LightBlue;
                    break;
                case 4:
                    ts = WelriTia.Braterix.Utility.ThemeStyle.DarkBlue;
                    break;
                case 5:
                    ts = WelriTia.Braterix.Utility.ThemeStyle.LightGreen;
                    break;
                default:
                    ts = WelriTia.Braterix.Utility.ThemeStyle.Light;
                    break;
            }
            return ts;
        }

        private void preloadSwitch_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as ToggleSwitch).IsChecked == true)
            {
                // The notice shows only when the switch is turned on; turning it off shows
                // nothing.
                App.SharedInstance.NotificationControl.Display("提示", "预加载功能会在后台自动加载下一页内容，实现实时翻页，让您的阅读更加流畅", null);
            }
        }

        private void fullTextSwitch_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as ToggleSwitch).IsChecked == true)
            {
                App.SharedInstance.NotificationControl.Display("提示", "在当前页面回复字数比较多时，全文阅读会增大页面加载时间，降低页面滚动流畅度", null);
            }
        }

        private void fontFamilyListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!listPickerSettingsLoaded)
                    return;

                // Only a negative index is rejected; a non-negative index is cast straight to
                // MyFontFamily, so picker order has to follow the enum order.
                if (fontFamilyListPicker.SelectedIndex >= 0)
                {
                    SettingManager.FontFamily = (MyFontFamily)fontFamilyListPicker.SelectedIndex;
                }
            }
            catch (Exception)
            {
            }
        }

        private void lineSpaceListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (!listPickerSettingsLoaded)
                    return;

                if (lineSpaceListPicker.SelectedIndex >= 0)
                {
                    // Same rule as the font family picker: the index is cast directly to
                    // MyLineSpace.
                    SettingManager.LineSpace = (MyLineSpace)lineSpaceListPicker.SelectedIndex;
                }
            }
            catch (Exception)
            {
            }
        }

        private void nightModeSwitch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Reapplies the theme and refreshes both backgrounds in the same way as the theme
                // picker, and marks themeChanged so MainPage is told too.
                ThemeManager.ApplyCustomColorTheme(true);
                this.Background = (Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush);
                LayoutRoot.Background = (Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush);
                themeChanged = true;
            }
            catch (Exception)
            {
            }
        }

        private void miniAppBarSwitch_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other switches, this one shows a notice in both states.
            if ((sender as ToggleSwitch).IsChecked == true)
            {
                App.SharedInstance.NotificationControl.Display("提示", "帖子浏览页面的工具栏已设置为最小化状态，您将有更多的阅读空间", null);
            }
            else
            {
                App.SharedInstance.NotificationControl.Display("提示", "帖子浏览页面的工具栏已设置为正常状态", null);
            }
        }

        private void clearLoginInfo_Click(object sender, RoutedEventArgs e)
        {
            // Logs out before the stored user info is cleared.
            AccountManagerViewModel.SharedInstance.Logout();
            AccountManagerViewModel.SharedInstance.ClearUserInfo();
        }
    }
}
