/*
 * Turns the HTML of a mobile Weibo page into a list of WeiBoDocument objects and a NavigationLinks
 * record. Construct the parser with the URL the page came from, then call Parse. Parse loads the
 * markup with HtmlAgilityPack and selects every div whose class is exactly "lk". It hands each one
 * to ParseSingleWeiBoDocument, which also calls ParseSingleWeiBoDocumentOriginalPostReference, and
 * then reads the "pg" div for paging links. Relative hrefs are resolved against the stored URL.
 * Exceptions are logged or dropped at each level rather than rethrown, so results can be partial,
 * and both properties stay null until Parse reaches the lines that assign them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.Windows.Resources;
using WelriTia.Utility;
using WelriTia.Braterix.ViewModels;
using System.Windows;

namespace WelriTia.Braterix.WeiBo
{
    public class WeiboMyPageParser
    {
        #region Properties

        /// <summary>
        /// One entry per matched "lk" block, in document order; Parse replaces the list with a new
        /// one each time it runs.
        /// </summary>
        public List<WeiBoDocument> WeiBoDocumentList
        {
            get;
            set;
        }

        /// <summary>
        /// CurPage always holds the constructor URL; the other page links are set only when the
        /// matching anchor is found.
        /// </summary>
        public NavigationLinks NavLinks { get; set; }

        #endregion

        #region Public Functions

        /// <summary>
        /// Constructor of the parser
        /// </summary>
        /// <param name="curPageUrl"></param>
        public WeiboMyPageParser(string curPageUrl)
        {
            // Kept as the base for every ApplyRelativeurl call and copied into NavLinks.CurPage,
            // so it must be the address the parsed HTML was loaded from.
            _curUrl = curPageUrl;
        }

        /// <summary>
        /// Parse the HTML content
        /// </summary>
        /// <param name="content"></param>
        public void Parse(string content)
        {
            // Any exception here is logged and swallowed, so the caller sees only whatever was
            // assigned before the failure.
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);

                // Materialised once and used only for the "lk" filter; ParseNavigationLinks
                // queries the document again itself.
                var divNodes = doc.DocumentNode.Descendants("div").ToArray();

                //------------------------------------------------------------------------
                // To parse weibo documens
                // Document node is in this format:
                // 
                // <div class="lk">
                // ............Other stuff.......
                // . <a href="../user/info.php?uid={uid}">{user}</a>
                // . <br />
                // . <span class="gray">[<a href="../message/reply?act={id}&go=2">回复</a>]来自<a href="...">...</a></span>
                // . <br />
                // . <span class="gray">05月28日 21:28  .  <a href="http://m.weibo.cn/{uid}/{id}">原文转发(96)</a>
                // . |  <a href="http://m.weibo.cn/repost/{id}">转发(3)</a> 
                // . |  <a href="http://m.weibo.cn/comment/{id}">评论(6)</a> 
                // . |  <a href="../attention/add?uid={uid}&rl=1">收藏</a></span>
                // . <br />
                // .......Other stuff............
                // </div>
                //------------------------------------------------------------------------
                this.WeiBoDocumentList = new List<WeiBoDocument>();

                // The class value must equal "lk" exactly, so a div whose class attribute lists
                // several classes, such as "lk c", is not matched.
                HtmlNode[] wbNodes = (from x in divNodes
                                      where x.Attributes.Contains("class") && x.Attributes["class"].Value == "lk"
                                      select x).ToArray();
                // The list must be created before this call, because ParseWeiboDocuments only adds
                // to WeiBoDocumentList and never creates it.
                ParseWeiboDocuments(wbNodes);

                //------------------------------------------------------------------------
                // To parse page navigation links
                // Document node is in this format:
                // 
                // <div class="pg">
                // <a href="http://m.weibo.cn/u/{uid}?rl=1">首页</a>
                // <a href="http://m.weibo.cn/u/{uid}?pagelimit=10&page=1">上一页</a>[<a href="http://m.weibo.cn/u/{uid}?pagelimit=10&page=4">4</a>]<a href="http://m.weibo.cn/u/{uid}?pagelimit=10&page=6">6</a>/8页<a href="http://m.weibo.cn/u/{uid}?pagelimit=10&page=7">下一页</a>
                // <input type="text" name="page" size="2" value="5"/><input type="submit" value="跳页" />
                // </div>
                //------------------------------------------------------------------------
                this.NavLinks = new NavigationLinks();
                // NavLinks must exist before ParseNavigationLinks runs, since that method writes
                // into its properties without creating it.
                this.NavLinks.CurPage = _curUrl;
                ParseNavigationLinks(doc);
            }
            catch (Exception ex)
            {
                // Not rethrown: a failure shows up only as a null or partly filled property.
                Logger.Log(ex.ToString());
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Parse weibo documents from HTML
        /// </summary>
        /// <param name="docNodes"></param>
        private void ParseWeiboDocuments(HtmlNode[] docNodes)
        {

            // ParseSingleWeiBoDocument catches its own errors, so this handler mainly covers a
            // null list; any exception here is dropped without logging.
            try
            {
                if (docNodes == null)
                    return;

                foreach (var pItem in docNodes)
                {
                    // The helper always returns an object, even a partly filled one, so each block
                    // adds exactly one entry unless an exception leaves this loop.
                    var doc = ParseSingleWeiBoDocument(pItem);
                    this.WeiBoDocumentList.Add(doc);
                }
            }
            catch (Exception ex)
            {
            }

        }
        /// <summary>
        /// Parse a single weibo document from HTML
        /// </summary>
        /// <param name="docNodes"></param>
        private WeiBoDocument ParseSingleWeiBoDocument(HtmlNode docNode)
        {
            // Created outside the try so that fields set before an exception are kept and
            // returned.
            WeiBoDocument doc = new WeiBoDocument();

            try
            {
                //----------------------------------------------------------------------
                // To parse user name
                //----------------------------------------------------------------------
                var authorNode = (from x in docNode.Descendants("a")
                                  where x.Attributes.Contains("href") && x.Attributes["href"].Value.StartsWith("../user/info")
                                  select x).FirstOrDefault();
                // The author is the text of the first anchor whose href starts with
                // "../user/info", or an empty string if there is none.
                doc.Author = (authorNode != null) ? authorNode.InnerText : "";


                //----------------------------------------------------------------------
                // To parse source signature
                //----------------------------------------------------------------------
                var sourceSigNode = (from x in docNode.Descendants("span")
                                     where x.Attributes != null && x.Attributes.Contains("class")
                                     && x.Attributes["class"].Value == "gray" && x.InnerText.Contains("来自")
                                     select x).FirstOrDefault();
                // The source line is the first span with class "gray" whose text contains the
                // marker literal in the query above; its presence decides how the body is read.
                if (sourceSigNode != null)
                {
                    doc.SourceSignature = sourceSigNode.InnerText;

                    string docContent = "";
                    // Everything between the author link and the source line is the post body,
                    // including the text of inline elements. If there is no author link, the body
                    // starts at the first node of the block.
                    for (HtmlNode nextNode = (authorNode != null) ? authorNode.NextSibling : docNode.FirstChild; nextNode != null && nextNode != sourceSigNode; nextNode = nextNode.NextSibling)
                    {
                        // InnerText flattens nested tags, so link text and inline markup are
                        // included in the body. Entities are still encoded at this point.
                        docContent += nextNode.InnerText;
                    }
                    // Decoded once, after concatenation, so an entity split across sibling nodes
                    // is still decoded correctly.
                    doc.Content = System.Net.HttpUtility.HtmlDecode(docContent);
                }
                else
                {
                    // Without a source line, only the single node after the author link (or the
                    // block's first child) counts as the body, and only if it is a text node.
                    var nextNode = (authorNode != null) ? authorNode.NextSibling : docNode.FirstChild;
                    doc.Content = (nextNode.NodeType == HtmlNodeType.Text) ? nextNode.InnerText : "";
                }

                //----------------------------------------------------------------------
                // To parse reprint content
                //----------------------------------------------------------------------
                ParseSingleWeiBoDocumentOriginalPostReference(docNode, doc);

                //----------------------------------------------------------------------
                // To parse Weibo Image
                //----------------------------------------------------------------------
                doc.ImageList = new List<WeiBoImage>();

                // All img elements in the block are considered, including those nested inside the
                // forwarded-post section.
                var imgNodes = docNode.Descendants("img").ToArray();
                foreach (var pItem in imgNodes)
                {
                    // Images with class "emot-pic" are skipped and never reach ImageList.
                    bool isEmotImg = pItem.Attributes != null && pItem.Attributes.Contains("class") && pItem.Attributes["class"].Value == "emot-pic";
                    if (isEmotImg)
                        continue;
                    if (pItem.Attributes != null && pItem.Attributes.Contains("src"))
                    {
                        string link = pItem.Attributes["src"].Value;

                        string oriImgSrc = "";
                        HtmlNode siblingNode = pItem.NextSibling;
                        // The full-size link is taken only from an anchor immediately following
                        // the image whose text contains the literal in this condition; otherwise
                        // OriginalLink stays empty.
                        if (siblingNode != null && siblingNode.Name == "a" && siblingNode.InnerText.Contains("原图") && siblingNode.Attributes.Contains("href"))
                            oriImgSrc = siblingNode.Attributes["href"].Value;

                        var weiboImg = new WeiBoImage() { Link = link, OriginalLink = oriImgSrc };
                        doc.ImageList.Add(weiboImg);
                    }
                }

                //----------------------------------------------------------------------
                // To parse forwarding link and counting
                //----------------------------------------------------------------------
                {
                    // Excluding anchors that also contain the original-post literal skips the
                    // "原文转发(96)" link in the sample layout, so the first match there is the
                    // "转发(3)" link.
                    var forwNode = (from x in docNode.Descendants("a")
                                    where x.InnerText.Contains("转发") && !x.InnerText.Contains("原文")
                                    select x).FirstOrDefault();

                    if (forwNode != null)
                    {
                        // Convert.ToInt32 throws on non-numeric text. That jumps to the catch
                        // below and leaves the forward link, review and bookmark fields unset.
                        doc.ForwardCount = Convert.ToInt32(forwNode.InnerText.Substring("(", ")"));

                        // Read with the indexer and no Contains check, unlike the image and paging
                        // code.
                        string forwLink = forwNode.Attributes["href"].Value;
                        // Hrefs may be relative, such as "../attention/...", and may contain
                        // "&amp;". They are decoded first and then resolved against the URL this
                        // page was loaded from.
                        doc.ForwardLink = Utilities.ApplyRelativeurl(_curUrl, System.Net.HttpUtility.HtmlDecode(forwLink));
                    }
                }

                //----------------------------------------------------------------------
                // To parse reviews link and counting
                //----------------------------------------------------------------------
                {
                    // Uses the same selection rule as the forward link, with the review literal in
                    // place of the forward literal.
                    var revNode = (from x in docNode.Descendants("a")
                                   where x.InnerText.Contains("评论") && !x.InnerText.Contains("原文")
                                   select x).FirstOrDefault();
                    if (revNode != null)
                    {
                        // A parse failure here also ends the method early, leaving the review link
                        // and bookmark unset.
                        doc.ReviewCount = Convert.ToInt32(revNode.InnerText.Substring("(", ")"));

                        string revLink = revNode.Attributes["href"].Value;
                        doc.ReviewsPageLink = Utilities.ApplyRelativeurl(_curUrl, System.Net.HttpUtility.HtmlDecode(revLink));
                    }
                }

                //----------------------------------------------------------------------
                // To parse link to bookmark
                //----------------------------------------------------------------------
                {
                    // The first anchor containing the bookmark literal is taken.
                    var favorNode = (from x in docNode.Descendants("a")
                                     where x.InnerText.Contains("收藏")
                                     select x).FirstOrDefault();
                    if (favorNode != null)
                    {
                        // Stored exactly as written in the page. Unlike the forward and review
                        // links, it is neither HTML-decoded nor resolved against _curUrl.
                        doc.LinkToBookmark = favorNode.Attributes["href"].Value;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged, and the partly filled document is still returned below.
                Logger.Log(ex.ToString());
            }

            return doc;
        }

        /// <summary>
        /// To parse navigation links
        /// </summary>
        /// <param name="doc"></param>
        private void ParseNavigationLinks(HtmlDocument doc)
        {
            try
            {
                // Only the first div whose class is exactly "pg" is read; if there is none, every
                // NavLinks field except CurPage stays unset.
                var pageNode = (from x in doc.DocumentNode.Descendants("div")
                                where x.Attributes != null && x.Attributes.Contains("class")
                                && x.Attributes["class"].Value == "pg"
                                select x).FirstOrDefault();

                if (pageNode != null)
                {
                    // Each of the four links is looked up on its own, so a missing anchor leaves
                    // only its own property unset.
                    var firstLink = (from x in pageNode.Descendants("a")
                                     where x.InnerText.Contains("首页")
                                     select x).FirstOrDefault();
                    if (firstLink != null)
                    {
                        if (firstLink.Attributes.Contains("href"))
                        {
                            string p = firstLink.Attributes["href"].Value;
                            // Decoding turns "&amp;" into "&" before resolving, so query strings
                            // such as "pagelimit=10&page=1" come out intact.
                            this.NavLinks.FirstPage = Utilities.ApplyRelativeurl(_curUrl, System.Net.HttpUtility.HtmlDecode(p));
                        }
                    }

                    // The variable name is reused for the next-page anchor, and later for the
                    // previous-page and last-page anchors.
                    firstLink = (from x in pageNode.Descendants("a")
                                 where x.InnerText.Contains("下一页")
                                 select x).FirstOrDefault();
                    if (firstLink != null)
                    {
                        if (firstLink.Attributes.Contains("href"))
                        {
                            string p = firstLink.Attributes["href"].Value;
                            this.NavLinks.NextPage = Utilities.ApplyRelativeurl(_curUrl, System.Net.HttpUtility.HtmlDecode(p));
                        }
                    }

                    firstLink = (from x in pageNode.Descendants("a")
                                 where x.InnerText.Contains("上一页")
                                 select x).FirstOrDefault();
                    if (firstLink != null)
                    {
                        if (firstLink.Attributes.Contains("href"))
                        {
                            string p = firstLink.Attributes["href"].Value;
                            this.NavLinks.PrevPage = Utilities.ApplyRelativeurl(_curUrl, System.Net.HttpUtility.HtmlDecode(p));
                        }
                    }

                    // The sample layout above has no anchor with this literal, so LastPage would
                    // stay unset for such a page.
                    firstLink = (from x in pageNode.Descendants("a")
                                 where x.InnerText.Contains("末页")
                                 select x).FirstOrDefault();
                    if (firstLink != null)
                    {
                        if (firstLink.Attributes.Contains("href"))
                        {
                            string p = firstLink.Attributes["href"].Value;
                            this.NavLinks.LastPage = Utilities.ApplyRelativeurl(_curUrl, System.Net.HttpUtility.HtmlDecode(p));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// To parse reprint content
        /// </summary>
        /// <param name="docNode"></param>
        /// <param name="doc"></param>
        private void ParseSingleWeiBoDocumentOriginalPostReference(HtmlNode docNode, WeiBoDocument doc)
        {
            try
            {
                // Only doc is checked; a null docNode throws and falls into the silent catch.
                if (doc == null)
                    return;

                // The start marker is the first span that has any class attribute and whose text
                // contains the bracketed original-post literal.
                var startNode = (from x in docNode.Descendants("span")
                                 where x.Attributes != null && x.Attributes.Contains("class")
                                 && x.InnerText.Contains("[原文]")
                                 select x).FirstOrDefault();

                // The end marker is the first span that has any class attribute and whose text
                // contains the original-post forward-count literal followed by "(".
                var endNode = (from x in docNode.Descendants("span")
                               where x.Attributes != null && x.Attributes.Contains("class")
                               && x.InnerText.Contains("原文转发(")
                               select x).FirstOrDefault();

                if (startNode != null && endNode != null)
                {
                    string docContent = "";
                    // Walks the start span's following siblings up to the end span. If the end
                    // span is not one of those siblings, the walk runs to the last sibling.
                    for (HtmlNode nextNode = startNode.NextSibling; nextNode != null && nextNode != endNode; nextNode = nextNode.NextSibling)
                    {
                        // Only direct text nodes are kept, unlike the main body loop, which also
                        // collects the text inside elements.
                        if (nextNode.NodeType == HtmlNodeType.Text)
                        {
                            docContent += nextNode.InnerText;
                        }
                    }
                    // Appended after a newline to the Content set earlier. This relies on the
                    // caller invoking this method after the body has been parsed.
                    doc.Content = doc.Content + "\n" + System.Net.HttpUtility.HtmlDecode(docContent);
                }
            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        /// <summary>
        /// Set only by the constructor; every Parse call resolves links against this same value.
        /// </summary>
        private string _curUrl;
    }
}
