/*
 * Checks the parsing and request rules that forum browsing rests on, with no phone involved. The
 * 3G and WAP focus parsers and the board list parser get inline HTML, and the tests read back
 * their grouped lists, links and thread fields. The queue tests go through the
 * WebRequestManager.Instance singleton, which the whole "app" collection shares. Their callbacks
 * arrive on other threads, so the tests poll or wait on an event. The last test covers the URL
 * helpers and the Store file listing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>The rules forum browsing rests on: the focus parsers' branches, board paging links, the request queue.</summary>
    [Collection("app")]
    public class BrowseRuleTests
    {
        /// <summary>
        /// Flattens the grouped result into "Key: Title Link, ... | ...", so one assertion compares
        /// a whole parse, group order and item order included.
        /// </summary>
        private static string Groups(MainPageParser parser)
        {
            return string.Join(" | ", parser.ArticleListByCategory.Select(g => g.Key + ": " + string.Join(", ", g.Select(a => a.Title + " " + a.Link))));
        }

        [Fact]
        public void FocusParsersReadTheFrontPageLayoutForMainAndTheSectionLayoutOtherwise()
        {
            // Front-page layout: a p1 div that holds the forum link, p3 divs that name groups, and
            // p divs of links. The expected result keeps only the art.jsp links: the list2.jsp
            // link is dropped. The first p block, which has no p3 above it, is grouped under 热点推荐.
            string front = "<div class=\"p1\"><a href=\"/bbs/list.jsp?nav=fm\">社区</a></div><div class=\"p\"><a href=\"/bbs/art.jsp?id=1\">热帖</a><a href=\"list2.jsp\">讨论</a></div>"
                + "<div class=\"p3\"><a href=\"/nav/sub.jsp?c=1\">社会民生</a></div><div class=\"p\"><a href=\"bbs/art.jsp?id=2&amp;p=1\">帖二</a></div>";
            // Section layout: p3 paragraphs are the headings. A heading with links inside ("日期:")
            // is named by its text before the links, and the 更多 link to list.jsp is not taken as
            // an article.
            string section = "<p class=\"p3\">杂谈</p><div class=\"p\"><a href=\"/bbs/art.jsp?id=3\">帖三</a> <a href=\"/bbs/list.jsp?item=free\">更多</a></div>"
                + "<p class=\"p3\">日期: <a href=\"list.jsp?days=1\">今天</a> <a href=\"list.jsp?days=3\">最近3天</a>\n</p><div class=\"p\"><a href=\"/bbs/art.jsp?id=4\">帖四</a></div>";
            MainPage3GParser parser = new MainPage3GParser("http://3g.braterix.cn/index.jsp?idwriter=0");
            parser.Parse(front, FocusCategory.Main);
            Assert.Equal("热点推荐: 热帖 http://3g.braterix.cn/bbs/art.jsp?id=1 | 社会民生: 帖二 http://3g.braterix.cn/bbs/art.jsp?id=2&p=1", Groups(parser));
            // Link_Forum keeps the href as written, with no host added.
            Assert.Equal("/bbs/list.jsp?nav=fm", parser.Link_Forum);
            parser.Parse(section, FocusCategory.Social);
            Assert.Equal("杂谈: 帖三 http://3g.braterix.cn/bbs/art.jsp?id=3 | 日期:: 帖四 http://3g.braterix.cn/bbs/art.jsp?id=4", Groups(parser));
            // Front-page HTML read as Social yields no groups, so the category picks the layout.
            // The groups from the previous parse are gone too, so each Parse replaces the list
            // rather than adding to it.
            parser.Parse(front, FocusCategory.Social);
            Assert.Empty(parser.ArticleListByCategory);

            // WAP layout: 【...】 markers name the groups, whether the name is plain text or link
            // text. The /bbs/ links outside the publicwap pages are left out.
            string wapFront = "<p><a href=\"/bbs/news.asp\">社会</a><br/>【热点推荐】<br/><a href=\"/publicwap/publiccontent.asp?idArticle=1\">热帖</a><br/>"
                + "【<a href=\"/\">社会民生</a>】<br/><a href=\"publicwap/publiccontent.asp?idArticle=2\">帖二</a><a href=\"/bbs/x.asp\">别的</a></p>";
            MainPageWAPParser wap = new MainPageWAPParser("http://wap.braterix.cn/");
            wap.Parse(wapFront, FocusCategory.Main);
            Assert.Equal("热点推荐: 热帖 http://wap.braterix.cn/publicwap/publiccontent.asp?idArticle=1 | 社会民生: 帖二 http://wap.braterix.cn/publicwap/publiccontent.asp?idArticle=2", Groups(wap));
            // With a section URL, the link before the first 【】 marker (头) belongs to no group and
            // is dropped.
            wap = new MainPageWAPParser("http://wap.braterix.cn/bbs/news.asp");
            wap.Parse("<p><a href=\"/publicwap/publiccontent.asp?idArticle=9\">头</a>【杂谈】<br/><a href=\"/publicwap/publiccontent.asp?idArticle=3\">帖三</a></p>", FocusCategory.Social);
            Assert.Equal("杂谈: 帖三 http://wap.braterix.cn/publicwap/publiccontent.asp?idArticle=3", Groups(wap));
        }

        [Fact]
        public void BoardPageGivesThreadsCountsAndOnlyTheExistingPagingLinks()
        {
            // Board page: a p3 compose link, one p per thread with an optional "(reads/replies
            // author)" span, and an lk div of paging links around "2/3页".
            string page = "<div class=\"p3\"><a href=\"/bbs/compose.jsp?item=free&amp;k=1\">发帖</a></div><div class=\"p\">"
                + "<p><a href=\"art.jsp?id=1&amp;p=1\">帖一</a><span>(120/5 alice)</span></p><p><a href=\"art.jsp?id=2\">帖二</a></p></div>"
                + "<div class=\"lk\"><a href=\"list.jsp?item=free&amp;page=1\">首页</a> <a href=\"list.jsp?item=free&amp;page=1\">上一页</a> 2/3页 "
                + "<a href=\"list.jsp?item=free&amp;page=3\">下一页</a> <a href=\"list.jsp?item=free&amp;page=3\">末页</a></div>";
            ArticleListParser parser = new ArticleListParser("http://3g.braterix.cn/bbs/list.jsp?item=free&page=2");
            parser.Parse(page);
            Assert.Equal("http://3g.braterix.cn/bbs/list.jsp?item=free&page=1", parser.FirstPageLink);
            Assert.Equal("http://3g.braterix.cn/bbs/list.jsp?item=free&page=1", parser.PrevPageLink);
            Assert.Equal("http://3g.braterix.cn/bbs/list.jsp?item=free&page=3", parser.NextPageLink);
            Assert.Equal("http://3g.braterix.cn/bbs/compose.jsp?item=free&k=1", parser.ComposeNewPostLink);
            ArticleThreadInfo first = parser.ArticleThrdList[0];
            // The span "(120/5 alice)" splits into 120 reads, 5 replies and the author.
            Assert.Equal(new object[] { "帖一", "http://3g.braterix.cn/bbs/art.jsp?id=1&p=1", "alice", 120, 5 },
                new object[] { first.Title, first.Link, first.OriginalAuthor, first.ReadCount, first.ReplyCount });
            // A thread with no span gets a null author and zero counts, not an error.
            Assert.Equal(new object[] { "帖二", null, 0 }, new object[] { parser.ArticleThrdList[1].Title, parser.ArticleThrdList[1].OriginalAuthor, parser.ArticleThrdList[1].ReadCount });

            parser = new ArticleListParser("http://3g.braterix.cn/bbs/list.jsp?item=free&page=3");
            // Last page: there is no 下一页 link, so NextPageLink is null, and there is no p3 block,
            // so ComposeNewPostLink is null too.
            parser.Parse("<div class=\"p\"></div><div class=\"lk\"><a href=\"list.jsp?page=1\">首页</a> <a href=\"list.jsp?page=2\">上一页</a> 3/3页 <a href=\"list.jsp?page=3\">末页</a></div>");
            Assert.Equal("http://3g.braterix.cn/bbs/list.jsp?page=2", parser.PrevPageLink);
            Assert.Null(parser.NextPageLink);
            Assert.Null(parser.ComposeNewPostLink);
        }

        [Fact]
        public void RequestThatCannotStartOrWasCancelledWhileQueuedFreesTheQueue()
        {
            // Guarded by a lock because the callbacks run off the test thread.
            List<string> done = new List<string>();
            WebRequestCallback report = request =>
            {
                lock (done)
                {
                    // A null Response counts as a failure, so each entry records both the URL and
                    // its outcome.
                    done.Add(request.RequestData.Url + (request.ResponseData.Response == null ? " failed" : " ok"));
                }
            };
            string board = "http://3g.braterix.cn/bbs/list.jsp?item=free";
            WebRequestManager.Instance.QueueRequest(report, new HttpRequestData(board + "&n=1"), WebRequestPriority.Medium);
            WebRequestHelper cancelled = WebRequestManager.Instance.QueueRequest(report, new HttpRequestData(board + "&n=2"), WebRequestPriority.Medium);
            // Cancelled while still queued: the expected list has no n=2 entry, so its callback
            // never runs.
            cancelled.Cancel();
            // A relative URL cannot start. It is reported once as failed, and the queue still goes
            // on to n=4.
            WebRequestManager.Instance.QueueRequest(report, new HttpRequestData("/bbs/list.jsp?item=free"), WebRequestPriority.Medium);
            WebRequestManager.Instance.QueueRequest(report, new HttpRequestData(board + "&n=4"), WebRequestPriority.Medium);
            // Waits at most 100 × 100 ms, about 10 s, for the three callbacks. The exact expected
            // order shows these Medium requests finishing in queue order.
            for (int i = 0; i < 100 && done.Count < 3; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(new[] { board + "&n=1 ok", "/bbs/list.jsp?item=free failed", board + "&n=4 ok" }, done);
        }

        [Fact]
        public void HighestRequestStillRunningLeavesTheQueueFree()
        {
            // Port 0 takes a free port. The listener never accepts or answers, so a request to it
            // stays pending.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // The default proxy is cleared around this one queue call so the loopback request is
            // not sent through a proxy, then put back for the later requests.
            IWebProxy server = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = null;
            WebRequestHelper picture = WebRequestManager.Instance.QueueRequest(request => { }, new HttpRequestData("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/big.jpg"), WebRequestPriority.Highest);
            WebRequest.DefaultWebProxy = server;
            try
            {
                ManualResetEvent listed = new ManualResetEvent(false);
                // The Medium request must complete within 10 s while the Highest one is still
                // pending, so a stalled Highest request does not block the queue.
                WebRequestManager.Instance.QueueRequest(request => listed.Set(), new HttpRequestData("http://3g.braterix.cn/bbs/list.jsp?item=free"), WebRequestPriority.Medium);
                Assert.True(listed.WaitOne(10000));
            }
            finally
            {
                // Cancelled in finally so the stalled request does not linger in the shared
                // singleton for later tests.
                WebRequestManager.Instance.CancelRequest(picture);
                silent.Stop();
            }
        }

        [Fact]
        public void UrlHelpersKeepTheQueryAndSecureLinks()
        {
            // An existing parameter is replaced in place, not appended a second time.
            Assert.Equal("http://h/art.jsp?p=2", Utilities.SetQueryParameter("http://h/art.jsp?p=1", "p", "2"));
            // An absolute https link comes back unchanged from both helpers rather than being
            // joined to the http base.
            Assert.Equal("https://s/a.jpg", Utilities.GetFullUrl("http://h", "https://s/a.jpg"));
            Assert.Equal("https://s/a.jpg", Utilities.ComposeFullUrl("http://h/", "https://s/a.jpg"));
            // A file written through Store shows up when GetFileNames is given an empty folder and
            // the prefix "page".
            Store.Write("page12.txt", "x");
            Assert.Contains("page12.txt", Utilities.GetFileNames("", "page"));
        }
    }
}
