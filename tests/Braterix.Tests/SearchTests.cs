using System;
using Phone;
using WelriTia.Braterix;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.ViewModels;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>The search page (boards, posts, authors) on the phone against the server stand-in, and the rules of its parser.</summary>
    [Collection("app")]
    public class SearchTests
    {
        /// <summary>
        /// A search inside one board, whose board parameter is the name the page title shows as 杂谈.
        /// </summary>
        private const string Free = "/SearchView.xaml?item=free&board=%E6%9D%82%E8%B0%88";

        /// <summary>Types the keywords with the picker on the given type (0 版块, 1 帖子, 2 作者) and taps the search button.</summary>
        private static string Search(PhoneDriver phone, int type, string keywords)
        {
            phone.Execute("tap searchTypePicker " + type);
            phone.Execute("type searchInput " + keywords);
            return phone.Execute("tap 搜索");
        }

        /// <summary>The last navigation the app asked the frame for while action ran.</summary>
        private static string Requested(PhoneDriver phone, Action action)
        {
            string uri = null;
            ((App)phone.App).RootFrame.Navigating += (sender, e) => uri = e.Uri.OriginalString;
            action();
            return uri;
        }

        [Fact]
        public void SearchAllBoardsFindsBoardsPostsAndAuthorsAndOpensThem()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true, "/SearchView.xaml"))
            {
                string screen = phone.Show();
                Assert.Contains("title: 搜索所有讨论区", screen);
                // The type picker lists three entries, and the asterisk marks index 0 (版块) as
                // selected when the page opens.
                Assert.Contains("[0]* 版块\n  [1] 帖子\n  [2] 作者\n", screen);

                screen = Search(phone, 0, "杂");
                Assert.Contains("listBox_DiscussionBoards: list, 1 item\n  [0] 杂谈\n", screen);
                // Tapping a found board opens its article list, titled with the board name.
                Assert.Contains("page: ArticleListView", phone.Execute("tap listBox_DiscussionBoards 0"));
                Assert.Contains("TitleBlock: \"杂谈\"", phone.Show());
                // Going back returns to the same search page, so the following searches reuse it.
                phone.Execute("back");

                screen = Search(phone, 2, "alice");
                Assert.Contains("listBox_ArticleThreads: list, 3 items", screen);
                Assert.Contains("云南自由行攻略 | alice", screen);

                // The enter key on the input submits the search just as the 搜索 button does.
                phone.Execute("tap searchTypePicker 1");
                phone.Execute("type searchInput 天气");
                screen = phone.Execute("enter searchInput");
                Assert.Contains("listBox_ArticleThreads: list, 1 item\n  [0] 今天的天气真不错 | bob | 1/35\n", screen);
                // The request is unescaped once so the nested ArticleLink reads plainly; only the
                // start is compared because parameters after id=101& follow.
                string uri = Uri.UnescapeDataString(Requested(phone, () => phone.Execute("tap listBox_ArticleThreads 0")));
                Assert.StartsWith("/ArticleView.xaml?ArticleTitle=今天的天气真不错&ArticleLink=http://3g.braterix.cn/bbs/art.jsp?item=free&id=101&", uri);

                // A board search tells the page it was given, even as the first search.
                bool told = false;
                // A view model built outside the page still calls the given callback on a board
                // search.
                SearchViewModel boards = new SearchViewModel { KeyWords = "杂" };
                System.Windows.Deployment.Current.Dispatcher.Invoke(() => boards.SearchBoard(links => told = true));
                phone.Show();
                Assert.True(told);
            }
        }

        [Fact]
        public void SearchWithinBoardNamesBoardAndFindsOnlyItsPostsAndAuthors()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true, Free))
            {
                Assert.Contains("title: 版内搜索 - 杂谈", phone.Show());
                string screen = Search(phone, 1, "今天");
                Assert.Contains("listBox_ArticleThreads: list, 1 item\n  [0] 今天的天气真不错", screen);

                screen = Search(phone, 2, "bob");
                Assert.Contains("listBox_ArticleThreads: list, 3 items", screen);
                Assert.DoesNotContain("周边一日游去哪里", screen);
            }
        }

        [Fact]
        public void ResultPagesGoNextLastPreviousAndFirst()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true, "/SearchView.xaml"))
            {
                // An empty post keyword finds every post, five per page; on the first page 上一页 is
                // disabled.
                string screen = Search(phone, 1, "");
                Assert.Contains("list, 5 items\n  [0] 大家来聊聊周末去哪儿玩", screen);
                Assert.Contains("app bar: 首页 | 上一页 (disabled) | 下一页 | 末页\n", screen);

                Assert.Contains("list, 5 items\n  [0] 学做菜的第一天", phone.Execute("tap 下一页"));
                // 末页 jumps to a page holding one post. 上一页 from there shows the page that 下一页
                // reached, so there are three pages: 5 + 5 + 1 = 11 posts.
                screen = phone.Execute("tap 末页");
                Assert.Contains("list, 1 item\n  [0] 今天的天气真不错", screen);
                Assert.Contains("app bar: 首页 | 上一页 | 下一页 (disabled) | 末页\n", screen);
                Assert.Contains("list, 5 items\n  [0] 学做菜的第一天", phone.Execute("tap 上一页"));
                Assert.Contains("list, 5 items\n  [0] 大家来聊聊周末去哪儿玩", phone.Execute("tap 首页"));
            }
        }

        [Fact]
        public void NoResultShowsMessageEmptyKeywordFindsAllAndKeywordsReachServerIntact()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true, "/SearchView.xaml"))
            {
                // An empty board keyword lists all four boards.
                Assert.Contains("listBox_DiscussionBoards: list, 4 items", Search(phone, 0, ""));

                // Sent raw, "杂&x" would search for "杂" and find 杂谈.
                string screen = Search(phone, 0, "杂&x");
                Assert.Contains("没有找到相关的版块，请尝试不同的关键词", screen);
                Assert.Contains("listBox_DiscussionBoards: list, 0 items", screen);

                // Space, & and + would each change the query if sent raw.
                screen = Search(phone, 1, "a b&c+d");
                Assert.Contains("没有找到相关的帖子，请尝试不同的关键词", screen);
                // The server's paging links repeat the keywords it received.
                Assert.Contains("k=a+b%26c%2Bd&", ((SearchViewModel)phone.CurrentPage.DataContext).NavLinks.FirstPage);
            }
        }

        [Fact]
        public void BoardNameFromTheQueryIsDecodedOnce()
        {
            // Decoding once turns %2B into + and %2520 into %20, so the title shows C++%20 rather
            // than C++ followed by a space.
            using (PhoneDriver phone = PhoneDriver.Start(true, "/SearchView.xaml?item=free&board=C%2B%2B%2520"))
            {
                Assert.Contains("title: 版内搜索 - C++%20", phone.Show());
            }
        }

        [Fact]
        public void ParserReadsBoardsOnlyFromBoardSearchPageAndThreadsFromSecondBlock()
        {
            // One board link; &amp; in the href must come out as a plain &.
            const string boards = "<div class=\"p\"><a href=\"/bbs/list.jsp?item=free&amp;x=1\">杂谈</a></div>";
            // With a nav/index.jsp base URL the parser fills BoardList and leaves the thread list
            // null.
            SearchResultParser parser = new SearchResultParser("http://3g.braterix.cn/nav/index.jsp?k=a");
            parser.Parse(boards);
            Assert.Equal("http://3g.braterix.cn/bbs/list.jsp?item=free&x=1", Assert.Single(parser.BoardList).Link);
            Assert.Null(parser.ArticleThrdList);

            // With a sch.jsp base URL the same HTML gives no board list and an empty, non-null
            // thread list.
            parser = new SearchResultParser("http://3g.braterix.cn/sch/sch.jsp?k=a&t=2");
            parser.Parse(boards);
            Assert.Null(parser.BoardList);
            Assert.Empty(parser.ArticleThrdList);

            parser = new SearchResultParser("http://3g.braterix.cn/sch/sch.jsp?k=a&t=2");
            // The first div.p is skipped, and threads come from paragraphs of the second one. The
            // paragraph inside the nested div is not read, so a single thread results.
            parser.Parse("<div class=\"p\"><p><a href=\"/x\">no</a></p></div><div class=\"p\"><p><a href=\"art.jsp?id=1&amp;p=1\">A &amp; B</a>"
                + "<span>(10/2 bob)</span></p><div><p><a href=\"/y\">nested</a></p></div></div>");
            var thread = Assert.Single(parser.ArticleThrdList);
            Assert.Equal("A & B", thread.Title);
            // A relative href resolves against the base URL's /sch/ folder, and &amp; is decoded
            // in both link and title.
            Assert.Equal("http://3g.braterix.cn/sch/art.jsp?id=1&p=1", thread.Link);
            Assert.Equal("bob", thread.OriginalAuthor);
            // The span text (10/2 bob) gives read count 10, reply count 2 and author bob.
            Assert.Equal(10, thread.ReadCount);
            Assert.Equal(2, thread.ReplyCount);
        }

        [Fact]
        public void PagingLinksComeFromExactLabelsInPagerBlocks()
        {
            // The base URL is page 2, so both first and previous links point to page 1 here.
            SearchResultParser parser = new SearchResultParser("http://3g.braterix.cn/sch/sch.jsp?k=a&t=2&page=2");
            // The bare 下一页 paragraph lies outside any div.pg and is not used. The 下一页 inside the
            // pager has a trailing space, so no label matches exactly.
            parser.Parse("<div class=\"p\"></div><div class=\"p\"></div><p><a href=\"/z\">下一页</a></p>"
                + "<div class=\"pg\"><a href=\"sch.jsp?k=a&amp;page=1\">首页</a> <a href=\"sch.jsp?k=a&amp;page=1\">上一页</a> "
                + "<a href=\"sch.jsp?k=a&amp;page=3\">下一页 </a><span><a href=\"/w\">末页</a></span></div>"
                + "<div class=\"pg\"><a href=\"/sch/sch.jsp?k=a&amp;page=9\">末页</a></div>");
            Assert.Equal("http://3g.braterix.cn/sch/sch.jsp?k=a&page=1", parser.NavLinks.FirstPage);
            Assert.Equal("http://3g.braterix.cn/sch/sch.jsp?k=a&page=1", parser.NavLinks.PrevPage);
            // No exactly labelled 下一页 link exists inside a pager block, so NextPage stays null.
            Assert.Null(parser.NavLinks.NextPage);
            // LastPage comes from the second pager block (page=9), not from the span-wrapped 末页 in
            // the first one.
            Assert.Equal("http://3g.braterix.cn/sch/sch.jsp?k=a&page=9", parser.NavLinks.LastPage);
        }
    }
}
