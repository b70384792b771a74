/*
 * Drives the app through PhoneDriver against the fixture server and asserts on the phone's text
 * rendering of screens. It covers focus lists, the hot list, the board navigator, board article
 * lists, favourites, tiles, load failure and the WAP fallback. Start clears the static view-model
 * instances before each launch. See polls until the expected text shows up. Requested cancels and
 * records navigations to article, search and compose pages. Changes to the server's data are made
 * under lock(data) and undone in finally blocks, so later tests see the seeded data again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BraterixServer;
using Phone;
using WelriTia.Braterix;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>Forum browsing through the phone: focus lists, hot list, board navigator, board article list.</summary>
    [Collection("app")]
    public class BrowseTests : IDisposable
    {
        /// <summary>
        /// The shared server's site data; the server answers from it, so tests that add threads or
        /// boards change what the phone loads.
        /// </summary>
        private readonly Data data;

        public BrowseTests(ServerFixture server)
        {
            data = server.Server.Site.Data;
        }

        /// <summary>Leaves no browsing state behind: the next start gets new view models, as a new process would.</summary>
        public void Dispose()
        {
            MainPageViewModel.Instance = null;
            ReBangViewModel.Instance = null;
            BrateRixNavigatorViewModel.Instance = null;
            FavoriateBoardViewModel.SharedInstance = null;
        }

        private PhoneDriver Start(string uri = null)
        {
            // Clears the statics first, so a second Start in one test also begins from fresh view
            // models.
            Dispose();
            return PhoneDriver.Start(true, uri);
        }

        /// <summary>Runs the command; returns the screens until one shows expected (the phone's idle guess can come early on a busy machine).</summary>
        private static string See(PhoneDriver phone, string command, string expected)
        {
            // Later screens are appended rather than replacing the first, so the returned text
            // holds every rendering seen, up to 30 × 100 ms, about 3 s, of polling.
            string screen = phone.Execute(command);
            for (int i = 0; i < 30 && !screen.Contains(expected); i++)
            {
                Thread.Sleep(100);
                screen += phone.Show();
            }
            Assert.Contains(expected, screen);
            return screen;
        }

        /// <summary>
        /// Records (decoded) the navigations to pages of other work (article, search, compose) and cancels
        /// them, so the page under test stays on screen whether those pages are built or not.
        /// </summary>
        private static List<string> Requested(PhoneDriver phone)
        {
            List<string> uris = new List<string>();
            ((App)phone.App).RootFrame.Navigating += (sender, e) =>
            {
                // Only these three pages are stopped; navigation to list, board and navigator
                // pages goes through.
                if (Regex.IsMatch(e.Uri.OriginalString, "^/(ArticleView|SearchView|PostNewArticle)\\.xaml"))
                {
                    // Decoded so assertions can match Chinese titles and plain link text.
                    uris.Add(WebUtility.UrlDecode(e.Uri.OriginalString));
                    e.Cancel = true;
                }
            };
            return uris;
        }

        /// <summary>Runs action while the server has one more thread (the newest post of its board).</summary>
        private void WithThread(string board, string title, int reads, Action action)
        {
            // The id comes from the current count: with 25 threads it is 9025. The 2099 post time
            // makes this the board's newest post.
            Topic topic = new Topic { Id = 9000 + data.Threads.Count, Board = board, Title = title, Reads = reads };
            topic.Posts.Add(new Post { Author = "bob", Time = "2099-01-01 00:00", Text = "新" });
            lock (data)
            {
                data.Threads.Add(topic);
            }
            try
            {
                action();
            }
            finally
            {
                lock (data)
                {
                    data.Threads.Remove(topic);
                }
            }
        }

        private static int IndexOf(string screen, string text)
        {
            // Reads n from "[n] text" or "[n]* text" on the screen, so taps follow the item's real
            // position rather than a fixed index. int.Parse throws if the text is absent.
            return int.Parse(Regex.Match(screen, "\\[(\\d+)\\]\\*? " + text).Groups[1].Value);
        }

        [Fact]
        public void FocusListsLoadEveryCategoryRefreshOpenAndPin()
        {
            using (PhoneDriver phone = Start())
            {
                List<string> opened = Requested(phone);
                // Menu item 0 opens the focus page.
                string screen = See(phone, "tap Main_Menus_List_Box 0", "-- 社会民生 --");
                Assert.Contains("page: BrateRixFocus", screen);
                Assert.Contains("-- 热点推荐 --", screen);
                Assert.Contains("-- 休闲娱乐 --", screen);
                string[] groups = { "杂谈", "旅游", "北京", "股市" };
                // Pivots 1 to 4 each load their own category; each one is checked by its group
                // heading.
                for (int i = 1; i <= 4; i++)
                {
                    See(phone, "pivot pivot " + i, "-- " + groups[i - 1] + " --");
                }

                WithThread("stock", "刷新后的新帖", 0, () =>
                {
                    // Before the refresh, the page still shows the list it already loaded.
                    Assert.DoesNotContain("刷新后的新帖", phone.Show());
                    See(phone, "tap RefreshBtn", "[0] 刷新后的新帖");
                });
                // A second load while the first is pending (refresh pressed twice) shows the groups once.
                MainPageViewModel focus = MainPageViewModel.Instance;
                phone.Execute("tap RefreshBtn");
                string shown = Regex.Match(phone.Show(), "articleList_Finance: list, \\d+ items?").Value;
                System.Windows.Deployment.Current.Dispatcher.Invoke(() => { focus.LoadData(FocusCategory.Finance, true); focus.LoadData(FocusCategory.Finance, true); });
                // Waits until that same count line shows again.
                See(phone, "show", shown);
                // After a further 500 ms the line, ended by "\n" so "3 item" cannot match "3
                // items", is unchanged, so the groups were not added twice.
                Thread.Sleep(500);
                Assert.Contains(shown + "\n", phone.Show());

                phone.Execute("tap articleList_Finance " + IndexOf(phone.Show(), "今天大盘怎么看"));
                // The tap produced exactly one cancelled navigation.
                Assert.Single(opened);
                Assert.Matches("^/ArticleView\\.xaml\\?ArticleTitle=今天大盘怎么看&ArticleLink=http://3g\\.braterix\\.cn/bbs/art\\.jsp\\?item=stock&id=400&", opened[0]);

                Assert.Contains("tile pinned", phone.Execute("tap PinBtn"));
                Assert.Contains("-> /BrateRixFocus.xaml?fromTile=1", phone.Execute("tiles"));
                // Reactivation shows the app bar switched to unpin once the tile exists.
                Assert.Contains("app bar: refresh | unpin from start", phone.Execute("activate"));
                // Answers the prompt raised by the next tap with option 0 (确认), so the tap below
                // unpins.
                phone.Execute("answer 0");
                string unpinned = phone.Execute("tap PinBtn");
                Assert.Contains("[0] 确认", unpinned);
                Assert.Contains("app bar: refresh | pin to start", unpinned);
                // Only the tile list before the page dump is searched, so the page name elsewhere
                // on screen does not count.
                Assert.DoesNotContain("BrateRixFocus", phone.Execute("tiles").Split("page:")[0]);
            }
        }

        [Fact]
        public void HotListLoadsRankingsRefreshesOpensAndPins()
        {
            using (PhoneDriver phone = Start())
            {
                List<string> opened = Requested(phone);
                string screen = See(phone, "tap Main_Menus_List_Box 1", "今天大盘怎么看");
                Assert.Contains("page: BrateRixRebang  /BrateRixRebang.xaml", screen);
                // Pivot 1's list is not loaded until that pivot is shown.
                Assert.DoesNotContain("云南自由行攻略", screen);
                See(phone, "pivot pivot 1", "云南自由行攻略");
                See(phone, "pivot pivot 2", "[0] 北京哪里的烤鸭最好吃");

                // 100000 reads put the new thread first on the city ranking, so the refresh must
                // have fetched again.
                WithThread("beijing", "城市新热帖", 100000, () => See(phone, "tap RefreshBtn", "[0] 城市新热帖"));
                // Index 1 is now the seeded thread, pushed down by the new one, which was removed
                // after the lambda.
                phone.Execute("tap listBox_CityBoard 1");
                Assert.Matches("^/ArticleView\\.xaml\\?ArticleTitle=北京哪里的烤鸭最好吃&ArticleLink=http://3g\\.braterix\\.cn/bbs/art\\.jsp\\?item=beijing&id=300&", opened[0]);
                phone.Execute("tap PinBtn");
                Assert.Contains("-> /BrateRixRebang.xaml?fromTile=1", phone.Execute("tiles"));
            }
        }

        [Theory]
        [InlineData(null, "tap Main_Menus_List_Box 0", "articleList 1")]
        [InlineData(null, "tap Main_Menus_List_Box 1", "listBox_MainBoard 0")]
        [InlineData("/ArticleListView.xaml?board=%E6%9D%82%E8%B0%88&ArticleLink=http%3A%2F%2F3g.braterix.cn%2Fbbs%2Flist.jsp%3Fitem%3Dfree", "wait", "listBox_ArticleThreads 0")]
        public void NightModeSwitchedInAThreadRecoloursTheListPageWithItsTextStillVisible(string page, string list, string thread)
        {
            using (PhoneDriver phone = Start(page))
            {
                // "[1] " means at least two rows have loaded before a thread is tapped.
                See(phone, list, "[1] ");
                See(phone, "tap " + thread, "page: ArticleView");
                phone.Execute("tap 夜间模式");
                phone.Execute("back");
                Screens.ForegroundIsTheThemes(phone);
            }
        }

        [Fact]
        public void NavigatorOpensCategoriesSubLevelsBoardsAndHotBoards()
        {
            using (PhoneDriver phone = Start())
            {
                List<string> opened = Requested(phone);
                // Two top-level categories, checked in order.
                See(phone, "tap Main_Menus_List_Box 2", "listBox_CategorizedBoard: list, 2 items\n    [0] 社会民生\n    [1] 休闲娱乐");
                string screen = See(phone, "tap listBox_CategorizedBoard 0", "[0] 杂谈\n  [1] 股市\n  [2] 城市论坛");
                Assert.Contains("TitleBlock: \"社会民生\"", screen);
                // 城市论坛 is one more sub-level, with its own title, before the boards.
                Assert.Contains("TitleBlock: \"城市论坛\"", See(phone, "tap listBox_Boards 2", "[0] 北京"));
                Assert.Contains("page: ArticleListView", See(phone, "tap listBox_Boards 0", "北京哪里的烤鸭最好吃"));

                // Three backs leave the board list, the city level and the category level.
                phone.Execute("back");
                phone.Execute("back");
                Assert.Contains("page: NavigatorView", phone.Execute("back"));
                // The hot boards pivot lists 4 boards. The board added below (Category 2, Type
                // "sub") brings it to 5 after 刷新, and it is removed in finally.
                See(phone, "pivot pivot 1", "listBox_HotBoards: list, 4 items");
                lock (data)
                {
                    data.Boards.Add(new Board { Id = "new", Name = "新开版块", Category = 2, Type = "sub" });
                }
                try
                {
                    See(phone, "tap 刷新", "listBox_HotBoards: list, 5 items");
                }
                finally
                {
                    lock (data)
                    {
                        data.Boards.RemoveAll(b => b.Id == "new");
                    }
                }
                phone.Execute("tap 查询");
                // Opening article lists is not intercepted, so the search page is the only
                // navigation recorded.
                Assert.Equal(new[] { "/SearchView.xaml" }, opened);
            }
        }

        [Fact]
        public void BoardArticleListPagesRefreshesFavouritesPinsAndLinks()
        {
            using (PhoneDriver phone = Start())
            {
                List<string> opened = Requested(phone);
                See(phone, "tap Main_Menus_List_Box 2", "社会民生");
                See(phone, "tap listBox_CategorizedBoard 0", "杂谈");
                // The first page disables 上一页.
                string first = See(phone, "tap listBox_Boards 0", "上一页 (disabled) | 下一页 |");
                Assert.Contains("TitleBlock: \"杂谈\"", first);
                // Each row renders as "title | reads/replies | author".
                Assert.Matches("\\[0\\] \\S+ \\| \\d+/\\d+ \\| \\w+\n", first);
                // The tail after the last list rendering, compared by EndsWith below: returning to
                // page 1 by 上一页 or 第一页 must give the same rows.
                string page1 = first.Substring(first.LastIndexOf("listBox_ArticleThreads"));
                Assert.DoesNotContain("推荐几本好书", page1);

                Assert.Contains("推荐几本好书", See(phone, "tap appbar_next", "上一页 | 下一页 (disabled)"));
                See(phone, "tap appbar_refresh", "上一页 | 下一页 (disabled)");
                Assert.EndsWith(page1, See(phone, "tap appbar_prev", "上一页 (disabled)"));
                See(phone, "tap appbar_next", "上一页 | 下一页 (disabled)");
                Assert.EndsWith(page1, See(phone, "tap 第一页", "上一页 (disabled)"));
                // Refresh on page 1 fetches again: the new thread is first with 0/0.
                WithThread("free", "版块里的新帖", 0, () => See(phone, "tap appbar_refresh", "[0] 版块里的新帖 | 0/0 | bob"));

                Assert.Contains("notice: 提示 | 收藏成功", phone.Execute("tap 收藏版块"));
                // A second add is refused and names the board already saved.
                Assert.Contains("notice: 提示 | 您之前已经收藏了“杂谈”", phone.Execute("tap 收藏版块"));
                // Compared ignoring case because the tile link uses lowercase percent escapes.
                Assert.Contains("-> /ArticleListView.xaml?board=%e6%9d%82%e8%b0%88&ArticleLink=http%3a%2f%2f3g.braterix.cn%2fbbs%2flist.jsp%3fitem%3dfree", phone.Execute("tap PinToStart"), StringComparison.OrdinalIgnoreCase);
                Assert.Contains("| 从手机主页删除", phone.Execute("activate"));
                // A fresh list, so the three navigations below are counted from zero; the earlier
                // handler still cancels them too.
                opened = Requested(phone);

                phone.Execute("tap listBox_ArticleThreads 1");
                phone.Execute("tap appbar_search");
                phone.Execute("tap newArticleMenu");
                Assert.Equal(3, opened.Count);
                Assert.StartsWith("/ArticleView.xaml?ArticleTitle=", opened[0]);
                Assert.Contains("&ArticleLink=http://3g.braterix.cn/bbs/art.jsp?item=free&id=", opened[0]);
                // The search page gets the board's item and name.
                Assert.Equal("/SearchView.xaml?item=free&board=杂谈", opened[1]);
                Assert.StartsWith("/PostNewArticle.xaml?type=composenew&link=http://3g.braterix.cn/bbs/compose.jsp?item=free&", opened[2]);

                phone.Execute("back");
                phone.Execute("back");
                // Three backs reach the main page, whose favourites list now holds the one board.
                Assert.Contains("FavoriteBoards_ListBox: list, 1 item\n    [0] 杂谈", phone.Execute("back"));
                See(phone, "tap FavoriteBoards_ListBox 0", "TitleBlock: \"杂谈\"");
            }
        }

        [Fact]
        public void TileStartRefusesFavouriteBoardWithSameNameOrLinkAndKeepsTheOthers()
        {
            // The only start with true; the favourites file is then written directly, and each
            // later start passes false.
            using (PhoneDriver first = Start())
            {
            }
            // Tab-separated rows under a header line.
            Store.Write("favoriateboard.xml", "#Name\t#Link\n杂谈\thttp://3g.braterix.cn/bbs/list.jsp?item=free\n");
            // Each row gives name, item and expected notice. The same link under another name is
            // refused, the same name with another link is refused, and a new name with a new link
            // is saved.
            string[][] adds = { new[] { "别名", "free", "您之前已经收藏了“别名”" }, new[] { "杂谈", "travel", "您之前已经收藏了“杂谈”" }, new[] { "旅游", "travel", "收藏成功" } };
            foreach (string[] add in adds)
            {
                // Each tile start is a new process on the phone.
                FavoriateBoardViewModel.SharedInstance = null;
                string link = WebUtility.UrlEncode("http://3g.braterix.cn/bbs/list.jsp?item=" + add[1]);
                // Each start comes from a tile URI carrying a board name and link.
                using (PhoneDriver phone = PhoneDriver.Start(false, "/ArticleListView.xaml?board=" + WebUtility.UrlEncode(add[0]) + "&ArticleLink=" + link + "&fromTile=1"))
                {
                    // The saved boards are read on a thread of their own.
                    for (int i = 0; i < 30 && FavoriateBoardViewModel.SharedInstance.FavoriateBoards.Count == 0; i++)
                    {
                        Thread.Sleep(100);
                        phone.Show();
                    }
                    Assert.Contains(add[2], phone.Execute("tap 收藏版块"));
                }
            }
            // The file is written on a background thread.
            string file = null;
            // Polls up to 50 × 100 ms, about 5 s, until the saved file includes the new board.
            for (int i = 0; i < 50 && (file == null || !file.Contains("旅游")); i++)
            {
                Thread.Sleep(100);
                file = Store.Read("favoriateboard.xml");
            }
            // The saved file keeps the earlier board alongside the new one.
            Assert.Contains("杂谈\thttp://3g.braterix.cn/bbs/list.jsp?item=free", file);
            Assert.Contains("旅游\thttp://3g.braterix.cn/bbs/list.jsp?item=travel", file);
        }

        [Fact]
        public void FailedLoadShowsMessageAndRefreshTriesAgain()
        {
            // A link the server has no page for.
            using (PhoneDriver phone = Start("/BoardListView.xaml?category=x&ArticleLink=" + WebUtility.UrlEncode("http://3g.braterix.cn/nav/none.jsp")))
            {
                string screen = phone.Show();
                // The failure shows a message and leaves the list empty rather than stale.
                Assert.Contains("[message box]  : 加载页面失败, 请检查网络连接是否正常", screen);
                Assert.Contains("listBox_Boards: list, 0 items", screen);
                // 刷新 tries again and fails the same way.
                See(phone, "tap 刷新", "加载页面失败");
            }
        }

        [Fact]
        public void FailedProbeLoadsFocusListsFromWap()
        {
            // Clears ConnectionManager's private static instance, so the next start probes the
            // server again instead of reusing the earlier result.
            FieldInfo probe = typeof(ConnectionManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static);
            probe.SetValue(null, null);
            // With WapOnly set, the probe ends on Mobile_Wap; the loop below waits up to about 3 s
            // for that.
            data.WapOnly = true;
            try
            {
                using (PhoneDriver phone = Start())
                {
                    for (int i = 0; i < 30 && ConnectionManager.ServerEndPoint != BrateRixEndPoint.Mobile_Wap; i++)
                    {
                        Thread.Sleep(100);
                    }
                    List<string> opened = Requested(phone);
                    string screen = See(phone, "tap Main_Menus_List_Box 0", "-- 休闲娱乐 --");
                    Assert.Contains("-- 热点推荐 --", screen);
                    See(phone, "pivot pivot 4", "-- 股市 --\n    [0] 今天大盘怎么看");
                    phone.Execute("tap articleList_Finance 0");
                    // The article link is a WAP publiccontent URL, so the focus lists came from
                    // the WAP pages.
                    Assert.Equal("/ArticleView.xaml?ArticleTitle=今天大盘怎么看&ArticleLink=http://wap.braterix.cn/publicwap/publiccontent.asp?strItem=stock&idArticle=400", opened[0]);
                }
            }
            finally
            {
                // Restores the server, probe and endpoint so later tests use 3G again.
                data.WapOnly = false;
                probe.SetValue(null, null);
                ConnectionManager.ServerEndPoint = BrateRixEndPoint.Mobile_3G;
            }
        }
    }
}
