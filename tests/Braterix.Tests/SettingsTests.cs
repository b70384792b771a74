/*
 * Tests for the settings panel and the settings store, driven through a simulated phone: each test
 * starts the app, taps controls by name and checks the returned screen text, the app's resources
 * and the values saved by SettingManager. State that a real phone would lose between runs, namely
 * SettingManager's cached statics, the shared account view model and the URL hook, is cleared
 * before and after every test. Tests that need prepared settings call Install first and then start
 * the app without a fresh setup, so the prepared store is what the app reads.
 */
using System;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Phone;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>
    /// Shares the "app" collection with the other app tests, so xUnit runs them one after another
    /// rather than in parallel on the same static state.
    /// </summary>
    [Collection("app")]
    public class SettingsTests : IDisposable
    {
        public SettingsTests()
        {
            // Clears static state left by any earlier test before this test starts the app.
            NewProcess();
        }

        public void Dispose()
        {
            // Clears again afterwards, so a login or a URL hook from this test cannot reach the
            // next one.
            NewProcess();
        }

        /// <summary>A new start is a new process on the phone: the settings and the login are read from the store again.</summary>
        private static void NewProcess()
        {
            // Setting every static non-public field to null drops whatever SettingManager has
            // cached, so its next read goes back to the store.
            foreach (FieldInfo field in typeof(SettingManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic))
            {
                field.SetValue(null, null);
            }
            AccountManagerViewModel.SharedInstance = null;
            // The request hook is static and stays set after a login, so it is removed here along
            // with the account.
            HttpRequestData.UrlPreprocessDelegate = null;
        }

        /// <summary>A fresh install whose settings store holds only the given pairs.</summary>
        private static void Install(params object[] pairs)
        {
            // A start with true sets up a fresh install, and it ends at once; only the store it
            // leaves behind is then changed.
            using (PhoneDriver.Start(true))
            {
            }
            IsolatedStorageSettings.Unload();
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            settings.Clear();
            // The pairs alternate key and value, so ("A", 1, "B", 2) stores A=1 and B=2; an odd
            // count would fail at pairs[i + 1].
            for (int i = 0; i < pairs.Length; i += 2)
            {
                settings[(string)pairs[i]] = pairs[i + 1];
            }
            settings.Save();
            // After saving, the loaded copy is dropped and the statics are cleared, so the next
            // start reads only these pairs.
            IsolatedStorageSettings.Unload();
            NewProcess();
        }

        private static AccountManagerViewModel Account
        {
            get { return AccountManagerViewModel.SharedInstance; }
        }

        private static Color Brush(PhoneDriver phone, string key)
        {
            // Reads a named resource as a solid brush and returns its colour; the cast fails if
            // the resource is some other brush.
            return ((SolidColorBrush)phone.App.Resources[key]).Color;
        }

        [Fact]
        public void LoginShowsUserOnMainPageThenLogoutAndClear()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // Menu entry 6, the last of the seven main-menu entries, opens the settings panel.
                phone.Execute("tap Main_Menus_List_Box 6");
                phone.Execute("type userNameBox tester");
                phone.Execute("type passwordBox test123");
                string screen = phone.Execute("tap loginBtn");
                Assert.Contains("loginBtn: button \"退出登录\"", screen);
                // A successful login as tester saves login ID 1001, and the main page then shows
                // the user name in its first row.
                Assert.Equal("1001", SettingManager.TryGetSetting<string>("LoginID", null));
                Assert.Contains("[0]* tester", phone.Execute("back"));

                phone.Execute("tap Main_Menus_List_Box 6");
                // Tapping the same button while logged in logs out, and its label changes back.
                Assert.Contains("loginBtn: button \"登录\"", phone.Execute("tap loginBtn"));
                Assert.False(Account.HasLoggedIn());
                // Clearing after logout empties the user name box and also deletes the saved user
                // name.
                screen = phone.Execute("tap 清除");
                Assert.Contains("userNameBox: text box \"\"", screen);
                Assert.Null(SettingManager.TryGetSetting<string>("UserName", null));
                Assert.Contains("[0]* 尚未登录", phone.Execute("back"));
            }
        }

        [Fact]
        public void EmptyFieldsAndWrongPasswordShowMessagesAndPanelStaysUsable()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                phone.Execute("tap Main_Menus_List_Box 6");
                // Tapping the button with both fields empty shows a message and does not start
                // loading.
                Assert.Contains("请输入用户名和密码", phone.Execute("tap loginBtn"));
                Assert.False(Account.LoadingStatus.IsLoading);

                phone.Execute("type userNameBox tester");
                phone.Execute("type passwordBox wrong");
                string screen = phone.Execute("tap loginBtn");
                // A wrong password leaves the button ready for a new attempt, so the later correct
                // password still logs in.
                Assert.Contains("登录失败，请确认用户名和密码正确", screen);
                Assert.Contains("loginBtn: button \"登录\"", screen);
                Assert.False(Account.HasLoggedIn());

                phone.Execute("type passwordBox test123");
                Assert.Contains("loginBtn: button \"退出登录\"", phone.Execute("tap loginBtn"));
                Assert.True(Account.HasLoggedIn());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void StoredLoginIsKeptUntilItExpiresThenRenewedWithStoredCredentials(bool expired)
        {
            // The stored login runs out one day from now or ran out one day ago; Install fills the
            // store before the app starts.
            Install("UserName", "tester", "Password", "test123", "LoginID", "1001", "LoginKey", "cachedkey", "LoginCHK", "cachedchk",
                "LoginExprTime", DateTime.Now.AddDays(expired ? -1 : 1));
            using (PhoneDriver phone = PhoneDriver.Start(false))
            {
                string screen = phone.Show();
                Assert.True(Account.HasLoggedIn());
                if (expired)
                {
                    // An expired login is renewed with the stored user name and password, so a new
                    // key replaces the cached one and is saved back to the store.
                    Assert.NotEqual("cachedkey", Account.LoggedIn_Key);
                    Assert.Equal(Account.LoggedIn_Key, SettingManager.TryGetSetting<string>("LoginKey", null));
                }
                else
                {
                    // No login request was made: the stored keys are still in use.
                    Assert.Equal("cachedkey", Account.LoggedIn_Key);
                    Assert.Contains("[0]* tester", screen);
                }
            }
        }

        [Fact]
        public void SessionParametersAreAddedToEveryUrlWhileLoggedIn()
        {
            // The app starts with a valid stored login with ID 1001, key k1 and check c1.
            Install("UserName", "tester", "Password", "test123", "LoginID", "1001", "LoginKey", "k1", "LoginCHK", "c1",
                "LoginExprTime", DateTime.Now.AddDays(1));
            using (PhoneDriver phone = PhoneDriver.Start(false))
            {
                // The login adds idwriter, key and chk from the stored values to every request
                // URL, after any query it already has, or as a new query when it has none.
                Assert.Equal("http://3g.braterix.cn/bbs/list.jsp?item=free&p=2&idwriter=1001&key=k1&chk=c1",
                    new HttpRequestData("http://3g.braterix.cn/bbs/list.jsp?item=free&p=2").Url);
                Assert.Equal("http://3g.braterix.cn/my/msg_list.jsp?idwriter=1001&key=k1&chk=c1",
                    new HttpRequestData("http://3g.braterix.cn/my/msg_list.jsp").Url);
                // Keys already in the URL are replaced, not repeated.
                Assert.Equal("http://3g.braterix.cn/bbs/art.jsp?id=5&idwriter=1001&key=k1&chk=c1",
                    new HttpRequestData("http://3g.braterix.cn/bbs/art.jsp?id=5&idwriter=0&key=0&chk=").Url);

                phone.Execute("tap Main_Menus_List_Box 6");
                // Tapping the button while logged in logs out, after which URLs pass through
                // unchanged.
                phone.Execute("tap loginBtn");
                Assert.Equal("http://3g.braterix.cn/bbs/list.jsp?item=free", new HttpRequestData("http://3g.braterix.cn/bbs/list.jsp?item=free").Url);
            }
        }

        [Fact]
        public void EverySwitchAndPickerIsStoredAndShownAgainAfterRestart()
        {
            // Each switch is tapped once, from its default value to the value given here.
            string[,] switches =
            {
                { "manualLoadImgSwitch", "on" }, { "bigImageSwitch", "on" }, { "nightModeSwitch", "on" }, { "preloadSwitch", "off" },
                { "gestureSwitch", "off" }, { "chineseIMESwitch", "off" }, { "fullTextSwitch", "off" }, { "miniAppBarSwitch", "on" },
            };
            // The settings panel's second pivot page holds the switches and pickers.
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                phone.Execute("tap Main_Menus_List_Box 6");
                phone.Execute("pivot pivotControl 1");
                for (int i = 0; i < switches.GetLength(0); i++)
                {
                    phone.Execute("tap " + switches[i, 0]);
                }
                phone.Execute("tap fontSizeListPicker 2");
                phone.Execute("tap fontFamilyListPicker 0");
                phone.Execute("tap lineSpaceListPicker 1");
                // Quit ends the process, and NewProcess clears the cached settings, so the
                // restarted app can only show what it saved.
                phone.Quit();

                NewProcess();
                phone.Execute("start");
                phone.Execute("tap Main_Menus_List_Box 6");
                string screen = phone.Execute("pivot pivotControl 1");
                for (int i = 0; i < switches.GetLength(0); i++)
                {
                    // The switch's label may be any text; only its on or off state has to match
                    // what was set before the restart.
                    Assert.Matches(switches[i, 0] + ": switch \"[^\"]+\" " + switches[i, 1] + "\n", screen);
                }
                // The starred entries are the picker choices made before the restart: index 2 for
                // font size, 0 for font family and 1 for line space.
                Assert.Contains("[2]* 大", screen);
                Assert.Contains("[0]* 等线", screen);
                Assert.Contains("[1]* 中", screen);
            }
        }

        [Fact]
        public void ThemeNightModeAndFontSizeApplyTheirDictionariesAndMainPageFollows()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // The panorama's background is taken before any change, so the end can check that
                // it was replaced.
                Panorama panorama = (Panorama)((FrameworkElement)phone.CurrentPage).FindName("panoramaControl");
                Brush start = panorama.Background;
                phone.Execute("tap Main_Menus_List_Box 6");
                phone.Execute("pivot pivotControl 1");

                // Theme choice 0 is Dark: black page background and white foreground.
                phone.Execute("tap themeListPicker 0");
                Assert.Equal(ThemeStyle.Dark, SettingManager.Theme);
                Assert.Equal(Colors.Black, Brush(phone, "PageBackgroundBrush"));
                Assert.Equal(Colors.White, Brush(phone, "PhoneForegroundBrush"));

                // Theme choice 3 sets a light blue background (212, 234, 255) with black text at
                // alpha 0xDE, and the open page's root grid follows at once.
                phone.Execute("tap themeListPicker 3");
                Assert.Equal(Color.FromArgb(255, 212, 234, 255), Brush(phone, "PageBackgroundBrush"));
                Assert.Equal(Color.FromArgb(0xDE, 0, 0, 0), Brush(phone, "PhoneForegroundBrush"));
                Grid root = (Grid)((FrameworkElement)phone.CurrentPage).FindName("LayoutRoot");
                Assert.Equal(Color.FromArgb(255, 212, 234, 255), ((SolidColorBrush)root.Background).Color);

                // Changing the font size twice must swap the size dictionary rather than add a new
                // one each time, so the count of merged dictionaries stays the same.
                int dictionaries = phone.App.Resources.MergedDictionaries.Count;
                phone.Execute("tap fontSizeListPicker 1");
                phone.Execute("tap fontSizeListPicker 2");
                // Font size 2 gives 28 for article text with a line height of 38, and 28 for the
                // other text.
                Assert.Equal(28.0, (double)phone.App.Resources["ArticleBodyFont"]);
                Assert.Equal(38.0, (double)phone.App.Resources["ArticleBodyLineHeight"]);
                Assert.Equal(28.0, (double)phone.App.Resources["WeiboTextFont"]);
                Assert.Equal(dictionaries, phone.App.Resources.MergedDictionaries.Count);

                // Night mode overrides the theme's colours: black background with grey text (120,
                // 120, 120).
                phone.Execute("tap nightModeSwitch");
                Assert.Equal(Colors.Black, Brush(phone, "PageBackgroundBrush"));
                Assert.Equal(Color.FromArgb(255, 120, 120, 120), Brush(phone, "PhoneForegroundBrush"));

                phone.Execute("back");
                // Going back to the main page gives the panorama the image brush from the
                // resources in place of its first background.
                Assert.NotSame(start, panorama.Background);
                Assert.Same(phone.App.Resources["PanoramaBackgroundImg"], panorama.Background);
            }
        }

        [Fact]
        public void HelpOpensShippedPageInBuiltInBrowserAndFeedbackAndReviewOpenTheirTasks()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                phone.Execute("tap Main_Menus_List_Box 6");
                phone.Execute("pivot pivotControl 2");
                // Feedback opens an e-mail task and review opens the marketplace review task, each
                // shown in the screen text.
                Assert.Contains("e-mail: to=feedback@mail.example", phone.Execute("tap 意见反馈"));
                Assert.Contains("marketplace review", phone.Execute("tap 评价"));

                string screen = phone.Execute("tap 帮助");
                // Help opens the built-in browser page on the shipped help file, with its title
                // panel collapsed.
                Assert.Contains("page: EmBrowser", screen);
                Assert.Contains("webBrowser1: web browser help.html", screen);
                Assert.Contains("TitlePanel: (collapsed)", screen);
                Assert.Contains("使用帮助", Store.Read("help.html"));
            }
        }

        /// <summary>
        /// Rows without a stored version are migrated: Light and System become DarkGray, LightBlue
        /// is kept, and the Chinese IME ends up enabled whatever the old flag held.
        /// </summary>
        [Theory]
        [InlineData(null, ThemeStyle.Light, true, ThemeStyle.DarkGray, true)]
        [InlineData(null, ThemeStyle.System, false, ThemeStyle.DarkGray, true)]
        [InlineData(null, ThemeStyle.LightBlue, true, ThemeStyle.LightBlue, true)]
        [InlineData("1.5.0", ThemeStyle.Light, true, ThemeStyle.Light, false)]
        public void SettingsAreMigratedOnceToTheCurrentVersion(string version, ThemeStyle stored, bool disableIME, ThemeStyle theme, bool ime)
        {
            if (version == null)
            {
                Install("ThemeStyle", stored, "DisChineseIME", disableIME);
            }
            else
            {
                Install("CurrentSettingVer", version, "ThemeStyle", stored, "DisChineseIME", disableIME);
            }
            Assert.Equal(theme, SettingManager.Theme);
            Assert.Equal(ime, SettingManager.EnableChineseIME);
            // Every row ends with version 1.5.0 in the store, so the migration does not run again.
            Assert.Equal("1.5.0", SettingManager.TryGetSetting<string>("CurrentSettingVer", null));
        }
    }
}
