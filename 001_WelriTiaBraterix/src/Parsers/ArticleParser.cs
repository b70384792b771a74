/*
 * Turns the HTML of one forum thread page into an ArticleThread. Parse loads the markup and
 * collects every div into one flat array in document order. GetHeaderLinks reads that array first
 * and sets the thread's BrowsingMode from its navigation links. ParseArticles then pairs each
 * header div with the body div that follows it. The BrowsingMode just set decides which footer
 * parser reads paging links and page numbers, and the page title is read last. Relative links are
 * resolved against the page URL given to the constructor, and most failures are logged rather than
 * thrown, so a partly filled thread can be returned.
 */
using System;
using WelriTia.Braterix.Models;
using System.Linq;
using HtmlAgilityPack;
using WelriTia.Utility;
using WelriTia.Braterix.ViewModels;
namespace WelriTia.Braterix.Parsers
{
    public class ArticleParser
    {
        /// <summary>
        /// Mode given by the caller; ParseArticleFooter does its work only when this is FullThread,
        /// whatever BrowsingMode is detected from the page.
        /// </summary>
        ArticleBrowseMode browseMode;
        /// <summary>
        /// URL of the page being parsed; relative hrefs are resolved against it, and the page
        /// number and the item and id query values are read from it.
        /// </summary>
        private string _curUrl;

        public string ArticleTitle { get; set; }
        /// <summary>
        /// Result of the most recent Parse call; each call replaces it with a new instance, so the
        /// properties always describe the last page parsed.
        /// </summary>
        public WelriTia.Braterix.Models.ArticleThread ArticleThread { get; set; }
        /// <summary>
        /// Raw HTML passed to the most recent Parse call.
        /// </summary>
        public string OriginalContent { get; set; }

        public ArticleParser(ArticleBrowseMode browseMode, string curPageUrl)
        {
            this.browseMode = browseMode;
            _curUrl = curPageUrl;
        }
       

        public WelriTia.Braterix.Models.ArticleThread Parse(string articleThreadContent)
        {
            OriginalContent = articleThreadContent;

            ArticleThread = new WelriTia.Braterix.Models.ArticleThread();
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(articleThreadContent);
                // A flat list of every div, nested or not, in document order; both scans in
                // ParseArticles treat neighbouring entries as a header and the div after it, so
                // they depend on this order.
                HtmlNode[] nodes = doc.DocumentNode.Descendants("div").ToArray();

                // Must run before the footer choice below, because it is what sets
                // ArticleThread.BrowsingMode from the header links.
                GetHeaderLinks(nodes, ArticleThread);
                ParseArticles(nodes, ArticleThread);
                // If neither mode link was found in the header, BrowsingMode keeps the value a new
                // ArticleThread starts with, which selects the full-thread footer unless that
                // value is OriginalAuthorOnly.
                if (ArticleThread.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly)
                {
                    ParseArticleFooterWithReadOriginalAuthorOnlyMode(doc, ArticleThread);
                }
                else
                {

                    ParseArticleFooter(doc, ArticleThread);
                }


                var title = doc.DocumentNode.Descendants("title").FirstOrDefault();
                if (title != null)
                {
                    this.ArticleTitle = title.InnerText;
                }
            }
            catch (Exception ex)
            {
                // Any exception escaping the steps above, such as a non-numeric count in
                // ParseAccessReplyCount, lands here and skips the remaining steps, so the returned
                // thread may be partly filled.
                Logger.Log(ex.ToString());
            }
            return ArticleThread;
        }

