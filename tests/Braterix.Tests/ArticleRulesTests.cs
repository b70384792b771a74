/*
 * Checks the parsing and address rules that reading a thread depends on, without the phone or the
 * server. Parse wraps a hand-built body, assembled from Posts and from pager links made by A, into
 * a page and runs ArticleParser over it. The facts then compare the resulting ArticleThread's
 * fields with links rebuilt from Art. The other facts cover the post-body parser, the conversion
 * to a WAP address and HistoricalArticleManager's recent list. Every fact builds its own objects,
 * so their order does not matter.
 */
using System.Collections.Generic;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>The rules reading a thread rests on: the article parser's paging and author-only branches, the jump-link template, the reading history.</summary>
    public class ArticleRulesTests
    {
        /// <summary>
        /// The address the parser is told the page came from; the expected absolute links are this
        /// address plus a query, so relative hrefs must be resolved against it.
        /// </summary>
        private const string Art = "http://3g.braterix.cn/bbs/art.jsp?item=free&id=100";

        /// <summary>
        /// Two posts: the first is marked 楼主 (bob, 120 reads, 35 replies, a reply link labelled
        /// 回复(3)), the second is floor 2 (al). The facts expect only the first to count as the
        /// original author, the reply href's &amp;amp; to be decoded, and the link label to be left
        /// out of the content.
        /// </summary>
        private const string Posts = "<div>帖子标题</div>"
            + "<div class=\"lk\">楼主:<a href=\"/my/u.jsp?u=bob\">bob</a><br/>访问:120 回复:35<br/><span>2012-05-01 10:00</span></div>"
            + "<div class=\"sp lk\">正文<br/><a class=\"f12\" href=\"/bbs/reply.jsp?item=free&amp;id=100&amp;f=1\">回复(3)</a></div>"
            + "<div class=\"lk\">2楼:<a href=\"/my/u.jsp?u=al\">al</a><span>2012-05-01 10:05</span></div><div class=\"sp lk\">回帖</div>";

        /// <summary>
        /// The constructor always asks for FullThread, yet an author-only page comes back as
        /// OriginalAuthorOnly, so the mode follows the page or its URL. The title expected is the
        /// first div's text, not the head's 标题.
        /// </summary>
        private static ArticleThread Parse(string url, string body)
        {
            return new ArticleParser(ArticleBrowseMode.FullThread, url).Parse("<html><head><title>标题</title></head><body>" + body + "</body></html>");
        }

        /// <summary>
        /// Escapes every &amp; in the query as &amp;amp;, as real markup does; e.g. A("下一页",
        /// "p=3&amp;idwriter=0") links to ...id=100&amp;amp;p=3&amp;amp;idwriter=0.
        /// </summary>
        private static string A(string text, string query)
        {
            return "<a href=\"/bbs/art.jsp?item=free&amp;id=100&amp;" + query.Replace("&", "&amp;") + "\">" + text + "</a>";
        }

        [Fact]
        public void FullThreadFooterGivesPagesAndTheJumpLinkTemplate()
        {
            // Page 2 of a thread whose 末页 link has p=5, so TotalPages is 5. The jump template
            // swaps only the p value in the next link: p=3&idwriter=0 becomes
            // p={PGNumber}&idwriter=0.
            ArticleThread at = Parse(Art + "&p=2&idwriter=0", "<div class=\"p3\">" + A("只看楼主", "ao=1&p=1") + "</div>" + Posts
                + "<div class=\"pg\">" + A("首页", "p=1&idwriter=0") + A("上一页", "p=1&idwriter=0") + A("下一页", "p=3&idwriter=0") + A("末页", "p=5&idwriter=0") + "</div>");
            Assert.Equal(ArticleBrowseMode.FullThread, at.BrowsingMode);
            Assert.Equal("帖子标题", at.Title);
            Assert.Equal(new[] { "bob", "al" }, new[] { at.ArticleList[0].Author, at.ArticleList[1].Author });
            Assert.True(at.ArticleList[0].IsOriginalAuthor);
            Assert.False(at.ArticleList[1].IsOriginalAuthor);
            Assert.Equal("2012-05-01 10:05", at.ArticleList[1].PublishTime);
            Assert.Equal("http://3g.braterix.cn/bbs/reply.jsp?item=free&id=100&f=1", at.ArticleList[0].LinkToReply);
            Assert.DoesNotContain("回复(3)", at.ArticleList[0].Content);
            Assert.Equal(new[] { 120, 35 }, new[] { at.ReadCount, at.ReplyCount });
            Assert.Equal(new[] { 2, 5 }, new[] { at.CurPageNumber, at.TotalPages });
            Assert.Equal(Art + "&ao=1&p=1", at.LinkToReadOriginalAuthorOnly);
            Assert.Equal(Art + "&p=3&idwriter=0", at.NextPageLink);
            Assert.Equal(Art + "&p={PGNumber}&idwriter=0", at.JumpToPageLink);

            // Last page: no next or last link; the template comes from the previous link (p last), and the page is the last.
            at = Parse(Art + "&p=3&idwriter=0", Posts + "<div class=\"pg\">" + A("首页", "p=1") + A("上一页", "p=2") + "</div>");
            // Here the template is built from the previous link (p=2 becomes p={PGNumber}), and
            // with no last link TotalPages falls back to the current page, 3.
            Assert.Equal(Art + "&p={PGNumber}", at.JumpToPageLink);
            Assert.Equal(new[] { 3, 3 }, new[] { at.CurPageNumber, at.TotalPages });
            Assert.Null(at.NextPageLink);

            // "?p=" as the first parameter: no template, page 1.
            at = Parse("http://3g.braterix.cn/bbs/art.jsp?p=2&id=100", Posts + "<div class=\"pg\"><a href=\"/bbs/art.jsp?p=3&amp;id=100\">下一页</a></div>");
            // With p as the first parameter the page number in the URL (2) is not read, so the
            // page defaults to 1.
            Assert.Null(at.JumpToPageLink);
            Assert.Equal(1, at.CurPageNumber);

            // No pager: a thread of one page, with a bookmark link built from the page URL.
            at = Parse(Art + "&p=1&idwriter=0", Posts);
            Assert.Equal(new[] { 1, 1 }, new[] { at.CurPageNumber, at.TotalPages });
            // The bookmark goes to the collect action with item, id and page copied, plus
            // idwriter=0&key=0&chk=0.
            Assert.Equal("http://3g.braterix.cn/action/bbs_collect.jsp?item=free&id=100&p=1&idwriter=0&key=0&chk=0", at.LinkToBookMark);
        }

        [Fact]
        public void AuthorOnlyPagesTakeTheirLinksFromAroundThePageNumber()
        {
            // The author-only header: a link back to all replies, a latest-reply link pointing at
            // the last page (p=5), and the span with the page text.
            string header = "<div class=\"p3\">" + A("查看所有", "p=1") + " " + A("最新回帖", "ao=1&p=5") + "<span>第2页/共5页</span></div>";
            // The author-only pager is "[2/5]" with links on both sides; those before the brackets
            // become first and previous, those after become next and last.
            ArticleThread at = Parse(Art + "&ao=1&p=2", header + Posts
                + "<div class=\"pg\">" + A("首", "ao=1&p=1") + " " + A("上", "ao=1&p=1") + "[2/5]" + A("下", "ao=1&p=3") + " " + A("末", "ao=1&p=5") + "</div>");
            Assert.Equal(ArticleBrowseMode.OriginalAuthorOnly, at.BrowsingMode);
            Assert.Equal("第2页/共5页", at.PageNumInfo);
            Assert.Equal(Art + "&p=1", at.LinkToReadAllReplies);
            Assert.Equal(new[] { 2, 5 }, new[] { at.CurPageNumber, at.TotalPages });
            Assert.Equal(new[] { Art + "&ao=1&p=1", Art + "&ao=1&p=1", Art + "&ao=1&p=3", Art + "&ao=1&p=5" },
                new[] { at.FirstPageLink, at.PrevPageLink, at.NextPageLink, at.LastPageLink });
            // Author-only pages get no jump template, even though their links carry p.
            Assert.Null(at.JumpToPageLink);
            Assert.Equal("http://3g.braterix.cn/action/bbs_collect.jsp?item=free&id=100&p=2&idwriter=0&key=0&chk=0", at.LinkToBookMark);

            // First page: nothing before the page number, so no previous page.
            at = Parse(Art + "&ao=1&p=1", header + Posts + "<div class=\"pg\">[1/5]" + A("下", "ao=1&p=2") + " " + A("末", "ao=1&p=5") + "</div>");
            Assert.Null(at.PrevPageLink);
            Assert.Equal(Art + "&ao=1&p=2", at.NextPageLink);

            // A single page has no pager: the page numbers and the bookmark still come from the links.
            at = Parse(Art + "&ao=1&p=1", "<div class=\"p3\">" + A("查看所有", "p=1") + " " + A("最新回帖", "ao=1&p=1") + "</div>" + Posts);
            Assert.Equal(new[] { 1, 1 }, new[] { at.CurPageNumber, at.TotalPages });
            Assert.Equal("http://3g.braterix.cn/action/bbs_collect.jsp?item=free&id=100&p=1&idwriter=0&key=0&chk=0", at.LinkToBookMark);
        }

        [Fact]
        public void PostBodyShowsANonBreakingSpaceAsASpace()
        {
            ArticleContentParser content = new ArticleContentParser();
            content.Parse("<div class=\"sp lk\">早上&nbsp;好</div>");
            // &nbsp; must come out as an ordinary space, so the text compares equal to "早上 好".
            Assert.Equal("早上 好", content.Elements[0].Text);
        }

        [Fact]
        public void A3GThreadAddressWithANumericIdConvertsToWap()
        {
            // The board and the numeric id become strItem and idArticle; the extra v=0 is dropped.
            Assert.Equal("http://wap.braterix.cn/PublicWap/PublicRepList.asp?strItem=free&idArticle=100",
                BrateRixUtility.ConvertArticlePageUrl("http://3g.braterix.cn/bbs/art.jsp?item=free&id=100&v=0", BrateRixEndPoint.Mobile_Wap));
        }

        [Fact]
        public void HistoryKeepsTheNewestFiftyThreadsEachOnce()
        {
            // The list is supplied before any entry is added.
            HistoricalArticleManager history = new HistoricalArticleManager { RecentArticles = new List<AbstractArticleThreadInfo>() };
            for (int i = 1; i <= 51; i++)
            {
                // A null third argument records no current page link.
                history.AddArticleToRecentList("帖" + i, "http://3g.braterix.cn/bbs/art.jsp?item=free&id=" + i + "&p=1", null);
            }
            // 51 adds leave 50: the newest (帖51) is at the front and the first one added (帖1) has
            // been dropped.
            Assert.Equal(50, history.RecentArticles.Count);
            Assert.Equal("帖51", history.RecentArticles[0].Title);
            Assert.Equal("帖2", history.RecentArticles[49].Title);

            // Another page of a listed thread moves its one entry to the front, and nothing is dropped.
            history.AddArticleToRecentList("帖10", "http://3g.braterix.cn/bbs/art.jsp?item=free&id=10&p=1&idwriter=0", "http://3g.braterix.cn/bbs/art.jsp?item=free&id=10&p=3");
            // The entry is found by thread, not by the exact URL (here with idwriter=0 added), so
            // the count stays at 50.
            Assert.Equal(50, history.RecentArticles.Count);
            Assert.Equal("帖10", history.RecentArticles[0].Title);
            Assert.Equal("帖2", history.RecentArticles[49].Title);
            Assert.Single(history.RecentArticles, a => a.Title == "帖10");
            // The lookup still matches with different idwriter, key and chk values, and returns
            // the page stored by the last add (p=3).
            Assert.Equal("http://3g.braterix.cn/bbs/art.jsp?item=free&id=10&p=3",
                history.TryGetArticleThread("帖10", "http://3g.braterix.cn/bbs/art.jsp?item=free&id=10&p=1&idwriter=1001&key=k&chk=c").CurrentPageLink);
        }
    }
}
