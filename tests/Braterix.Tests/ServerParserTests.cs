using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using Phone;
using WelriTia.Braterix;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.WeiBo;
using WelriTia.Utility;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>
    /// Each parser of the app reads the server stand-in's pages, fetched by the app's view models (or, where
    /// those are internal, by its request code); login, reply and private message show on the next page.
    /// </summary>
    [Collection("app")]
    public class ServerParserTests : IDisposable
    {
        /// <summary>
        /// A board list URL carrying the idwriter, key and chk parameters with the values that
        /// appear in links read while logged out.
        /// </summary>
        private const string Board = "http://3g.braterix.cn/bbs/list.jsp?item=free&idwriter=0&key=0&chk=";
        /// <summary>
        /// Page 1 of thread 100 on the same board; tests derive other threads and pages by
        /// replacing id= or p= in it.
        /// </summary>
        private const string Thread100 = "http://3g.braterix.cn/bbs/art.jsp?item=free&id=100&p=1&idwriter=0&key=0&chk=";
        private readonly ServerFixture server;
        private readonly PhoneDriver phone;

        /// <summary>
        /// xUnit builds this class anew for every test, so this reset and logout come before each
        /// one.
        /// </summary>
        public ServerParserTests(ServerFixture server)
        {
            this.server = server;
            // Replies, bookmarks and messages written by one test are cleared here before the
            // next.
            server.Reset();
            LogOut();
            phone = PhoneDriver.Start(true);
        }

        public void Dispose()
        {
            phone.Dispose();
            LogOut();
        }

        /// <summary>Nobody logged in, as after a new start (the account and the settings are static in the app).</summary>
        private static void LogOut()
        {
            // Login state is static in the app, so it is cleared explicitly both before and after
            // each test.
            AccountManagerViewModel.SharedInstance.Logout();
            AccountManagerViewModel.SharedInstance = null;
        }

        private static void UI(Action action)
        {
            // View models and their loading flags are touched only on the dispatcher's thread;
            // Invoke blocks until the action has run.
            Deployment.Current.Dispatcher.Invoke(action);
        }

        /// <summary>Runs action on the UI thread, waits until done holds (read on the UI thread); returns what the phone printed.</summary>
        private string Run(Action action, Func<bool> done)
        {
            UI(action);
            bool ok = false;
            // Polls every 50 ms up to 200 times, about ten seconds. The completion test is read on
            // the UI thread like the action.
            for (int i = 0; i < 200 && !ok; i++)
            {
                Thread.Sleep(50);
                UI(() => ok = done());
            }
            string printed = phone.Show();
            // On a timeout, the printed screen becomes the failure message, showing what the app
            // displayed instead.
            Assert.True(ok, printed);
            // Keeps only the text before "page: ", such as message boxes. If "page: " is absent,
            // IndexOf gives -1 and Math.Max turns it into 0, so the result is empty.
            return printed.Substring(0, Math.Max(0, printed.IndexOf("page: ")));
        }

        private string Login(string user, string password)
        {
            AccountManagerViewModel account = AccountManagerViewModel.SharedInstance;
            // Login(true) runs on the UI thread; the wait ends when loading stops, whether login
            // succeeded or failed, and the printed text tells which.
            return Run(() => { account.UserName = user; account.Password = password; account.Login(true); }, () => !account.LoadingStatus.IsLoading);
        }

        /// <summary>GET through the app's request code (session parameters added when logged in); the final URL comes back in url.</summary>
        private static string Fetch(ref string url)
        {
            // The queue's callback stores the finished request in done, and the loop below polls
            // for it, again up to 200 times 50 ms.
            WebRequestHelper done = null;
            HttpRequestData data = new HttpRequestData(url);
            // Redirects are followed, so url is updated from ResponseUri to the address actually
            // served.
            data.AllowRedirect = true;
            WebRequestManager.Instance.QueueRequest(r => done = r, data, WebRequestPriority.High);
            for (int i = 0; i < 200 && done == null; i++)
            {
                Thread.Sleep(50);
            }
            Assert.NotNull(done.ResponseData.Response);
            url = done.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri;
            // The body is decoded as UTF-8 before parsing.
            return Encoding.UTF8.GetString(done.ResponseData.Response.ToArray());
        }

        [Fact]
        public void FocusPages3GAreReadInGroups()
        {
            MainPageViewModel vm = new MainPageViewModel();
            // Both categories load concurrently, and the wait needs both loaded flags.
            Run(() => { vm.LoadData(FocusCategory.Main, true); vm.LoadData(FocusCategory.Social, true); },
                () => vm.LoadingStatus_Main.IsDataLoaded && vm.LoadingStatus_Social.IsDataLoaded);

            // The main page groups articles under three section keys, in page order.
            Assert.Equal(new[] { "热点推荐", "社会民生", "休闲娱乐" }, vm.ArticleList.Select(g => g.Key));
            Assert.Contains(vm.ArticleList[0], a => a.Title == "云南自由行攻略");
            Assert.Equal(new[] { "周边一日游去哪里", "云南自由行攻略" }, vm.ArticleList[2].Select(a => a.Title));
            // Links keep the session parameters of the logged-out state.
            Assert.Equal("http://3g.braterix.cn/bbs/art.jsp?item=travel&id=201&p=1&idwriter=0&key=0&chk=", vm.ArticleList[2][0].Link);
            Assert.Equal("杂谈", vm.ArticleList_Social.Single().Key);
            Assert.Equal(5, vm.ArticleList_Social[0].Count);
            Assert.Equal("大家来聊聊周末去哪儿玩", vm.ArticleList_Social[0][0].Title);
        }

        [Fact]
        public void FocusPagesWapAreReadWhenTheProbeFails()
        {
            try
            {
                server.Server.Site.Data.WapOnly = true;
                new ConnectionManager().CheckNetworkAvailability();
                // Show runs between the check and the endpoint assertion, which reads the static
                // ServerEndPoint.
                phone.Show();
                Assert.Equal(BrateRixEndPoint.Mobile_Wap, ConnectionManager.ServerEndPoint);

                MainPageViewModel vm = new MainPageViewModel();
                Run(() => { vm.LoadData(FocusCategory.Main, true); vm.LoadData(FocusCategory.Entertainment, true); },
                    () => vm.LoadingStatus_Main.IsDataLoaded && vm.LoadingStatus_Entertainment.IsDataLoaded);

                Assert.Equal(new[] { "热点推荐", "社会民生", "休闲娱乐" }, vm.ArticleList.Select(g => g.Key));
                Assert.Equal("旅游", vm.ArticleList_Entertainment.Single().Key);
                Assert.Equal("周边一日游去哪里", vm.ArticleList_Entertainment[0][0].Title);
                // On the WAP endpoint, links point at the WAP host's content page rather than at
                // the 3G thread page.
                Assert.Equal("http://wap.braterix.cn/publicwap/publiccontent.asp?strItem=travel&idArticle=201", vm.ArticleList_Entertainment[0][0].Link);
            }
            finally
            {
                // ServerEndPoint is static, so it is put back to 3G even when an assertion fails,
                // or later tests would read WAP pages.
                server.Server.Site.Data.WapOnly = false;
                ConnectionManager.ServerEndPoint = BrateRixEndPoint.Mobile_3G;
            }
        }

        [Fact]
        public void RankingsListThreadsAndBoards()
        {
            ReBangViewModel vm = new ReBangViewModel();
            // The sub-board ranking and the top board ranking load together and are read by
            // different parsers.
            Run(() => { vm.LoadData(TopRankPageCategory.SubBoard, true); vm.LoadData(TopRankPageCategory.TopBoards, true); },
                () => vm.LoadingStatus_SubBoard.IsDataLoaded && vm.LoadingStatus_TopBoards.IsDataLoaded);

            Assert.Equal(new[] { "云南自由行攻略", "周边一日游去哪里" }, vm.SubBoardTopArticles.Select(a => a.Title));
            Assert.StartsWith("http://3g.braterix.cn/bbs/art.jsp?item=travel&id=200&p=1", vm.SubBoardTopArticles[0].Link);
            Assert.Equal(new[] { "杂谈", "旅游", "北京", "股市" }, vm.TopBoards.Select(b => b.Name));
            Assert.StartsWith("http://3g.braterix.cn/bbs/list.jsp?item=free", vm.TopBoards[0].Link);
        }

        [Fact]
        public void NavigatorListsCategoriesThenTheirBoards()
        {
            BrateRixNavigatorViewModel vm = new BrateRixNavigatorViewModel();
            // The first load lists categories; each category link then leads to its boards.
            Run(() => vm.LoadData(true), () => vm.LoadingStatus_BoardList.IsDataLoaded);
            Assert.Equal(new[] { "社会民生", "休闲娱乐" }, vm.BoardList.Select(b => b.Name));
            string category = vm.BoardList[0].Link;
            Assert.StartsWith("http://3g.braterix.cn/nav/sub.jsp?c=1", category);

            // Loading a category link reuses the same BoardList, now holding that category's
            // boards.
            Run(() => vm.LoadData(category, true), () => vm.LoadingStatus_BoardList.IsDataLoaded);
            Assert.Equal(new[] { "杂谈", "股市", "城市论坛" }, vm.BoardList.Select(b => b.Name));
            Assert.Equal("http://3g.braterix.cn/bbs/list.jsp?item=free&idwriter=0&key=0&chk=", vm.BoardList[0].Link);
        }

        [Fact]
        public void BoardListPagesThroughThreads()
        {
            ArticleListViewModel vm = new ArticleListViewModel();
            // A board's first page: five threads, a compose link and no previous page link.
            Run(() => vm.LoadData(Board, true, null), () => vm.LoadingStatus.IsDataLoaded);
            Assert.Equal(5, vm.ArticleThreadList.Count);
            Assert.Equal("大家来聊聊周末去哪儿玩", vm.ArticleThreadList[0].Title);
            Assert.Equal("alice", vm.ArticleThreadList[0].OriginalAuthor);
            Assert.Contains("bbs/compose.jsp?item=free", vm.ComposeNewArticleLink);
            Assert.Null(vm.NavLinks.PrevPage);

            string next = vm.NavLinks.NextPage;
            // Following NextPage loads the second page. Its last thread is the one with one reply,
            // and there is no further page.
            Run(() => vm.LoadData(next, false, null), () => vm.LoadingStatus.IsDataLoaded);
            ArticleThreadInfo last = vm.ArticleThreadList.Last();
            Assert.Equal(new object[] { "今天的天气真不错", 1, "bob" }, new object[] { last.Title, last.ReplyCount, last.OriginalAuthor });
            Assert.Contains("bbs/art.jsp?item=free&id=101&p=1", last.Link);
            Assert.Null(vm.NavLinks.NextPage);
            Assert.NotNull(vm.NavLinks.PrevPage);
        }

        [Fact]
        public void ThreadPageReadsPostsPagesAndPictures()
        {
            ArticlePageViewModel vm = new ArticlePageViewModel();
            // Waits for five posts, not just the loaded flag, because the post list fills in after
            // loading starts.
            Run(() => vm.LoadData(Thread100, false, null), () => vm.ArticleThrd.ArticleList.Count == 5);
            ArticleThread at = vm.ArticleThrd;
            Assert.Equal(new[] { "alice", "bob", "alice", "tester", "alice" }, at.ArticleList.Select(a => a.Author));
            // Only posts by the thread's first author are flagged as original author.
            Assert.True(at.ArticleList[0].IsOriginalAuthor);
            Assert.False(at.ArticleList[1].IsOriginalAuthor);
            Assert.Equal("2012-05-01 10:11", at.ArticleList[1].PublishTime);
            Assert.Contains("bbs/reply.jsp?item=free&id=100&f=2", at.ArticleList[1].LinkToReply);
            // Page 1 of 3. The jump link keeps a {PGNumber} placeholder for the page to
            // substitute.
            Assert.Equal(new[] { 1, 3 }, new[] { at.CurPageNumber, at.TotalPages });
            Assert.Contains("&p={PGNumber}", at.JumpToPageLink);
            Assert.Contains("ao=1", at.LinkToReadOriginalAuthorOnly);
            Assert.Contains("action/bbs_collect.jsp?item=free&id=100", at.LinkToBookMark);

            // The post body: text lines, then the picture with its 原图 page.
            ArticleContentParser content = new ArticleContentParser();
            // Post content is parsed separately into elements: the text block first, then the
            // image with its thumbnail and original-size links.
            content.Parse(at.ArticleList[0].Content);
            Assert.Equal("周末大家一般去哪儿玩？\n我先说：去公园散步。", content.Elements[0].Text.Trim());
            ArticleContentElement picture = content.Elements.Single(e => e.ElementType == ArticleContentElementType.Image);
            Assert.Equal("http://img.braterix.cn/pic/p100a.gif", picture.Link);
            Assert.Equal("http://img.braterix.cn/orig.jsp?id=p100a", picture.Link2);
        }

        [Fact]
        public void AuthorOnlyPageNeedsLoginAndHoldsOnlyTheAuthorsPosts()
        {
            ArticlePageViewModel vm = new ArticlePageViewModel();
            Run(() => vm.LoadData(Thread100, false, null), () => vm.LoadingStatus.IsDataLoaded);
            string authorOnly = vm.ArticleThrd.LinkToReadOriginalAuthorOnly;
            // While logged out, the author-only link yields a message instead of posts.
            string said = Run(() => vm.LoadData(authorOnly, false, null), () => vm.LoadingStatus.IsDataLoaded);
            Assert.Contains("必须登录后才能使用只看楼主功能", said);

            Login("tester", "test123");
            // After login, the same link returns only alice's posts, page 1 of 2. The next page
            // link keeps ao=1, so paging stays in author-only mode.
            Run(() => vm.LoadData(authorOnly, true, null), () => vm.ArticleThrd.ArticleList.Count == 5);
            ArticleThread at = vm.ArticleThrd;
            Assert.Equal(ArticleBrowseMode.OriginalAuthorOnly, at.BrowsingMode);
            Assert.All(at.ArticleList, a => Assert.Equal("alice", a.Author));
            Assert.Equal(new[] { 1, 2 }, new[] { at.CurPageNumber, at.TotalPages });
            Assert.Contains("ao=1", at.NextPageLink);
            Assert.Contains("p=2", at.NextPageLink);
            Assert.NotNull(at.LinkToReadAllReplies);
        }

        [Fact]
        public void ReplyFormNeedsLoginAndTheReplyShowsOnTheThread()
        {
            // Reply form for post f=1 of thread 100.
            string reply = "http://3g.braterix.cn/bbs/reply.jsp?item=free&id=100&f=1&idwriter=0&key=0&chk=";
            PostArticleViewModel vm = new PostArticleViewModel(NewArticleType.ReplyArticle);
            // Logged out, the reply page shows the login-expired message, and the wait ends once
            // loading stops.
            string said = Run(() => vm.GetReplyPage(reply), () => !vm.LoadingStatus.IsLoading);
            Assert.Contains("您还没有登录或登录已经过期，请重新登录", said);

            Assert.DoesNotContain("登录失败", Login("tester", "test123"));
            // After login, the form's action and hidden item and id fields come from the reply
            // page.
            Run(() => vm.GetReplyPage(reply), () => vm.LoadingStatus.IsDataLoaded);
            Assert.Contains("action/bbs_reply.jsp", vm.ReplyArticleForm.ActionLink);
            Assert.Equal("free", vm.ReplyArticleForm.HiddenInputDict["item"]);
            Assert.Equal("100", vm.ReplyArticleForm.HiddenInputDict["id"]);

            // A random suffix makes this run's reply text unique, so the search below finds
            // exactly this reply.
            string text = "回复测试 " + Guid.NewGuid().ToString("N").Substring(0, 6);
            said = Run(() => { vm.ArticleBody = text; vm.Submit(null); }, () => vm.LoadingStatus.IsDataLoaded);
            Assert.Contains("已成功回复", said);

            ArticlePageViewModel page = new ArticlePageViewModel();
            // Asks for page 9 of thread 100.
            Run(() => page.LoadData(Thread100.Replace("p=1", "p=9"), false, null), () => page.LoadingStatus.IsDataLoaded);
            // The empty action only polls until the posted text shows up in the loaded posts.
            Run(() => { }, () => page.ArticleThrd.ArticleList.Any(a => a.Content.Contains(text)));
            Assert.Equal("tester", page.ArticleThrd.ArticleList.Last().Author);
        }

        [Fact]
        public void ComposeFormListsSubItems()
        {
            Login("tester", "test123");
            ArticleListViewModel list = new ArticleListViewModel();
            Run(() => list.LoadData(Board, true, null), () => list.LoadingStatus.IsDataLoaded);
            PostArticleViewModel vm = new PostArticleViewModel(NewArticleType.ComposeNew);
            // The compose link from the board page leads to a form whose sub-category choices
            // start with the placeholder entry 类别选择.
            Run(() => vm.GetNewArticlePage(list.ComposeNewArticleLink), () => vm.LoadingStatus.IsDataLoaded);
            Assert.Equal(new[] { "类别选择", "讨论", "求助" }, vm.SubCategories);
            Assert.Contains("action/bbs_compose.jsp", vm.NewArticleForm.ActionLink);
            Assert.Equal("free", vm.NewArticleForm.HiddenInputDict["item"]);
        }

        [Fact]
        public void SearchFindsBoardsThreadsAndAuthors()
        {
            SearchViewModel vm = new SearchViewModel();
            vm.KeyWords = "杂";
            // Board, post and author searches share one view model; KeyWords is set before each
            // call.
            Run(() => vm.SearchBoard(null), () => vm.LoadingStatus.IsDataLoaded);
            Assert.Equal("杂谈", vm.BoardList.Single().Name);
            Assert.StartsWith("http://3g.braterix.cn/bbs/list.jsp?item=free", vm.BoardList[0].Link);

            vm.KeyWords = "今天";
            Run(() => vm.SearchArticle(null, null), () => vm.LoadingStatus.IsDataLoaded);
            Assert.Equal(new[] { "今天大盘怎么看", "今天的天气真不错" }, vm.ArticleThreadList.Select(a => a.Title));

            vm.KeyWords = "bob";
            // An author search inside board free returns only bob's threads, on one page (no next
            // link).
            Run(() => vm.SearchAuthor("free", null), () => vm.LoadingStatus.IsDataLoaded);
            Assert.Equal(new[] { "学做菜的第一天", "小区停车难怎么办", "今天的天气真不错" }, vm.ArticleThreadList.Select(a => a.Title));
            Assert.All(vm.ArticleThreadList, a => Assert.Equal("bob", a.OriginalAuthor));
            Assert.NotNull(vm.NavLinks.FirstPage);
            Assert.Null(vm.NavLinks.NextPage);
        }

        [Fact]
        public void BookmarksNeedLoginThenAddAndDeleteShowOnTheList()
        {
            MyBraterixViewModel vm = new MyBraterixViewModel();
            // Bookmarks need a login; logged out, the list stays empty and the login message is
            // printed.
            string said = Run(() => vm.LoadBookmarkedArticles(null, true, null), () => vm.LoadingStatus_BookmarkedArticles.IsDataLoaded);
            Assert.Contains("您还没有登录或登录已经过期，请重新登录", said);
            Assert.Empty(vm.BookmarkedArticles);

            // A wrong password prints the failure message and leaves the account not loaded.
            Assert.Contains("登录失败，请确认用户名和密码正确", Login("tester", "wrong"));
            Assert.False(AccountManagerViewModel.SharedInstance.LoadingStatus.IsDataLoaded);
            Login("tester", "test123");
            Assert.Equal("1001", AccountManagerViewModel.SharedInstance.LoggedIn_ID);

            ArticlePageViewModel page = new ArticlePageViewModel();
            Run(() => page.LoadData(Thread100.Replace("id=100", "id=105"), false, null), () => page.LoadingStatus.IsDataLoaded);
            // The completion test is always true, so Run returns after one 50 ms poll, without
            // waiting for the bookmark request itself.
            Run(() => page.AddOnlineBookMark(null), () => true);

            Run(() => vm.LoadBookmarkedArticles(null, true, null), () => vm.LoadingStatus_BookmarkedArticles.IsDataLoaded);
            // The new bookmark (thread 105) appears first, ahead of the two existing ones.
            Assert.Equal(new[] { "早餐吃什么", "大家来聊聊周末去哪儿玩", "云南自由行攻略" }, vm.BookmarkedArticles.Select(b => b.Title));
            Assert.Contains("bbs/art.jsp?item=free&id=105", vm.BookmarkedArticles[0].Link);
            Assert.NotNull(vm.NavLinks.FirstPage);

            string delete = vm.BookmarkedArticles[0].LinkToDelete;
            // Deleting through the item's LinkToDelete reloads the list; the wait ends when two
            // bookmarks remain.
            Run(() => vm.DeleteBookmark(delete, null), () => vm.BookmarkedArticles.Count == 2);
            Assert.Equal("大家来聊聊周末去哪儿玩", vm.BookmarkedArticles[0].Title);
        }

        [Fact]
        public void MessagesListAndASentMessageShowsInTheSentBox()
        {
            Login("tester", "test123");
            MyBraterixViewModel vm = new MyBraterixViewModel();
            // The inbox lists newest first: bob's message, then alice's.
            Run(() => vm.LoadMessages(null, true, null), () => vm.LoadingStatus_Messages.IsDataLoaded);
            BraterixMessage first = vm.Messages[0];
            Assert.Equal(new[] { "bob", "2012-05-02 09:00", "周末一起去爬山吧" }, new[] { first.Author, first.PostDate, first.Content });
            Assert.Equal("alice", vm.Messages[1].Author);
            Assert.NotNull(vm.MessageNavLinks);

            string text = "消息测试 " + Guid.NewGuid().ToString("N").Substring(0, 6);
            SendMessageViewModel send = new SendMessageViewModel();
            // The message is sent to alice with a text that is unique per run.
            string said = Run(() => { send.SendToId = "alice"; send.MessageBody = text; send.Submit(null); }, () => send.LoadingStatus.IsDataLoaded);
            Assert.Contains("发送消息成功", said);

            // Switching boxes shows the sent box, where the first entry carries the recipient
            // alice as author and the text just sent.
            Run(() => vm.SwitchMessageBox(null), () => vm.LoadingStatus_Messages.IsDataLoaded && vm.Messages.Count > 0);
            Assert.Equal(new[] { "alice", text }, new[] { vm.Messages[0].Author, vm.Messages[0].Content });
        }

        [Fact]
        public void MicroBlogSquareReadsPostsForwardsAndPictures()
        {
            WBGuangChangViewModel vm = new WBGuangChangViewModel();
            Run(() => vm.LoadData(true), () => vm.LoadingStatus_Documents.IsDataLoaded);
            // Parsed post content keeps a leading colon. A picture post carries one image with
            // thumbnail and original-page links.
            WeiBoDocument picture = vm.Documents.First(d => d.Content == ":晚上去看电影");
            Assert.Equal("alice", picture.Author);
            Assert.Equal("来自手机", picture.SourceSignature);
            Assert.Equal("http://img.braterix.cn/pic/w5007.gif", picture.ImageList.Single().Link);
            Assert.Equal("http://img.braterix.cn/orig.jsp?id=w5007", picture.ImageList[0].OriginalLink);
            WeiBoDocument forward = vm.Documents.First(d => d.Content.StartsWith(":也转一下"));
            Assert.Equal("tester", forward.Author);
            // A forward keeps the quoted original on a new line, prefixed with @author.
            Assert.Contains("\n@alice:早上好，今天天气不错", forward.Content);
            WeiBoDocument meeting = vm.Documents.First(d => d.Content == ":下午开会");
            Assert.Equal(3, meeting.ReviewCount);
            Assert.Contains("tw/comment.jsp?id=5005", meeting.ReviewsPageLink);
            Assert.Contains("tw/forward.jsp?id=5005", meeting.ForwardLink);
        }

        [Fact]
        public void MicroBlogMyHomeAndMyPostsPageForTheUser()
        {
            // The personal microblog pages belong to the logged-in user, here bob; Fetch adds the
            // session parameters.
            Login("bob", "bob123");
            string url = "http://3g.braterix.cn/tw/my_home.jsp";
            WeiboMyPageParser home = new WeiboMyPageParser(url);
            home.Parse(Fetch(ref url));
            Assert.Equal(5, home.WeiBoDocumentList.Count);
            Assert.Equal("alice", home.WeiBoDocumentList[0].Author);
            Assert.Null(home.NavLinks.PrevPage);
            // The home timeline has a next page but no previous page.
            Assert.Contains("my_home.jsp?page=2", home.NavLinks.NextPage);

            url = "http://3g.braterix.cn/tw/my_tw.jsp";
            WeiboMyPageParser mine = new WeiboMyPageParser(url);
            mine.Parse(Fetch(ref url));
            // Only the first line of each post is compared, since the forward carries its quoted
            // original on a following line.
            Assert.Equal(new[] { ":下午开会", ":转一个" }, mine.WeiBoDocumentList.Select(d => d.Content.Split('\n')[0]));
            Assert.Contains("\n@alice:早上好", mine.WeiBoDocumentList[1].Content);
        }

        [Fact]
        public void MicroBlogRankingsAreOrderedByCommentsAndForwards()
        {
            string url = "http://3g.braterix.cn/tw/hot_rp.jsp";
            WeiBoPaihangParser comments = new WeiBoPaihangParser(url);
            // The comment ranking and the forward ranking are two pages read by the same parser
            // class, each led by its top post.
            comments.Parse(Fetch(ref url));
            Assert.Equal(":下午开会", comments.WeiBoDocumentList[0].Content);
            Assert.Contains("hot_rp.jsp?page=2", comments.NavLinks.NextPage);

            url = "http://3g.braterix.cn/tw/hot_tr.jsp";
            WeiBoPaihangParser forwards = new WeiBoPaihangParser(url);
            forwards.Parse(Fetch(ref url));
            Assert.Equal(":早上好，今天天气不错", forwards.WeiBoDocumentList[0].Content);
            Assert.Equal(2, forwards.WeiBoDocumentList[0].ForwardCount);
        }

        [Fact]
        public void MicroBlogCommentPageReadsPostCommentsAndForm()
        {
            string url = "http://3g.braterix.cn/tw/comment.jsp?id=5005";
            WeiboPostNewParser parser = new WeiboPostNewParser(url);
            parser.Parse(Fetch(ref url));
            // The comment page lists the post itself (by bob) followed by its comments.
            Assert.Equal(new[] { "bob", "alice", "tester", "alice" }, parser.WeiBoDocumentList.Take(4).Select(d => d.Author));
            Assert.Equal(":会开完了吗", parser.WeiBoDocumentList[1].Content);
            // The comment form's action and input values (id and tw) come from the same page.
            Assert.Contains("tw/comment_submit.jsp?id=5005", parser.SubmitWeiboPostForm.ActionLink);
            Assert.Equal("5005", parser.SubmitWeiboPostForm.InputKeyValues["id"]);
            Assert.Equal("1", parser.SubmitWeiboPostForm.InputKeyValues["tw"]);
        }
    }
}
