/*
 * Exercises the phone app's micro-blog screens against the in-process test server: a PhoneDriver
 * is driven with text commands, and the assertions check the screen text it prints. Expected
 * authors, texts and counts are read from the server's own Data under lock, and AddPost writes
 * posts straight into that store, so the pages and the assertions draw on the same posts. Do and
 * WaitFor poll because the phone can report idle before a page has loaded. Line reads rows from
 * the last printed screen only. The parser tests feed the fixed Blocks and Pager HTML straight to
 * the four parsers, each built on Url so that relative links resolve against it.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using BraterixServer;
using Phone;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.WeiBo;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>The micro-blog: hub and square, my home and my posts, rankings, new post, forward and comment, pictures.</summary>
    [Collection("app")]
    public class MicroBlogTests
    {
        private const string Url = "http://3g.braterix.cn/tw/my_home.jsp";
        /// <summary>
        /// Three blocks, of which the tests expect only the first two (class exactly "lk") to be
        /// read as posts; the third, with class "lk x", must be skipped. The first has a thumbnail
        /// with a 原图 link and counts 3 and 12. The second quotes an original, carries an emot-pic
        /// image, has a 原文转发(96) link that is not its own count, and has a 评论 link without a
        /// number, which must read as 0.
        /// </summary>
        private const string Blocks =
            "<div class=\"lk\"><a href=\"../user/info.jsp?uid=1\">alice</a>:天气 &amp; 心情<span class=\"gray\">[<a href=\"r.jsp\">回复</a>]来自手机</span><br/>"
            + "<img src=\"http://img.example/t1.gif\"/><a href=\"http://img.example/o1.jsp\">[原图]</a><span class=\"gray\">05月28日 "
            + "<a href=\"forward.jsp?id=1&amp;x=1\">转发(3)</a> | <a href=\"comment.jsp?id=1\">评论(12)</a> | <a href=\"fav.jsp?id=1\">收藏</a></span></div>"
            + "<div class=\"lk\"><a href=\"../user/info.jsp?uid=2\">bob</a>:转一个<span class=\"gray\">来自网页</span><span class=\"gray\">[原文]</span>@carol:原文"
            + "<img class=\"emot-pic\" src=\"http://img.example/e.gif\"/>结尾<span class=\"gray\"><a href=\"orig.jsp?id=9\">原文转发(96)</a> | "
            + "<a href=\"forward.jsp?id=2\">转发(1)</a> | <a href=\"comment.jsp?id=2\">评论</a></span></div>"
            + "<div class=\"lk x\"><a href=\"../user/info.jsp?uid=3\">carol</a>:不是一条<span class=\"gray\">来自网页</span></div>";
        /// <summary>
        /// 首页 is relative, 上一页 is a javascript history link the parsers keep verbatim, 下一页 carries
        /// an &amp;amp; that must come out as &amp;, and with no 末页 link LastPage is expected to
        /// stay null.
        /// </summary>
        private const string Pager =
            "<div class=\"pg\"><a href=\"my_home.jsp?page=1\">首页</a> <a href=\"javascript:history.back()\">上一页</a> 2/5页 "
            + "<a href=\"my_home.jsp?page=3&amp;pagelimit=10\">下一页</a></div>";

        /// <summary>
        /// The server's live store; every read or write here happens inside lock(data) on this same
        /// object.
        /// </summary>
        private readonly Data data;

        public MicroBlogTests(ServerFixture server)
        {
            data = server.Server.Site.Data;
        }

        private static void UI(Action action)
        {
            // Invoke blocks until the action has run on the app's dispatcher, which view models,
            // controls and the visual tree must be touched from.
            Deployment.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Runs a command and, while what it printed lacks expect, shows the screen again (a busy machine can make
        /// the phone look idle early); returns everything printed, the last screen last.
        /// </summary>
        private static string Do(PhoneDriver phone, string command, string expect)
        {
            // Output keeps accumulating: up to 20 re-shows at 200 ms each (about 4 s) before the
            // assertion fails. The returned text can therefore hold several screens, which is why
            // Line looks only past the last "page: " marker.
            string all = phone.Execute(command);
            for (int i = 0; i < 20 && !all.Contains(expect); i++)
            {
                Thread.Sleep(200);
                all += phone.Show();
            }
            Assert.Contains(expect, all);
            return all;
        }

        private static void WaitFor(PhoneDriver phone, Func<bool> done)
        {
            // Polls for up to 50 × 200 ms (about 10 s). WaitIdle between checks lets queued UI
            // work run, and the final assert evaluates done once more, so a condition that turns
            // true on the last pass still succeeds.
            for (int i = 0; i < 50 && !done(); i++)
            {
                Thread.Sleep(200);
                phone.WaitIdle();
            }
            Assert.True(done());
        }

        private static void LogIn(PhoneDriver phone, string user, string password)
        {
            UI(() =>
            {
                // The credentials go onto the shared account view model on the UI thread; the
                // caller then waits for HasLoggedIn instead of assuming Login finished
                // synchronously.
                AccountManagerViewModel account = AccountManagerViewModel.SharedInstance;
                account.UserName = user;
                account.Password = password;
                account.Login(true);
            });
            WaitFor(phone, () => AccountManagerViewModel.SharedInstance.HasLoggedIn());
        }

        /// <summary>Starts a fresh install, logs user in (when given) and opens the micro-blog hub (main menu entry 3).</summary>
        private static PhoneDriver Hub(string user, string password)
        {
            PhoneDriver phone = PhoneDriver.Start(true);
            // With a null user the app stays logged out, which the square and rankings tests use
            // and which makes my page show the login prompt.
            if (user != null)
            {
                LogIn(phone, user, password);
            }
            Do(phone, "tap Main_Menus_List_Box 3", "page: WeiBoMainPage");
            return phone;
        }

        /// <summary>The first line of the last screen printed that starts with start (trimmed).</summary>
        private static string Line(string screen, string start)
        {
            // Math.Max maps a missing marker (-1) to 0, so the whole text is searched. If no row
            // matches, First throws, and that fails the test.
            screen = screen.Substring(Math.Max(0, screen.LastIndexOf("page: ")));
            return screen.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith(start));
        }

        private static IEnumerable<T> Find<T>(DependencyObject node) where T : DependencyObject
        {
            // Depth-first walk that yields every descendant of type T, including matches nested
            // under another match, but never node itself. It is lazy, so callers enumerate it
            // inside UI.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(node, i);
                if (child is T)
                {
                    yield return (T)child;
                }
                foreach (T found in Find<T>(child))
                {
                    yield return found;
                }
            }
        }

        private static int Cached()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Counts the files in the image cache folder of the app's isolated storage; the
                // picture test expects this to grow by one when an original is fetched.
                return store.GetFileNames("temp/ImageCache/*").Length;
            }
        }

        private Weibo AddPost(string author, string text, string image)
        {
            lock (data)
            {
                // Id is max + 1, so it never collides with an existing post (Max throws on an
                // empty list). With Time set to now and Id largest, the post sorts first in Newest
                // even on a time tie, and Source "网页" renders as 来自网页.
                Weibo w = new Weibo { Id = data.Weibo.Max(x => x.Id) + 1, Author = author, Time = Data.Now(), Text = text, Source = "网页", Image = image };
                data.Weibo.Add(w);
                return w;
            }
        }

        private List<Weibo> Newest()
        {
            lock (data)
            {
                // Newest first, ties broken by larger Id. ToList takes a snapshot so callers can
                // enumerate it after the lock is released.
                return data.Weibo.OrderByDescending(w => w.Time).ThenByDescending(w => w.Id).ToList();
            }
        }

        [Fact]
        public void HubSquareLoadsAndRefreshesAndItsMenuOpensMyPageAndRankings()
        {
            using (PhoneDriver phone = Hub(null, null))
            {
                // Panorama item 0 is the square; its list holds five posts.
                string screen = Do(phone, "pivot panorama 0", "WeiboListBox: list, 5 items");
                Weibo newest = Newest()[0];
                string line = Line(screen, "[0]");
                Assert.StartsWith("[0] " + newest.Author + " | 转发", line);
                Assert.Contains(":" + newest.Text, line);
                Assert.Contains("来自" + newest.Source, line);
                // Picks a post among the first five that has comments, so the row shows "评论 N".
                // Rows with none show a bare "评论", as in the refreshed row below.
                Weibo commented = Newest().Take(5).First(w => w.Comments.Count > 0);
                Assert.Contains(" | 评论 " + commented.Comments.Count + " | :" + commented.Text, screen);

                // Added after the list loaded, so it appears only once 刷新 reloads the square.
                AddPost("bob", "刷新后才看得到", null);
                Do(phone, "tap 刷新", "[0] bob | 转发 | 评论 | :刷新后才看得到 | 来自网页");

                // Logged out, my page shows the expired-login prompt on opening and again when its
                // other pivot is chosen.
                screen = Do(phone, "tap Main_Menus_List_Box 0", "page: WeiboMyPage");
                Assert.Contains("[message box] 提示: 您还没有登录或登录已过期，请重新登录", screen);
                Do(phone, "pivot pivot 1", "[message box] 提示: 您还没有登录或登录已过期，请重新登录");
                Do(phone, "back", "page: WeiBoMainPage");
                Do(phone, "tap Main_Menus_List_Box 1", "page: WeiboPaihang");
                Do(phone, "back", "page: WeiBoMainPage");
                Do(phone, "tap Main_Menus_List_Box 2", "page: SettingsPage");
            }
        }

        [Fact]
        public void HubPinsItsTileAndATileStartShowsTheHomeButtonAndTheBackPrompt()
        {
            using (PhoneDriver phone = Hub(null, null))
            {
                // Pinning registers a tile whose link carries fromTile=1. A start through that
                // link adds 首页 and unpin to the app bar.
                Do(phone, "tap pin", "[phone] tile pinned: ");
                Do(phone, "tiles", " -> /WeiBoMainPage.xaml?fromTile=1");

                Do(phone, "start /WeiBoMainPage.xaml?fromTile=1", "app bar: 首页 | 刷新 | 发表 | unpin");
                // The answer is queued before back: back then asks 退出程序 or 返回主页面, and choice 1
                // leads to the main page.
                phone.Execute("answer 1");
                string screen = Do(phone, "back", "page: MainPage");
                Assert.Contains("[退出程序 | 返回主页面] -> [1] 返回主页面", screen);

                Do(phone, "tap Main_Menus_List_Box 3", "page: WeiBoMainPage");
                // Opened from the menu rather than the tile, the bar has no 首页; after unpinning,
                // the button is back to pin.
                Assert.Contains("app bar: 刷新 | 发表 | pin\n", Do(phone, "tap unpin", "[phone] tile removed: /WeiBoMainPage.xaml?fromTile=1"));
            }
        }

        [Fact]
        public void MyHomePagesForwardAndBackThroughItsHistoryAndMyPostsLoad()
        {
            using (PhoneDriver phone = Hub("bob", "bob123"))
            {
                const string FirstPage = "app bar: 刷新 | 上一页 (disabled) | 下一页 | 发表";
                string first = Do(phone, "tap Main_Menus_List_Box 0", FirstPage);
                Assert.Contains("mostForwardedList: list, 5 items", first);
                // Rows [0] and [4] together act as a fingerprint of the first page, used to check
                // that it comes back unchanged.
                string list = Line(first, "[0]") + Line(first, "[4]");

                string second = Do(phone, "tap 下一页", "app bar: 刷新 | 上一页 | 下一页");
                Assert.NotEqual(Line(first, "[0]"), Line(second, "[0]"));
                // 上一页 on my home is javascript:history.back(): the page before comes back with its own links.
                for (int i = 0; i < 2; i++)
                {
                    string back = Do(phone, "tap 上一页", FirstPage);
                    Assert.Equal(list, Line(back, "[0]") + Line(back, "[4]"));
                    Assert.Equal(Line(second, "[0]"), Line(Do(phone, "tap 下一页", "app bar: 刷新 | 上一页 | 下一页"), "[0]"));
                }
                // 末页 ends on the last page, where 下一页 is disabled; 首页 then returns to the first
                // page's rows.
                Do(phone, "tap 末页", "下一页 (disabled)");
                string again = Do(phone, "tap 首页", FirstPage);
                Assert.Equal(list, Line(again, "[0]") + Line(again, "[4]"));

                // Pivot 1 lists the logged-in user's own posts, so bob's name leads the first row.
                Do(phone, "pivot pivot 1", "[0] bob | ");
                Do(phone, "tap 刷新", "[0] bob | ");
            }
        }

        [Fact]
        public void RankingsLoadBothListsWithPagingAndRefresh()
        {
            using (PhoneDriver phone = Hub(null, null))
            {
                const string FirstPage = "app bar: 刷新 | 上一页 (disabled) | 下一页\n";
                string screen = Do(phone, "tap Main_Menus_List_Box 1", FirstPage);
                Assert.Contains("mostReviewedList: list, 5 items", screen);
                // The most-commented ranking puts the post with the highest comment count in the
                // store first.
                Assert.Contains(" | 评论 " + Newest().Max(w => w.Comments.Count) + " | ", Line(screen, "[0]"));
                Do(phone, "tap 下一页", "app bar: 刷新 | 上一页 | 下一页");
                Assert.Equal(Line(screen, "[0]"), Line(Do(phone, "tap 首页", FirstPage), "[0]"));
                Do(phone, "tap 末页", "下一页 (disabled)");

                screen = Do(phone, "pivot pivot 1", "mostForwardedList: list, 5 items");
                // Data.Forwards gives each post's forward count; the top row of the forwarded
                // ranking must show the largest.
                Assert.Contains(" | 转发 " + Newest().Max(w => data.Forwards(w)) + " | ", Line(screen, "[0]"));
                Do(phone, "tap mostForwardedList 0 forwardButton", "page: WeiboPostNew");
                // Coming back from the compose page leaves the ranking on the same top row.
                Assert.Equal(Line(screen, "[0]"), Line(Do(phone, "back", "page: WeiboPaihang"), "[0]"));
                Do(phone, "tap 刷新", "mostForwardedList: list, 5 items");
            }
        }

        [Fact]
        public void RankingsDoNotLoadAListAgainWhileItIsLoading()
        {
            using (PhoneDriver phone = Hub(null, null))
            {
                Do(phone, "tap Main_Menus_List_Box 1", "mostReviewedList: list, 5 items");
                UI(() =>
                {
                    Microsoft.Phone.Controls.Pivot pivot = (Microsoft.Phone.Controls.Pivot)phone.CurrentPage.FindName("pivot");
                    // Switches to the forwarded list, then queues a switch away and back, so the
                    // list is asked for again while its first load is still running.
                    pivot.SelectedIndex = 1;
                    Deployment.Current.Dispatcher.BeginInvoke(() => pivot.SelectedIndex = 0);
                    Deployment.Current.Dispatcher.BeginInvoke(() => pivot.SelectedIndex = 1);
                });
                Do(phone, "show", "mostForwardedList: list, 5 items");
                // After a further half second the forwarded list must still hold five items.
                Thread.Sleep(500);
                Assert.Contains("mostForwardedList: list, 5 items", phone.Show());
            }
        }

        [Fact]
        public void NewPostIsSentAndShowsOnMyHome()
        {
            using (PhoneDriver phone = Hub("tester", "test123"))
            {
                Do(phone, "pivot panorama 0", "WeiboListBox: list, 5 items");
                string screen = Do(phone, "tap 发表", "PageTitle: \"写新微博\"");
                // The "also forward" check box is collapsed for a plain new post.
                Assert.Contains("forwardCheckBox: (collapsed)", screen);
                // A random suffix makes the text unique, so the server's record and the my-home
                // row can be found by it.
                string text = "新微博 " + Guid.NewGuid().ToString("N").Substring(0, 6);
                phone.Execute("type inputBox " + text);
                Do(phone, "tap 发送", "[message box] 提示: 成功发表微博");
                Assert.Equal("tester", Newest().First(w => w.Text == text).Author);

                // Sending an empty text is expected to produce 操作失败.
                phone.Execute("type inputBox ");
                Do(phone, "tap 发送", "[message box] 提示: 操作失败");

                Do(phone, "back", "page: WeiBoMainPage");
                Do(phone, "tap Main_Menus_List_Box 0", "[0] tester | 转发 | 评论 | :" + text);
            }
        }

        [Fact]
        public void PostingToAPageThatFailsGivesTheNetworkMessage()
        {
            // Starts straight on the compose page with a URL-encoded link to a page the server
            // does not serve; the user logs in after the start.
            using (PhoneDriver phone = PhoneDriver.Start(true, "/WeiboPostNew.xaml?type=new&link=http%3A%2F%2F3g.braterix.cn%2Ftw%2Fgone.jsp"))
            {
                LogIn(phone, "tester", "test123");
                phone.Execute("type inputBox 发不出去");
                // The message box title here is empty, hence the two spaces before the colon.
                Do(phone, "tap 发送", "[message box]  : 加载页面失败, 请检查网络连接是否正常");
            }
        }

        [Fact]
        public void ForwardAndCommentAreSentWithTheFormOfThePost()
        {
            using (PhoneDriver phone = Hub("alice", "alice123"))
            {
                Do(phone, "pivot panorama 0", "WeiboListBox: list, 5 items");
                // Taken before the tap, since forwarding adds a newer post that would become
                // Newest()[0].
                Weibo target = Newest()[0];
                string screen = Do(phone, "tap WeiboListBox 0 forwardButton", "PageTitle: \"微博转发\"");
                Assert.Contains("forwardCheckBox: (collapsed)", screen);
                // The compose page loads the post being forwarded; its one-item list can be
                // checked only after IsDataLoaded.
                WaitFor(phone, () => ((WeiboPostNewViewModel)phone.CurrentPage.DataContext).PageLoadingStatus.IsDataLoaded);
                Assert.Contains("list, 1 item\n  [0] " + target.Author + " | :" + target.Text + " | ", phone.Show());
                phone.Execute("type inputBox 转给大家");
                Do(phone, "tap 发送", "[message box] 提示: 转发成功");
                Assert.Contains(Newest(), w => w.ForwardOf == target.Id && w.Author == "alice" && w.Text == "转给大家");

                Do(phone, "back", "page: WeiBoMainPage");
                // For a comment the "also forward" box is visible and unchecked; ticking it makes
                // one send store both a comment and a forward.
                Do(phone, "tap WeiboListBox 0 reviewButton", "forwardCheckBox: check box \"同时转发到我的微博\" [ ]");
                WaitFor(phone, () => ((WeiboPostNewViewModel)phone.CurrentPage.DataContext).PageLoadingStatus.IsDataLoaded);
                phone.Execute("type inputBox 说得好");
                phone.Execute("tap forwardCheckBox");
                Do(phone, "tap 发送", "[message box] 提示: 成功发表评论");
                lock (data)
                {
                    // target is the stored object, so its Comments list is read under the same
                    // lock the server uses.
                    Assert.Contains(target.Comments, c => c.Author == "alice" && c.Text == "说得好");
                }
                Assert.Contains(Newest(), w => w.ForwardOf == target.Id && w.Text == "说得好");
            }
        }

        [Fact]
        public void PostPictureLoadsAndItsOriginalOpens()
        {
            // A random image name so the picture is not already cached from an earlier run.
            Weibo post = AddPost("alice", "看图", "t" + Guid.NewGuid().ToString("N").Substring(0, 6));
            using (PhoneDriver phone = Hub(null, null))
            {
                Do(phone, "pivot panorama 0", "WeiboListBox: list, 5 items");
                SuperImage image = null;
                // Single fails unless the first post viewer holds exactly one picture.
                UI(() => image = Find<SuperImage>(Find<WeiboContentViewer>(phone.CurrentPage).First()).Single());
                Assert.Contains(post.Image, image.ImageUrl);
                WaitFor(phone, () => image.ImageCached);
                // Referer is static on WeiboContentViewer and is expected to name the square's
                // index page after the picture loads.
                Assert.StartsWith("http://3g.braterix.cn/tw/index.jsp", WeiboContentViewer.Referer);

                // The original is fetched through its 原图 page and cached beside the thumbnails.
                int cached = Cached();
                phone.Execute("tap WeiboListBox 0 bigImgBtn");
                WaitFor(phone, () => Cached() == cached + 1);
            }
        }

        [Theory]
        [InlineData("http://img.braterix.cn/pic/q1.gif")]
        [InlineData("http://img.example/q1.gif")]
        public void APictureOpenedOrFailedHandsTheLoadingSlotToTheNextInQueue(string first)
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // The private static slot that holds the picture currently loading, read through
                // reflection after the first picture finishes.
                FieldInfo slot = typeof(NewImageWrapper2).GetField("curImgInLoading", BindingFlags.NonPublic | BindingFlags.Static);
                SuperImage next = null;
                object loading = null;
                bool done = false;
                UI(() =>
                {
                    SuperImage image = NewImageWrapper2.AddImage(first, null, null, true);
                    next = NewImageWrapper2.AddImage("http://img.braterix.cn/pic/q2.gif", null, null, true);
                    // Attached to both opened and failed, so either outcome records which picture
                    // took the slot.
                    ImageDownloadHandler after = (s, e) => { loading = slot.GetValue(null); done = true; };
                    image.ImageOpenedEvent += after;
                    image.ImageFailedEvent += after;
                });
                WaitFor(phone, () => done);
                Assert.Same(next, loading);
            }
        }

        [Fact]
        public void AReusedPostViewerShowsOnlyItsNewPost()
        {
            AddPost("alice", "旧的一条", "r" + Guid.NewGuid().ToString("N").Substring(0, 6));
            using (PhoneDriver phone = Hub(null, null))
            {
                Do(phone, "pivot panorama 0", "WeiboListBox: list, 5 items");
                WeiboContentViewer viewer = null;
                UI(() =>
                {
                    viewer = Find<WeiboContentViewer>(phone.CurrentPage).First();
                    // Giving a viewer a new post must drop the previous post's text and picture;
                    // the new document has no images, so no SuperImage may remain.
                    viewer.DataContext = new WeiBoDocument { Author = "bob", Content = "新的一条", SourceSignature = "来自网页" };
                });
                string line = Line(phone.Show(), "[0]");
                Assert.Contains("新的一条", line);
                Assert.DoesNotContain("旧的一条", line);
                UI(() => Assert.Empty(Find<SuperImage>(viewer)));
            }
        }

        public static IEnumerable<object[]> Parsers()
        {
            // Each entry pairs a short name with a function that builds that parser on Url, parses
            // the HTML and returns its post list; the name lets one parser skip the link checks.
            yield return new object[] { "GC", (Func<string, List<WeiBoDocument>>)(html => { var p = new WeiBoGuangChangParser(Url); p.Parse(html); return p.WeiBoDocumentList; }) };
            yield return new object[] { "MP", (Func<string, List<WeiBoDocument>>)(html => { var p = new WeiboMyPageParser(Url); p.Parse(html); return p.WeiBoDocumentList; }) };
            yield return new object[] { "PH", (Func<string, List<WeiBoDocument>>)(html => { var p = new WeiBoPaihangParser(Url); p.Parse(html); return p.WeiBoDocumentList; }) };
            yield return new object[] { "PN", (Func<string, List<WeiBoDocument>>)(html => { var p = new WeiboPostNewParser(Url); p.Parse(html); return p.WeiBoDocumentList; }) };
        }

        [Theory]
        [MemberData(nameof(Parsers))]
        public void TheFourParsersReadPostBlocksAlike(string name, Func<string, List<WeiBoDocument>> parse)
        {
            List<WeiBoDocument> docs = parse("<html><body>" + Blocks + "</body></html>");
            Assert.Equal(2, docs.Count);
            WeiBoDocument a = docs[0], b = docs[1];
            // Entities are decoded, Content keeps the leading colon, and the gray span's text,
            // including [回复], becomes the source signature.
            Assert.Equal(new[] { "alice", ":天气 & 心情", "[回复]来自手机" }, new[] { a.Author, a.Content, a.SourceSignature });
            Assert.Equal(new[] { 3, 12 }, new[] { a.ForwardCount, a.ReviewCount });
            // Each picture pairs its thumbnail address with the 原图 link that follows it.
            Assert.Equal("http://img.example/t1.gif|http://img.example/o1.jsp", string.Join(",", a.ImageList.Select(i => i.Link + "|" + i.OriginalLink)));
            // The quoted original follows on its own line; the emoticon is no picture; 原文转发(96) is not the post's count.
            Assert.Equal(new[] { "bob", ":转一个\n@carol:原文结尾" }, new[] { b.Author, b.Content });
            Assert.Equal(new[] { 1, 0, 0 }, new[] { b.ForwardCount, b.ReviewCount, b.ImageList.Count });
            // Forward and comment links are checked for every parser except PN.
            if (name != "PN")
            {
                Assert.Equal("http://3g.braterix.cn/tw/forward.jsp?id=1&x=1", a.ForwardLink);
                Assert.Equal("http://3g.braterix.cn/tw/comment.jsp?id=1", a.ReviewsPageLink);
            }
        }

        [Fact]
        public void ASquarePostWithoutAnAuthorLinkIsStillRead()
        {
            var parser = new WeiBoGuangChangParser(Url);
            parser.Parse("<html><body><div class=\"lk\">无名的一条<span class=\"gray\">来自手机</span> <a href=\"forward.jsp?id=3\">转发(2)</a> <a href=\"comment.jsp?id=3\">评论(1)</a></div></body></html>");
            WeiBoDocument doc = parser.WeiBoDocumentList.Single();
            // With no user link the author is empty, the text before the gray span is the content,
            // and the counts come from links outside the span.
            Assert.Equal(new object[] { "", "无名的一条", 2, 1 }, new object[] { doc.Author, doc.Content, doc.ForwardCount, doc.ReviewCount });
        }

        [Fact]
        public void PagerLinksAreResolvedAndKeepTheHistoryBackLink()
        {
            string html = "<html><body>" + Blocks + Pager + "</body></html>";
            var my = new WeiboMyPageParser(Url);
            my.Parse(html);
            var ranking = new WeiBoPaihangParser(Url);
            ranking.Parse(html);
            var post = new WeiboPostNewParser(Url);
            post.Parse(html);
            foreach (NavigationLinks links in new[] { my.NavLinks, ranking.NavLinks, post.NavLinks })
            {
                // CurPage is the address the parser was built with; the relative 首页 and 下一页 links
                // resolve against it.
                Assert.Equal(Url, links.CurPage);
                Assert.Equal(Url + "?page=1", links.FirstPage);
                Assert.Equal("javascript:history.back()", links.PrevPage);
                Assert.Equal(Url + "?page=3&pagelimit=10", links.NextPage);
                Assert.Null(links.LastPage);
            }
        }

        [Fact]
        public void TheComposeFormGivesItsResolvedActionAndNamedFields()
        {
            var parser = new WeiboPostNewParser("http://3g.braterix.cn/tw/comment.jsp?id=5001");
            parser.Parse("<html><body>" + Blocks + "<form action=\"comment_submit.jsp?id=5001&amp;go=1\" method=\"post\"><textarea name=\"content\"></textarea>"
                + "<input type=\"hidden\" name=\"id\" value=\"5001\"/><input type=\"checkbox\" name=\"tw\" value=\"1\"/><input type=\"hidden\" name=\"empty\" value=\"\"/>"
                + "<input type=\"submit\" value=\"评论\"/></form><p class=\"lk\"><a href=\"../user/info.jsp?uid=3\">carol</a>:好<span class=\"gray\">来自网页</span> "
                + "<a href=\"reply.jsp?id=7\">回复(2)</a></p></body></html>");
            // The action resolves against the comment page's address, and &amp; is decoded.
            Assert.Equal("http://3g.braterix.cn/tw/comment_submit.jsp?id=5001&go=1", parser.SubmitWeiboPostForm.ActionLink);
            // Only id and tw appear: the textarea, the unnamed submit button and the hidden field
            // with an empty value are left out, while the checkbox is listed with its value.
            Assert.Equal("id=5001,tw=1", string.Join(",", parser.SubmitWeiboPostForm.InputKeyValues.Select(p => p.Key + "=" + p.Value)));
            WeiBoDocument reply = parser.WeiBoDocumentList.Last();
            // The reply paragraph becomes the last document; its 回复 link is kept as written, and
            // the number in 回复(2) is read as its review count.
            Assert.Equal(new[] { "carol", "reply.jsp?id=7" }, new[] { reply.Author, reply.ReviewsPageLink });
            Assert.Equal(2, reply.ReviewCount);
        }
    }
}
