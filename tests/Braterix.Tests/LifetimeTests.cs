/*
 * Checks what the app keeps across its lifetime on the phone. Tested here are pages and login
 * restored from state after deactivate and activate, history and settings written on leaving and
 * read on the next start, tiles, ad settings, the version check and the older main page. The
 * fixture server is reset in the constructor and in Dispose, so data a test adds does not leak.
 * Where a test starts the phone more than once, only its first start passes true and the rest pass
 * false, so the later starts see what the earlier one stored. Eventually polls for work that ends
 * on background threads.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using BraterixServer;
using Phone;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>The app's lifetime on the phone: tombstoning, what is written on leaving, tiles, ads, the version check, the older main page.</summary>
    [Collection("app")]
    public class LifetimeTests : IDisposable
    {
        /// <summary>
        /// URL-encoded start URIs of thread 100 and of the free board's article list.
        /// </summary>
        private const string Thread100 = "/ArticleView.xaml?ArticleTitle=%E5%91%A8%E6%9C%AB&ArticleLink=http%3A%2F%2F3g.braterix.cn%2Fbbs%2Fart.jsp%3Fitem%3Dfree%26id%3D100";
        private const string Free = "/ArticleListView.xaml?board=%E6%9D%82%E8%B0%88&ArticleLink=http%3A%2F%2F3g.braterix.cn%2Fbbs%2Flist.jsp%3Fitem%3Dfree";
        private readonly ServerFixture server;
        private readonly Data data;

        public LifetimeTests(ServerFixture server)
        {
            this.server = server;
            // Reset before and after each test, so data a test changes does not carry over.
            server.Reset();
            data = server.Server.Site.Data;
        }

        public void Dispose()
        {
            server.Reset();
        }

        private static bool Eventually(Func<bool> condition)
        {
            // Polls for up to 50 × 100 ms, about 5 s, and returns the final check, so a late
            // success still counts.
            for (int i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        [Fact]
        public void TombstoneBringsBackFrontPageHotListAndLoginFromStateNotTheServer()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // Logs in from menu item 6, then loads the hot list and the focus lists once each
                // from the server.
                Screens.LogIn(phone, "tap Main_Menus_List_Box 6", "bob", "bob123");
                phone.Execute("back");
                Screens.Until(phone, "tap Main_Menus_List_Box 1", "[0] 晒晒我家的猫");
                phone.Execute("back");
                Screens.Until(phone, "tap Main_Menus_List_Box 0", "-- 社会民生 --");

                // With 100000 reads this thread would lead the hot list if the list were fetched
                // again.
                Topic topic = new Topic { Id = 9100, Board = "free", Title = "后来的热帖", Reads = 100000 };
                topic.Posts.Add(new Post { Author = "alice", Time = "2099-01-01 00:00", Text = "新" });
                lock (data)
                {
                    data.Threads.Add(topic);
                }
                phone.Execute("deactivate");
                // After activate, the focus page shows its old first item and not the new thread,
                // so the lists came from state.
                string screen = phone.Execute("activate");
                Assert.Contains("page: BrateRixFocus", screen);
                Assert.Contains("-- 热点推荐 --\n    [0] 云南自由行攻略", screen);
                Assert.DoesNotContain("后来的热帖", screen);
                // Polled because the login comes back after activate rather than with it.
                Assert.True(Eventually(() => AccountManagerViewModel.SharedInstance.HasLoggedIn()));

                phone.Execute("back");
                screen = phone.Execute("tap Main_Menus_List_Box 1");
                Assert.Contains("[0] 晒晒我家的猫", screen);
                Assert.DoesNotContain("后来的热帖", screen);
                // Only an explicit refresh reaches the server and shows the new thread.
                Screens.Until(phone, "tap RefreshBtn", "[0] 后来的热帖");

                // A micro-blog draft is kept in its page's State.
                phone.Execute("back");
                Screens.Until(phone, "tap Main_Menus_List_Box 3", "page: WeiBoMainPage");
                phone.Execute("tap 发表");
                phone.Execute("type inputBox 还没写完的草稿");
                phone.Execute("deactivate");
                Assert.Contains("inputBox: text box \"还没写完的草稿\"", phone.Execute("activate"));
            }
        }

        [Fact]
        public void TombstoneBringsBackEachPageOfTheBackStackWithItsState()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true, Free))
            {
                // Builds a back stack: board page 2, a search for 周末, then an article moved to its
                // page 2.
                Screens.Until(phone, "tap appbar_next", "[0] 推荐几本好书");
                phone.Execute("tap appbar_search");
                phone.Execute("tap searchTypePicker 1");
                phone.Execute("type searchInput 周末");
                Screens.Until(phone, "tap 搜索", "[0] 大家来聊聊周末去哪儿玩");
                Screens.Until(phone, "tap listBox_ArticleThreads 0", "\"1/3\"");
                Screens.Until(phone, "tap 下一页", "\"2/3\"", "[4] 作者: | bob | 2012-05-02 13:19 | ... | 照片呢？");

                phone.Execute("deactivate");
                // Activate restores the article on page 2 with that page's posts.
                string screen = phone.Execute("activate");
                Assert.Contains("\"2/3\"", screen);
                Assert.Contains("[0] 作者: | bob | 2012-05-02 09:15 | ... | 可以早点去，人少。", screen);

                // Each back restores the page below with its own state: the search text and
                // results, then board page 2 with its paging state.
                screen = phone.Execute("back");
                Assert.Contains("searchInput: text box \"周末\"", screen);
                Assert.Contains("listBox_ArticleThreads: list, 1 item\n  [0] 大家来聊聊周末去哪儿玩", screen);
                screen = phone.Execute("back");
                Assert.Contains("listBox_ArticleThreads: list, 2 items\n  [0] 推荐几本好书", screen);
                Assert.Contains("上一页 | 下一页 (disabled)", screen);
            }
        }

        [Fact]
        public void LeavingWritesSettingsAndHistoryThatTheNextStartReads()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // "start" with a URI launches the app at that page.
                Screens.Until(phone, "start " + Thread100, "\"1/3\"");
                Screens.Until(phone, "tap 下一页", "\"2/3\"");
                phone.Execute("tap 夜间模式");
                // The history is held in memory only until the app leaves.
                Assert.True(Eventually(() => HistoricalArticleManager.SharedInstance.RecentArticles.Count == 1));
                Assert.Null(Store.Read("historicalarticle.xml"));

                phone.Execute("deactivate");
                // Deactivate writes the history as tab-separated title, first page link and
                // current page link (p=2), and writes settings with NightMode set.
                Assert.Matches("周末\thttp://3g.braterix.cn/bbs/art.jsp\\?item=free&id=100&p=1\\S*\thttp://3g.braterix.cn/bbs/art.jsp\\?item=free&id=100&p=2", Store.Read("historicalarticle.xml"));
                Assert.Contains("<Key>NightMode</Key><Value i:type=\"a:boolean\" xmlns:a=\"http://www.w3.org/2001/XMLSchema\">true</Value>", Store.Read("__ApplicationSettings"));

                // A plain start reads both back: night mode is on, and the history lists the
                // article.
                phone.Execute("start");
                Assert.True(SettingManager.EnableNightMode);
                phone.Execute("tap Main_Menus_List_Box 4");
                Assert.Contains("listBox_recent: list, 1 item\n    [0] 周末\n", phone.Execute("pivot pivot 2"));
                Screens.Until(phone, "tap listBox_recent 0", "\"2/3\"");
                Screens.Until(phone, "tap 下一页", "\"3/3\"");
                // Reading on to page 3 updates the current link; quitting writes the file again
                // with p=3.
                Assert.True(Eventually(() => HistoricalArticleManager.SharedInstance.RecentArticles[0].CurrentPageLink.Contains("p=3")));
                phone.Execute("quit");
                Assert.Contains("p=3", Store.Read("historicalarticle.xml"));
            }
        }

        [Fact]
        public void TilesStartTheAppAtTheirPageWithHomeButtonAndBackPromptAndUnpin()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                Screens.Until(phone, "tap Main_Menus_List_Box 0", "-- 社会民生 --");
                phone.Execute("tap PinBtn");
                phone.Execute("activate");
                phone.Execute("back");
                phone.Execute("tap Main_Menus_List_Box 1");
                phone.Execute("tap PinBtn");
                phone.Execute("start " + Free);
                phone.Execute("tap PinToStart");
                // One tile each for focus, hot list and the board.
                MatchCollection tiles = Regex.Matches(phone.Execute("tiles"), "tile: .* -> (\\S+)");
                Assert.Equal(3, tiles.Count);

                foreach (Match tile in tiles)
                {
                    // A tile start adds a 首页 button and opens at the tile's page.
                    string screen = Screens.Until(phone, "start " + tile.Groups[1].Value, "app bar: 首页 | ");
                    Assert.Contains(tile.Groups[1].Value, screen);
                    // Option 1 on the back prompt goes to the main page instead of quitting.
                    phone.Execute("answer 1");
                    screen = phone.Execute("back");
                    Assert.Contains("[退出程序 | 返回主页面] -> [1] 返回主页面", screen);
                    Assert.Contains("page: MainPage", screen);
                }
                phone.Execute("start " + tiles[0].Groups[1].Value);
                // Here back from the tile's first page closes the app.
                Assert.Contains("(the app closed: back from its first page)", phone.Execute("back"));

                phone.Execute("start " + tiles[0].Groups[1].Value);
                // Option 0 confirms the unpin prompt, leaving two tiles.
                phone.Execute("answer 0");
                Assert.Contains("tile removed: " + tiles[0].Groups[1].Value, phone.Execute("tap PinBtn"));
                Assert.Equal(2, Regex.Matches(phone.Execute("tiles"), "tile: .* -> ").Count);
            }
        }

        [Fact]
        public void AdSettingsAreFetchedOnceADayStoredAndReadBackAndAClickPausesAds()
        {
            lock (data)
            {
                // The server offers a list unit before the first start.
                data.Ad["MSListId"] = "list-unit";
            }
            using (PhoneDriver phone = PhoneDriver.Start(true, "/WeiboMyPage.xaml"))
            {
                // The first start uses the built-in settings (no unit for lists) while the day's settings come.
                string screen = phone.Show();
                Assert.DoesNotContain("ad requested", screen);
                Assert.Contains("ad: (collapsed)", screen);
            }
            lock (data)
            {
                data.Ad["MSListId"] = "other-unit";
            }
            // The server now offers another unit, yet this start requests list-unit, the settings
            // stored on the first start, so the day's fetch is not repeated.
            using (PhoneDriver phone = PhoneDriver.Start(false, "/WeiboMyPage.xaml"))
            {
                string screen = phone.Show();
                Assert.Contains("[phone] ad requested for unit list-unit: no ad", screen);
                Assert.Contains("ad: (collapsed)", screen);
                // Records a click; the next start requests no ad.
                AdSettingManager.SetClickTime();
            }
            using (PhoneDriver phone = PhoneDriver.Start(false, "/WeiboMyPage.xaml"))
            {
                Assert.DoesNotContain("ad requested", phone.Show());
                // Moves the click back 7201 s; the next start requests ads again.
                SettingManager.StoreSetting("AdClickTime", DateTime.Now.AddSeconds(-7201));
            }
            using (PhoneDriver phone = PhoneDriver.Start(false, "/WeiboMyPage.xaml"))
            {
                Assert.Contains("ad requested for unit list-unit", phone.Show());
            }
        }

        [Fact]
        public void VersionIsCheckedOnceADayAndUpdateShowsOnlyOnMangoForANewerVersion()
        {
            lock (data)
            {
                // Server version for the day's check.
                data.Version = "2.3";
            }
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // This host is no Windows Phone 7.1, so the update stays hidden.
                Assert.Contains("updateButton: (collapsed)", phone.Show());
                // The fetched version is stored as a setting.
                Assert.Equal("2.3", SettingManager.TryGetSetting("Version", ""));

                // Sets the version helper's ID to Mango by reflection; the button shows once the
                // main page is shown again.
                typeof(WindowsPhoneVersionHelper).GetProperty("ID").SetValue(WindowsPhoneVersionHelper.SharedInstance, WindowsPhoneVersion.Mango);
                phone.Execute("tap Main_Menus_List_Box 2");
                Assert.Contains("updateButton: button", phone.Execute("back"));
                Assert.Contains("[phone] marketplace detail", phone.Execute("tap updateButton"));
            }
            lock (data)
            {
                data.Version = "2.4";
            }
            using (PhoneDriver phone = PhoneDriver.Start(false))
            {
                // The server now says 2.4, but the stored 2.3 remains, so the check did not run
                // again on this start.
                Assert.Equal(2.3, UpdateHelper.LatestVersion);
            }
        }

        [Fact]
        public void OlderMainPageShowsItsMenuAndItsUpdateButtonForAnyVersion()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true, "/BrateRix/MainPage.xaml"))
            {
                string screen = phone.Show();
                // The older main page lists five entries and shows its update button on this host,
                // where the newer page hid it.
                Assert.Contains("Main_Menus_List_Box: list, 5 items\n    [0] 聚焦\n    [1] 热榜\n    [2] 版块导航\n    [3] 我的收藏\n    [4] 设置\n", screen);
                Assert.Contains("updateButton: button", screen);
                Assert.Contains("page: NavigatorView", phone.Execute("tap Main_Menus_List_Box 2"));
            }
        }
    }
}
