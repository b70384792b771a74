/*
 * UI tests that drive the app through PhoneDriver against the shared ServerFixture, in the "app"
 * collection, which runs one test at a time. The constructor reloads the server's seed data. Start
 * launches the phone and fixes four static reading settings, Open builds the command that opens
 * ArticleView on a thread, and Until repeats "wait" until the expected screen text appears.
 * Settings and shared view-model instances are static, so several tests put back what they change
 * in finally blocks. Server counters and posts are read or edited through server.Server.Site.Data,
 * and each new test gets the seed data back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Controls;
using Phone;
using BraterixServer;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using Xunit;

using static Braterix.Tests.Screens;

namespace Braterix.Tests
{
    /// <summary>Reading a thread on ArticleView: each job through the phone against the server stand-in.</summary>
    [Collection("app")]
    public class ArticleViewTests
    {
        /// <summary>
        /// One fixture instance is shared by every test in the collection.
        /// </summary>
        private readonly ServerFixture server;

        public ArticleViewTests(ServerFixture server)
        {
            this.server = server;
            // xUnit builds a new instance for each test, so this runs before every test, undoing
            // edited posts and read counts.
            server.Reset();
        }

        /// <summary>
        /// EscapeDataString keeps the + in the title (the screen shows 周末+出游 literally) and keeps
        /// the link's &amp; from splitting the outer query.
        /// </summary>
        private static string Open(string board, int id)
        {
            return "start /ArticleView.xaml?ArticleTitle=" + Uri.EscapeDataString("周末+出游")
                + "&ArticleLink=" + Uri.EscapeDataString("http://3g.braterix.cn/bbs/art.jsp?item=" + board + "&id=" + id + "&p=1");
        }


        private static PhoneDriver Start()
        {
            // The settings are static and set after the phone starts, so they override whatever an
            // earlier test left.
            PhoneDriver phone = PhoneDriver.Start(true);
            SettingManager.EnableGesture = true;
            SettingManager.PreLoadNextPage = true;
            SettingManager.LoadImageManually = false;
            SettingManager.FullTextReading = true;
            return phone;
        }

        [Fact]
        public void ReadingAThreadShowsPostsCountsAndPages()
        {
            using (PhoneDriver phone = Start())
            {
                // Thread 100's seed has three pages holding 5, 5 and 3 posts, which the counts
                // below follow.
                string screen = Until(phone, Open("free", 100), "\"1/3\"", "ArticleItems: list, 5 items");
                Assert.Contains("TitleBlock: \"周末+出游\"", screen);
                Assert.Contains("[0] 楼主: | alice | 2012-05-01 09:10 | ... | 周末大家一般去哪儿玩？ 我先说：去公园散步。", screen);
                Assert.Contains("[1] 作者: | bob | 2012-05-01 10:11 | ... | 我喜欢去爬山。", screen);
                Assert.Contains("\"回复\"\n\"12\"", screen);
                // On the first page 上一页 is disabled.
                Assert.Contains("app bar: 收藏 | 上一页 (disabled) | 跳页 | 下一页\n", screen);

                Until(phone, "tap 下一页", "\"2/3\"", "[4] 作者: | bob | 2012-05-02 13:19 | ... | 照片呢？");
                // With gestures on, a left flick moves to the next page.
                screen = Until(phone, "flick left", "\"3/3\"", "ArticleItems: list, 3 items");
                Assert.Contains("下一页 (disabled)", screen);
                // Asked for the next page on the last one, the view model keeps the page shown.
                Deployment.Current.Dispatcher.Invoke(() => ((ArticlePageViewModel)phone.CurrentPage.DataContext).NextPage(null));
                // Show reads the screen without waiting, so an unwanted reload could not finish
                // first.
                Assert.Contains("ArticleItems: list, 3 items", phone.Show());
                Until(phone, "tap 上一页", "\"2/3\"", "ArticleItems: list, 5 items");
                Until(phone, "tap 第一页", "\"1/3\"", "ArticleItems: list, 5 items");
                Until(phone, "tap 最后一页", "\"3/3\"", "[2] 作者: | tester | 2012-05-03 11:22 | ... | 收藏了。");
                // The jump dialog shows the current page before a number is typed.
                Until(phone, "tap 跳页", "curPageLabel: \"页 (3/3)\"");
                phone.Execute("type pageNumInput 2");
                Until(phone, "tap jumpButton", "\"2/3\"", "ArticleItems: list, 5 items");
                Until(phone, "tap 刷新", "\"2/3\"", "ArticleItems: list, 5 items");

                // With gestures off, a right flick must not go back a page; after 300 ms the page
                // is still 2/3.
                SettingManager.EnableGesture = false;
                phone.Execute("flick right");
                Thread.Sleep(300);
                Assert.Contains("\"2/3\"", phone.Execute("wait"));
            }
        }

        [Fact]
        public void NextPageIsFetchedInAdvanceOnlyWhenPreloadIsOn()
        {
            using (PhoneDriver phone = Start())
            {
                // Reads rises by one for each page of this thread the server serves, so it counts
                // fetches.
                Topic thread = server.Server.Site.Data.FindThread("100");
                int reads = thread.Reads;
                SettingManager.PreLoadNextPage = false;
                Until(phone, Open("free", 100), "\"1/3\"", "ArticleItems: list, 5 items");
                // With preload off, opening the thread costs exactly one fetch.
                Assert.Equal(reads + 1, thread.Reads);

                SettingManager.PreLoadNextPage = true;
                Until(phone, "tap 刷新", "\"1/3\"", "ArticleItems: list, 5 items");
                // A refresh with preload on fetches page 1 and also page 2 in advance: +2, giving
                // reads + 3.
                Assert.Equal(reads + 3, thread.Reads);
                // Page 2 comes from the page fetched in advance; only page 3 is fetched now.
                Until(phone, "tap 下一页", "\"2/3\"", "ArticleItems: list, 5 items");
                Assert.Equal(reads + 4, thread.Reads);
            }
        }

        [Fact]
        public void AuthorOnlyModeNeedsLoginAndPagesThroughTheAuthorsPosts()
        {
            // Clearing the shared account makes the thread start with no login, so the author-only
            // tap must be refused.
            AccountManagerViewModel.SharedInstance = null;
            using (PhoneDriver phone = Start())
            {
                Until(phone, Open("free", 100), "\"1/3\"", "ArticleItems: list, 5 items");
                string screen = phone.Execute("tap 只看楼主的回帖");
                Assert.Contains("[message box] 提示: 必须登录后才能使用只看楼主功能", screen);
                // After the refusal the full thread stays on page 1.
                Assert.Contains("\"1/3\"", screen);

                AccountManagerViewModel account = AccountManagerViewModel.SharedInstance;
                try
                {
                    // The login runs on the UI dispatcher; the "wait" below gives it time to
                    // finish before HasLoggedIn is checked.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        account.UserName = "tester";
                        account.Password = "test123";
                        account.Login(true);
                    });
                    phone.Execute("wait");
                    Assert.True(account.HasLoggedIn());

                    // The author's own posts fill two pages, and none of bob's posts appear.
                    screen = Until(phone, "tap 只看楼主的回帖", "\"第1页/共2页\"", "ArticleItems: list, 5 items", "| 查看所有回帖 |");
                    Assert.DoesNotContain("| bob |", screen);
                    Until(phone, "tap 下一页", "\"第2页/共2页\"", "[0] 楼主: | alice | 2012-05-03 09:20 | ... | 照片发在一楼了。");
                    phone.Execute("tap 跳页");
                    phone.Execute("type pageNumInput 1");
                    Until(phone, "tap jumpButton", "\"第1页/共2页\"", "ArticleItems: list, 5 items");
                    // Going back to all replies returns to the full thread's page 1 of 3 and
                    // restores the 只看楼主的回帖 option.
                    Until(phone, "tap 查看所有回帖", "\"1/3\"", "[1] 作者: | bob |", "| 只看楼主的回帖 |");
                }
                finally
                {
                    // Clearing the shared account again stops the login from leaking into later
                    // tests.
                    AccountManagerViewModel.SharedInstance = null;
                }
            }
        }

        [Fact]
        public void PicturesLoadWithThePageAsRefererAndOpenFullScreen()
        {
            using (PhoneDriver phone = Start())
            {
                try
                {
                    // With manual loading on, pictures first show the 点击这里加载图像 placeholder.
                    SettingManager.LoadImageManually = true;
                    Until(phone, Open("free", 100), "ArticleItems: list, 5 items", "去公园散步。 | 点击这里加载图像");
                    // The picture host answers only requests from the forum's pages (Referer).
                    Until(phone, "tap ArticleItems 0 点击这里加载图像", "去公园散步。 | 原图");
                    // The cache name is the SHA hash of the picture URL plus .gif under
                    // temp/ImageCache; the file must begin with the GIF89a header.
                    string cached = "temp/ImageCache/" + WelriTia.Utility.Utilities.GetSHAHashString("http://img.braterix.cn/pic/p100a.gif") + ".gif";
                    Assert.StartsWith("GIF89a", Store.Read(cached));

                    Assert.DoesNotContain("去公园散步。 | 原图", Until(phone, "tap ArticleItems 0 原图", "去公园散步。\n"));
                    // Tapping the picture opens the full-screen viewer with a save button.
                    Until(phone, "tap ArticleItems 0 imagePanel", "scrollView: ScrollViewer\nimage\n", "saveImageBtn: button");
                    Assert.Contains("[phone] save picture: Image", phone.Execute("tap saveImageBtn"));
                    // Back closes the viewer, collapsing it, instead of leaving the page.
                    Assert.Contains("fullImageControl: (collapsed)", phone.Execute("back"));
                }
                finally
                {
                    SettingManager.LoadImageManually = false;
                }
            }
        }

        [Fact]
        public void LongPostsArePagedInTheFullTextReader()
        {
            using (PhoneDriver phone = Start())
            {
                try
                {
                    // Thread 200 has a long first post; with full-text reading on it is shown
                    // whole, so no "(剩N字)..." marker appears.
                    string screen = Until(phone, Open("travel", 200), "ArticleItems: list, 2 items", "结束十天的愉快旅程。");
                    Assert.DoesNotContain("字)...", screen);

                    // Clearing the shared reader makes a new one pick up the changed setting.
                    SettingManager.FullTextReading = false;
                    FullTextViewModel.SharedInstance = null;
                    screen = Until(phone, "tap 刷新", "ArticleItems: list, 2 items", "字)...");
                    Assert.DoesNotContain("结束十天", screen);
                    // The marker holds the count of characters left; the exact text, e.g.
                    // (剩1234字)..., is the tap target.
                    string more = Regex.Match(screen, @"\(剩\d+字\)\.\.\.").Value;
                    screen = Until(phone, "tap ArticleItems 0 " + more, "pageNumberBlock: \"第1/2页\"", "textBlock1: \"大理、丽江");
                    // Page 1 of the reader must stop before the later days.
                    Assert.DoesNotContain("第10天", Regex.Match(screen, "textBlock1: .*").Value);
                    // The page's app bar is hidden while the reader is open.
                    Assert.Contains("app bar: (hidden)", screen);
                    screen = Until(phone, "tap nextPageBtn", "pageNumberBlock: \"第2/2页\"");
                    Assert.Contains("结束十天的愉快旅程。", Regex.Match(screen, "textBlock1: .*").Value);
                    Assert.Contains("nextPageBtn: button \"下页\" (disabled)", screen);
                    Until(phone, "flick right", "pageNumberBlock: \"第1/2页\"");
                    // Closing the reader brings the app bar back.
                    Assert.Contains("app bar: 收藏", phone.Execute("tap 关闭"));

                    // A new text given while the last one is still being paged gets pages of its own only.
                    FullTextViewModel paging = new FullTextViewModel();
                    string second = new string('乙', 3000);
                    Deployment.Current.Dispatcher.Invoke(() =>
                    {
                        // Both texts are loaded inside one dispatcher call, so paging of the first
                        // has not finished when the second arrives.
                        paging.Text = new string('甲', 3000);
                        paging.LoadData(null);
                        paging.Text = second;
                        paging.LoadData(null);
                    });
                    phone.Show();
                    string pages = "";
                    // Joining every page must give exactly the second text: no 甲 left over and
                    // nothing lost.
                    Deployment.Current.Dispatcher.Invoke(() => { for (int i = 0; i < paging.TotalPages; i++) pages += paging.GetPageContent(i); });
                    Assert.Equal(second, pages);
                }
                finally
                {
                    // Restores full-text reading for later tests.
                    SettingManager.FullTextReading = true;
                }
            }
        }

        [Fact]
        public void MiniAppBarSwitchedInSettingsFromAThreadLeavesRoomForItOnReturn()
        {
            using (PhoneDriver phone = Start())
            {
                Until(phone, Open("travel", 200), "ArticleItems: list, 2 items");
                phone.Execute("tap 设置");
                phone.Execute("pivot pivotControl 1");
                phone.Execute("tap miniAppBarSwitch");
                phone.Execute("back");
                // The setting is switched on the settings page while the thread sits below it;
                // after back, the page's AdPanel must have a bottom margin of 31.
                Assert.Equal(31, ((FrameworkElement)((FrameworkElement)phone.CurrentPage).FindName("AdPanel")).Margin.Bottom);
            }
        }

        [Fact]
        public void FullTextReaderReopenedOnTheSixthPageShowsThatPage()
        {
            // Sixty numbered paragraphs of 40 extra characters each make a post long enough for
            // more than six reader pages; the seed data returns in the next test.
            server.Server.Site.Data.Threads.Find(t => t.Id == 200).Posts[0].Text = string.Concat(Enumerable.Range(1, 60).Select(i => "第" + i + "段" + new string('字', 40)));
            using (PhoneDriver phone = Start())
            {
                SettingManager.FullTextReading = false;
                FullTextViewModel.SharedInstance = null;
                string screen = Until(phone, Open("travel", 200), "字)...");
                Until(phone, "tap ArticleItems 0 " + Regex.Match(screen, @"\(剩\d+字\)\.\.\.").Value, "pageNumberBlock: \"第1/");
                // Five taps from page 1 reach page 6.
                for (int i = 0; i < 5; i++) phone.Execute("tap nextPageBtn");
                string sixth = Regex.Match(phone.Execute("wait"), "textBlock1: .*").Value;
                phone.Execute("tap 关闭");
                // What the page does when it comes back from tombstoning with the reader open on that page.
                Deployment.Current.Dispatcher.Invoke(() =>
                {
                    // Assigning Text to itself reloads the reader as a restored page would; Show
                    // takes a zero-based index, so 5 is the sixth page.
                    FullTextViewModel.SharedInstance.Text = FullTextViewModel.SharedInstance.Text;
                    ((WelriTia.Braterix.Control.FullTextControl)((FrameworkElement)phone.CurrentPage).FindName("fullTextControl")).Show(5);
                });
                Assert.Equal(sixth, Regex.Match(Until(phone, "wait", "pageNumberBlock: \"第6/"), "textBlock1: .*").Value);
            }
        }

        [Fact]
        public void LinksInPostsOpenTheBuiltInBrowser()
        {
            using (PhoneDriver phone = Start())
            {
                Until(phone, Open("travel", 200), "ArticleItems: list, 2 items");
                // Tapping a link inside a post opens EmBrowser with the URL escaped in its query.
                string screen = phone.Execute("tap ArticleItems 0 http://travel.example.com/yunnan");
                Assert.Contains("page: EmBrowser  /GalsaTo/EmBrowser.xaml?url=http%3A%2F%2Ftravel.example.com%2Fyunnan", screen);
                Assert.Contains("webBrowser1: web browser http://travel.example.com/yunnan\n", screen);

                phone.Execute("type UrlTextBox www.example.org/a");
                screen = phone.Execute("enter UrlTextBox");
                Assert.Contains("web browser http://www.example.org/a\n", screen);
                // After a new navigation there is nothing to go forward to.
                Assert.Contains("app bar: 刷新 | 后退 | 前进 (disabled)", screen);
                phone.Execute("type UrlTextBox https://secure.example.org/b");
                Assert.Contains("web browser https://secure.example.org/b\n", phone.Execute("enter UrlTextBox"));
                Assert.Contains("web browser http://www.example.org/a\n", phone.Execute("tap 后退"));
                Assert.Contains("web browser https://secure.example.org/b\n", phone.Execute("tap 前进"));
                Assert.Contains("web browser https://secure.example.org/b\n", phone.Execute("tap 刷新"));
                // The hardware back key steps back through the browser's own history.
                Assert.Contains("web browser http://www.example.org/a\n", phone.Execute("back"));
            }
        }

        [Fact]
        public void NightModeShareReplyAndMessageFromAThread()
        {
            using (PhoneDriver phone = Start())
            {
                // Night mode is switched twice, so it ends as it started.
                bool night = SettingManager.EnableNightMode;
                Until(phone, Open("free", 100), "ArticleItems: list, 5 items");
                Assert.Contains("notice: 提示 | 部分页面内容可能不会及时更新显示颜色", phone.Execute("tap 夜间模式"));
                Assert.Equal(!night, SettingManager.EnableNightMode);
                phone.Execute("tap 夜间模式");
                Assert.Equal(night, SettingManager.EnableNightMode);

                // The "..." button of post 1 shows its reply, message and share actions.
                Assert.Contains("[1] 作者: | bob | 2012-05-01 10:11 | ... | 回复 | 短消息 | 分享 |", phone.Execute("tap ArticleItems 1 ..."));
                // The share mail carries the page link with idwriter=0&key=0&chk=0 added, then the
                // title, author, time and text; \\n is a literal backslash-n in the recorded text.
                Assert.Contains("[phone] e-mail: to= subject=周末+出游 body=原文链接: http://3g.braterix.cn/bbs/art.jsp?item=free&id=100&p=1&idwriter=0&key=0&chk=0\\n\\n"
                    + "标题: 周末+出游\\n作者: bob\\n时间: 2012-05-01 10:11\\n\\n我喜欢去爬山。", phone.Execute("tap ArticleItems 1 分享"));

                // The reply and message pages are not in the build: the navigation the app asks for is recorded.
                List<string> requested = new List<string>();
                // The handler records each URI the app asks for and cancels the navigation, so the
                // page stays put.
                PhoneApplicationFrame frame = (PhoneApplicationFrame)phone.App.RootVisual;
                Deployment.Current.Dispatcher.Invoke(() => frame.Navigating += (sender, e) =>
                {
                    requested.Add(e.Uri.OriginalString);
                    e.Cancel = true;
                });
                phone.Execute("tap ArticleItems 1 回复");
                phone.Execute("tap ArticleItems 1 短消息");
                // The reply link is for floor 2 (f=2), with an empty chk, URL-encoded into the
                // query; the message goes to the post's author.
                Assert.Equal(new[]
                {
                    "/PostNewArticle.xaml?type=reply&link=" + HttpUtility.UrlEncode("http://3g.braterix.cn/bbs/reply.jsp?item=free&id=100&f=2&idwriter=0&key=0&chk="),
                    "/SendNewMessage.xaml?sendTo=bob",
                }, requested);
            }
        }

        [Fact]
        public void ThreadsReadGoIntoHistoryAndReopenAtTheLastPageRead()
        {
            using (PhoneDriver phone = Start())
            {
                // Clears the in-memory history so only this test's thread is recorded.
                HistoricalArticleManager.SharedInstance.RecentArticles = null;
                Until(phone, Open("free", 100), "ArticleItems: list, 5 items");
                // Page 2 becomes the last page read.
                Until(phone, "tap 下一页", "\"2/3\"", "ArticleItems: list, 5 items");
            }
            // A new start of the app reads the history saved when it closed.
            HistoricalArticleManager.SharedInstance.RecentArticles = null;
            // A second phone reads the history saved when the first one closed.
            using (PhoneDriver phone = PhoneDriver.Start(false))
            {
                // Item 4 of the main menu leads to the pivot whose third page lists recent
                // threads.
                phone.Execute("tap Main_Menus_List_Box 4");
                Until(phone, "pivot pivot 2", "listBox_recent: list, 1 item\n    [0] 周末+出游\n");
                // The thread reopens on page 2, where reading stopped, not on page 1.
                Until(phone, "tap listBox_recent 0", "\"2/3\"", "[0] 作者: | bob | 2012-05-02 09:15 | ... | 可以早点去，人少。");
            }
        }
    }
}