        private void GetHeaderLinks(HtmlNode[] divNodes, ArticleThread at)
        {
            // Only the first div whose class is exactly "p3" is read; a class list such as "p3 x"
            // does not match.
            var divp3 = divNodes.FirstOrDefault(x => x.Attributes != null && x.Attributes["class"] != null && x.Attributes["class"].Value == "p3");
            if (divp3 != null)
            {
                var links = divp3.Descendants("a").Where(x => x.Attributes != null && x.Attributes.Contains("href")).ToArray();
                foreach (var link in links)
                {
                    // A "只看楼主" (original poster only) link means the current page shows the full
                    // thread.
                    if (link.InnerText == "只看楼主")
                    {
                        at.LinkToReadOriginalAuthorOnly = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(link.Attributes["href"].Value));
                        at.BrowsingMode = ArticleBrowseMode.FullThread;
                    }
                    else if (link.InnerText == "最新回帖")
                    {
                        at.LinkToReadNewestReply = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(link.Attributes["href"].Value));
                    }
                    else if (link.InnerText == "查看所有")
                    {
                        at.LinkToReadAllReplies = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(link.Attributes["href"].Value));
                        // A "查看所有" (view all) link means the current page is already filtered to
                        // the original poster; only in this case is the text of the p3 div's first
                        // span child kept as PageNumInfo.
                        at.BrowsingMode = ArticleBrowseMode.OriginalAuthorOnly;
                        var span = divp3.ChildNodes.Where(x => x.Name == "span").FirstOrDefault();
                        if (span != null)
                        {
                            at.PageNumInfo = span.InnerText;
                        }

                    }
                }
            }
        }
        private void ParseArticles(HtmlNode[] divNodes, ArticleThread at)
        {
            //parse thread title
            for (int i = 0; i < divNodes.Length - 1; i++)
            {
                // The title is the div just before the first div whose class is exactly "lk"; if
                // that preceding div has any class, the loop stops with Title unset. Stopping at
                // Length - 1 keeps i + 1 in range.
                HtmlNode divNode = divNodes[i];
                HtmlNode nextNode = divNodes[i + 1];

                if (nextNode.Attributes["class"] != null &&
                   nextNode.Attributes["class"].Value == "lk")
                {
                    if (divNode.Attributes["class"] != null)
                    {
                        break;
                    }
                    at.Title = divNode.InnerText;
                    break;
                }
            }

            // Every header carries the read and reply counts, so they are read from the first one
            // only.
            bool parseReplyCount = true;
            //parse article list
            for (int i = 0; i < divNodes.Length - 1; i++)
            {
                HtmlNode divNode = divNodes[i];
                HtmlNode nextNode = divNodes[i + 1];


                //header 
                if (divNode.Attributes["class"] != null &&
                   divNode.Attributes["class"].Value == "lk" &&
                    nextNode.Attributes["class"] != null &&
                    nextNode.Attributes["class"].Value == "sp lk"
                   )
                {
                    if (parseReplyCount)
                    {
                        //only parse once
                        ParseAccessReplyCount(divNode, at);
                        parseReplyCount = false;
                    }



                    // A div of class "lk" directly followed by one of class "sp lk" is one post,
                    // header then body; other pairs are skipped, and posts are added in page
                    // order.
                    Article article = new Article();
                    ParseArticleHeader(divNode, article);


                    //body
                    ParseArticleBody(nextNode, article);


                    at.ArticleList.Add(article);
                }
            }
        }
        private void ParseAccessReplyCount(HtmlAgilityPack.HtmlNode divNode, ArticleThread at)
        {
            // Looks only at direct text children of the header containing both "访问" (visits) and
            // "回复" (replies); zero or several such nodes leave both counts unset.
            var nodesFoundAccessReplyCount = divNode.ChildNodes.Where(x => x.Name == "#text" && x.InnerText != null && x.InnerText.Contains("访问") && x.InnerText.Contains("回复"))
                .ToArray();
            if (nodesFoundAccessReplyCount != null && nodesFoundAccessReplyCount.Length == 1)
            {
                string formatstring = nodesFoundAccessReplyCount[0].InnerText;
                // Expects exactly two space-separated key:value items, e.g. "访问:120 回复:8" gives
                // ReadCount 120 and ReplyCount 8; any extra space makes more than two parts and
                // nothing is set.
                string[] formatstrArray = formatstring.Split(new char[] { ' ' });
                if (formatstrArray.Length == 2)
                {
                    foreach (var formatitem in formatstrArray)
                    {
                        var keyvalue = formatitem.Split(new char[] { ':' });
                        if (keyvalue.Length == 2 && keyvalue[0] == "访问")
                        {
                            // Convert.ToInt32 throws on a non-numeric value; this method has no
                            // catch, so the exception travels up to Parse.
                            at.ReadCount = Convert.ToInt32(keyvalue[1]);
                        }
                        else if (keyvalue.Length == 2 && keyvalue[0] == "回复")
                        {
                            at.ReplyCount = Convert.ToInt32(keyvalue[1]);
                        }

                    }
                }
            }
        }
        private void ParseArticleHeader(HtmlAgilityPack.HtmlNode headerDivNode, WelriTia.Braterix.Models.Article article)
        {
            try
            {
                // The text before the first colon decides the flag; with no colon, or a colon at
                // position 0, IsOriginalAuthor is left unchanged.
                int separator = headerDivNode.InnerText.IndexOf(":");
                if (separator > 0)
                {
                    var floorStr = headerDivNode.InnerText.Substring(0, separator);
                    // A floor label containing "楼主" (original poster) marks the post as written by
                    // the thread starter.
                    if (floorStr.Contains("楼主"))
                    {
                        article.IsOriginalAuthor = true;
                    }
                    else
                    {
                        article.IsOriginalAuthor = false;
                    }
                }
                // With no author link, such as an anonymous post, Author stays unset.
                var authorLink = headerDivNode.ChildNodes.FirstOrDefault(x => x.Name == "a" && x.Attributes.Contains("href"));
                if (authorLink != null)
                {
                    article.Author = authorLink.InnerText;
                }

                // The publish time is expected in a span that is the header's last child; a header
                // with no child nodes makes Last throw, which is logged below while the fields
                // already set are kept.
                var publishTime = headerDivNode.ChildNodes.Last();
                if (publishTime.Name == "span")
                {
                    article.PublishTime = publishTime.InnerText;
                }

            }
            catch (System.Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }
        private void ParseArticleBody(HtmlAgilityPack.HtmlNode bodyDivNode, WelriTia.Braterix.Models.Article article)
        {

            try
            {
                // Only direct child anchors of class "f12" whose text starts with "回复" (reply)
                // qualify, and only the first of them is used.
                var linksToReply =
                   bodyDivNode.ChildNodes.Where(x => x.Name == "a" && x.Attributes.Contains("class") && x.Attributes["class"].Value == "f12" && x.InnerText.StartsWith("回复")).ToArray();
                HtmlNode linkToReply = null;
                if (linksToReply != null && linksToReply.Length > 0)
                {
                    linkToReply = linksToReply[0];
                }

                int linktoReplyStartPos = -1;
                if (linkToReply != null && linkToReply.Attributes.Contains("href"))
                {
                    article.LinkToReply =_curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(linkToReply.Attributes["href"].Value));
                    // Position of the reply link's markup within the body's markup, or -1 when its
                    // serialized form is not found there.
                    linktoReplyStartPos = bodyDivNode.OuterHtml.IndexOf(linkToReply.OuterHtml);
                }
                if (linktoReplyStartPos > 0)
                {
                    // For example "<div>text<a ...>回复(23)</a></div>" becomes "<div>text</div>":
                    // everything before the link is kept and the outer div is closed by hand. A
                    // position of 0 or -1 keeps the whole body.
                    article.Content = bodyDivNode.OuterHtml.Substring(0, linktoReplyStartPos) + "</div>";   //remove link to reply/回复(23)
                }
                else
                {
                    article.Content = bodyDivNode.OuterHtml;
                }

            }
            catch (System.Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private void ParseArticleFooter(HtmlAgilityPack.HtmlDocument doc, ArticleThread at)
        {
            try
            {
                // Runs only for the FullThread mode passed to the constructor; in any other mode
                // no paging fields or bookmark are set here.
                if (browseMode == ArticleBrowseMode.FullThread)
                {
                    //获取首页地址, 上页地址等
                    var pagediv = doc.DocumentNode.Descendants("div").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "pg").FirstOrDefault();
                    if (pagediv != null)
                    {
                        var links = pagediv.Descendants("a").Where(x => x.Attributes.Contains("href")).ToArray();
                        foreach (var link in links)
                        {
                            // Link texts are matched exactly: 首页 first, 下一页 next, 上一页 previous and
                            // 末页 last page; any other link is ignored.
                            switch (link.InnerText)
                            {
                                case "首页":
                                    at.FirstPageLink = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(link.Attributes["href"].Value));
                                    break;
                                case "下一页":
                                    at.NextPageLink = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(link.Attributes["href"].Value));
                                    break;
                                case "上一页":
                                    at.PrevPageLink = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(link.Attributes["href"].Value));
                                    break;
                                case "末页":
                                    at.LastPageLink = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(link.Attributes["href"].Value));
                                    break;
                                default:
                                    break;
                            }
                        }
                        // The next-page link is preferred; on the last page only the previous-page
                        // link exists. Either carries a page query that can be turned into a
                        // template.
                        var validLink = string.IsNullOrEmpty(at.NextPageLink) ? at.PrevPageLink : at.NextPageLink;

                        //jump-to link
                        //参考url: http://www.braterix.cn/techforum/content/itarticle/1/7442884.shtml?p=11
                        string jumpToPageLink = null;
                        if (!String.IsNullOrEmpty(validLink))
                        {
                            var rep = "&p=";
                            // E.g. a link ending "id=7&p=3&x=1" becomes "id=7&p={PGNumber}&x=1";
                            // with no later "&", everything after "&p=" is replaced by the
                            // placeholder, and with no "&p=" at all JumpToPageLink stays null.
                            int pageQueryPos = validLink.IndexOf(rep);
                            if (pageQueryPos > 0)
                            {
                                int TermPos = validLink.IndexOf("&", pageQueryPos + 3);
                                if (TermPos > 0)
                                {
                                    jumpToPageLink = validLink.Substring(0, pageQueryPos) + rep + "{PGNumber}" + validLink.Substring(TermPos, (validLink.Length - TermPos));
                                }
                                else
                                {
                                    jumpToPageLink = validLink.Substring(0, pageQueryPos) + rep + "{PGNumber}";
                                }
                            }
                        }

                        at.JumpToPageLink = jumpToPageLink;

                        // With no last-page link the current page is taken as the last, so
                        // TotalPages equals CurPageNumber.
                        at.CurPageNumber = GetPageNumberFromLink(_curUrl);
                        if (at.LastPageLink != null)
                        {
                            at.TotalPages = GetPageNumberFromLink(at.LastPageLink);

                        }
                        else
                        {
                            at.TotalPages = at.CurPageNumber;
                        }

                    }
                    else
                    {
                        // A page without a "pg" paging div is treated as a single-page thread.
                        at.CurPageNumber = 1;
                        at.TotalPages = 1;
                    }


                    //get bookmark
                    var bookmark = doc.DocumentNode.Descendants("a").Where(x => x.InnerText == "收藏本贴").FirstOrDefault();
                    if (bookmark != null)
                    {
                        at.LinkToBookMark = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(bookmark.Attributes["href"].Value));
                    }
                    else
                    {
                        at.LinkToBookMark = BuildBookMarkLink(at.CurPageNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// 从url上获取当前处在第几页
        /// url例子: http://www.braterix.cn/new/publicforum/Content.asp?idWriter=0&Key=0&strItem=bj&strPageNo=326&idArticle=46227943&flag=undefined
        /// 或者tianya.cn/publicforum/content/bj/1/30587146.shtml?p=369
        /// </summary>
        private int GetPageNumberFromLink(string link)
        {
            // Default page number, also returned when the extracted text is null or empty or the
            // conversion fails.
            int PageNumber = 1;
            try
            {
                // Uses the two-marker Substring extension from WelriTia.Utility with "&p=" and "&"
                // as the markers.
                string strPageNo = link.Substring("&p=", "&");
                if (!String.IsNullOrEmpty(strPageNo))
                {
                    PageNumber = Convert.ToInt32(strPageNo);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
            return PageNumber;
        }


        /// <summary>
        /// pharse "next page", "last page"
        /// currently braterix only supports "first page", "last page" link in this mode
        /// 
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="at"></param>
        private void ParseArticleFooterWithReadOriginalAuthorOnlyMode(HtmlDocument doc, ArticleThread at)
        {
            try
            {
                // Also checks the BrowsingMode set by GetHeaderLinks, so without a "查看所有" link on
                // the page this returns at once.
                if (at.BrowsingMode != ArticleBrowseMode.OriginalAuthorOnly)
                {
                    return;
                }
                //首  页  上页既  ,共20页,第1页
                //we need to consider mulitple languages
                var pagediv = doc.DocumentNode.Descendants("div").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "pg").FirstOrDefault();
                if (pagediv != null)
                {
                    for (int i = 0; i < pagediv.ChildNodes.Count; i++)
                    {
                        var node = pagediv.ChildNodes[i];
                        //page link starts with "["
                        var pre_node = (i == 0) ? null : pagediv.ChildNodes[i - 1];
                        var next_node = (i == pagediv.ChildNodes.Count - 1) ? null : pagediv.ChildNodes[i + 1];
                        // A link just before a text node containing both "[" and "]" is the
                        // previous-page link, and one just after such a node is the next-page
                        // link; in the sequence link, "[3]", link the first is previous and the
                        // second next. One link can set several fields.
                        if (node.Name == ("a") && node.Attributes.Contains("href"))
                        {
                            // "首" (first) and "末" (last) are matched exactly.
                            if (node.InnerText == "首")
                            {
                                at.FirstPageLink = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(node.Attributes["href"].Value)); ;
                            }
                            else if (node.InnerText == "末")
                            {
                                at.LastPageLink = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(node.Attributes["href"].Value)); ;
                            }
                            if (next_node != null && next_node.Name == "#text" && next_node.InnerText.Contains("[") && next_node.InnerText.Contains("]"))
                            {
                                at.PrevPageLink = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(node.Attributes["href"].Value)); ;
                            }
                            if (pre_node != null && pre_node.Name == "#text" && pre_node.InnerText.Contains("[") && pre_node.InnerText.Contains("]"))
                            {
                                at.NextPageLink = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(node.Attributes["href"].Value)); ;
                            }
                        }

                    }

                }

                //set page number
                int pageNumber, totalPages;
                // Page numbers come from the "p" query value of the current URL and of the
                // newest-reply link; int.TryParse leaves 0 when a value is missing or not numeric.
                string pageNumberStr = WelriTia.Utility.Utilities.GetQueryParameter(_curUrl, "p");
                int.TryParse(pageNumberStr, out pageNumber);
                at.CurPageNumber = pageNumber;
                string totalPageStr = WelriTia.Utility.Utilities.GetQueryParameter(at.LinkToReadNewestReply, "p");
                int.TryParse(totalPageStr, out totalPages);
                at.TotalPages = totalPages;

                //get bookmark
                at.LinkToBookMark = this.BuildBookMarkLink(at.CurPageNumber);


            }
            catch (System.Exception ex)
            {

                Logger.Log(ex.ToString());
            }
        }
        /// <summary>
        /// Combines the item and id query values of the current URL with the page number and
        /// resolves the result against the current URL; any exception leaves the empty string.
        /// </summary>
        private string BuildBookMarkLink(int PageNumber)
        {
            string link = "";
            try
            {
                string item = WelriTia.Utility.Utilities.GetQueryParameter(_curUrl, "item");
                string id = WelriTia.Utility.Utilities.GetQueryParameter(_curUrl, "id");
                // The separators are written as "&amp;" and decoded before use, like the links
                // taken from page markup.
                string temp = string.Format("../action/bbs_collect.jsp?item={0}&amp;id={1}&amp;p={2}&amp;idwriter=0&amp;key=0&amp;chk=0", item, id, PageNumber);
                link = _curUrl.ApplyRelativeurl(System.Net.HttpUtility.HtmlDecode(temp));
            }
            catch (System.Exception)
            {

            }
            return link;
        }
    }
}
