/*
 * Parses a microblog HTML page with HtmlAgilityPack into a list of WeiBoDocument entries, page
 * navigation links and a reply form. Parse must be called before the properties are read. It
 * collects posts from div elements and replies from p elements whose class is exactly "lk", then
 * fills NavLinks and SubmitWeiboPostForm. ParseSingleWeiBoDocument builds each entry from the
 * author link, the body text up to the source span, any quoted original post, images and count
 * links. Navigation and form links are resolved against the URL given to the constructor.
 * Exceptions are caught at each level, so whatever was parsed before a failure is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using WelriTia.Braterix.Models;

namespace WelriTia.Braterix.WeiBo
{
    public class WeiboPostNewParser
    {
        /// <summary>
        /// The page URL, used as NavLinks.CurPage and as the base for resolving relative hrefs.
        /// </summary>
        string _curUrl;
        public List<WeiBoDocument> WeiBoDocumentList { get; set; }
        public NavigationLinks NavLinks { get; set; }
        public PostForm SubmitWeiboPostForm { get; set; }

        public WeiboPostNewParser(string curPageUrl)
        {
            this._curUrl = curPageUrl;
        }

        public void Parse(string content)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);
                var divNodes = doc.DocumentNode.Descendants("div").ToArray();

                // Recreated on each Parse call, so a reused parser does not carry documents over
                // from an earlier page.
                WeiBoDocumentList = new List<WeiBoDocument>();

                #region 解析所有的微博

                // The class value must equal "lk" exactly, so an element with several classes such
                // as "lk x" is not matched.
                var weiboNodes = divNodes.Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "lk").ToArray();
                this.ParseWeiboDocuments(weiboNodes, false);

                #endregion

                #region 解析所有微博的回复
                var weiboReplyNodes = doc.DocumentNode.Descendants("p").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "lk").ToArray();
                // Replies are appended after all posts, so posts always come first in
                // WeiBoDocumentList.
                this.ParseWeiboDocuments(weiboReplyNodes, true);
                #endregion


                // ParseNavigationLinks writes into this object, so it has to exist before that
                // call.
                this.NavLinks = new NavigationLinks();
                this.NavLinks.CurPage = this._curUrl;

                this.ParseNavigationLinks(doc);

                #region 回复表单
                this.ParsePostForm(doc);
                #endregion
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private void ParseWeiboDocuments(HtmlNode[] docNodes, bool replies)
        {
            try
            {
                // Null input yields no documents. An exception during the loop stops it, keeping
                // the documents already added and dropping the remaining nodes.
                if (docNodes == null)
                {
                    return;
                }
                foreach (var divNode in docNodes)
                {
                    var doc = ParseSingleWeiBoDocument(divNode, replies);
                    // A document is added for each node even when parsing stopped partway, because
                    // ParseSingleWeiBoDocument returns whatever it filled before the failure.
                    this.WeiBoDocumentList.Add(doc);
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        private WeiBoDocument ParseSingleWeiBoDocument(HtmlNode docNode, bool replies)
        {
            WeiBoDocument doc = new WeiBoDocument();
            try
            {
                #region 解析作者用户名
                // The author is the first link pointing into a user info page; its text becomes
                // Author, or an empty string when there is no such link.
                var aNode = docNode.Descendants("a").Where(x => x.Attributes.Contains("href") && x.Attributes["href"].Value.StartsWith("../user/info")).FirstOrDefault();
                doc.Author = aNode != null ? aNode.InnerText : "";
                #endregion

                #region 解析正文部分
                // The gray span containing the source marker ends the body text and is also stored
                // as SourceSignature.
                var fromNode = docNode.Descendants("span").Where(x => x.Attributes != null && x.Attributes.Contains("class") && x.Attributes["class"].Value == "gray" && x.InnerText.Contains("来自")).FirstOrDefault();
                if (fromNode != null)
                {
                    doc.SourceSignature = fromNode.InnerText;
                    string tContent = "";
                    // Starts just after the author link, or at the first child when there is no
                    // author link. Element siblings contribute their InnerText, so text inside
                    // inline links is kept.
                    for (var node = (aNode != null) ? aNode.NextSibling : docNode.FirstChild; node != null && node != fromNode; node = node.NextSibling)
                    {
                        tContent += node.InnerText;
                    }
                    doc.Content = HttpUtility.HtmlDecode(tContent);
                }
                else
                {
                    var sibling = (aNode != null) ? aNode.NextSibling : docNode.FirstChild;
                    // Without a source span, only the single node right after the author link is
                    // used, and only when it is a text node.
                    doc.Content = sibling.NodeType == HtmlNodeType.Text ? sibling.InnerText : "";
                }
                #endregion

                // Must run after Content is set, because it appends the quoted original text to
                // it.
                this.ParseSingleWeiBoDocumentOriginalPostReference(docNode, doc);

                #region 解析图片
                doc.ImageList = new List<WeiBoImage>();
                var imgNodes = docNode.Descendants("img").ToArray();
                foreach (var node in imgNodes)
                {
                    // Emoticon images are excluded so that only content pictures are listed.
                    bool isEmot = node.Attributes != null && node.Attributes.Contains("class") && node.Attributes["class"].Value == "emot-pic";
                    if (!isEmot && node.Attributes != null && node.Attributes.Contains("src"))
                    {
                        string link = node.Attributes["src"].Value;
                        string originalLink = "";
                        var siblingNode = node.NextSibling;
                        // The original-size link is taken only when it is the immediate next
                        // sibling; if a whitespace text node sits between them, OriginalLink stays
                        // an empty string.
                        if (siblingNode != null && siblingNode.Name == "a" && siblingNode.InnerText.Contains("原图") && siblingNode.Attributes.Contains("href"))
                        {
                            originalLink = siblingNode.Attributes["href"].Value;
                        }
                        var tImg = new WeiBoImage()
                        {
                            Link = link,
                            OriginalLink = originalLink
                        };
                        doc.ImageList.Add(tImg);
                    }
                }

                #endregion

                {
                    // Posts read the forward and comment links. Replies read a reply link instead
                    // and store its count and link in the same ReviewCount and ReviewsPageLink
                    // fields.
                    if (!replies)
                    {
                        #region 解析转发的数目
                        // Links whose text mentions the original post are excluded, so the counts
                        // refer to this entry and not to the quoted one.
                        var forwardNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("转发") && !x.InnerText.Contains("原文")).FirstOrDefault();
                        if (forwardNode != null)
                        {
                            // Convert.ToInt32 throws when the extracted text is not a number; the
                            // catch below then returns the document without the fields that come
                            // after.
                            doc.ForwardCount = Convert.ToInt32(forwardNode.InnerText.Substring("(", ")"));
                        }
                        #endregion

                        #region 解析评论的数目和链接
                        var reviewNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("评论") && !x.InnerText.Contains("原文")).FirstOrDefault();
                        if (reviewNode != null)
                        {
                            doc.ReviewCount = Convert.ToInt32(reviewNode.InnerText.Substring("(", ")"));
                            // ReviewsPageLink is stored as found in the markup, unlike the
                            // navigation links, which are resolved against the page URL.
                            doc.ReviewsPageLink = reviewNode.Attributes["href"].Value;
                        }
                        #endregion
                    }
                    else
                    {
                        #region 解析回复的数目和链接
                        var replyNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("回复") && !x.InnerText.Contains("原文")).FirstOrDefault();
                        if (replyNode != null)
                        {
                            doc.ReviewCount = Convert.ToInt32(replyNode.InnerText.Substring("(", ")"));
                            doc.ReviewsPageLink = replyNode.Attributes["href"].Value;
                        }
                        #endregion
                    }
                    #region 解析收藏的链接
                    // Takes the first link whose text contains the bookmark word, and stores its
                    // href unresolved.
                    var bookmarkNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("收藏")).FirstOrDefault();
                    if (bookmarkNode != null)
                    {
                        doc.LinkToBookmark = bookmarkNode.Attributes["href"].Value;
                    }
                    #endregion

                }
               
            }
            catch (Exception ex)
            {
            }
            return doc;
        }


        private void ParseNavigationLinks(HtmlDocument doc)
        {
            try
            {
                #region 解析导航部分

                // Only the first div whose class is exactly "pg" is searched; if there is none,
                // all four links stay unset.
                var pgNode = doc.DocumentNode.Descendants("div").Where(x => x.Attributes != null && x.Attributes.Contains("class") && x.Attributes["class"].Value == "pg").FirstOrDefault();
                if (pgNode != null)
                {
                    #region 解析首页
                    var firstPageNode = pgNode.Descendants("a").Where(x => x.InnerText.Contains("首页")).FirstOrDefault();
                    if (firstPageNode != null && firstPageNode.Attributes.Contains("href"))
                    {
                        // Hrefs are HTML-decoded before resolving, so "&amp;" in query strings
                        // becomes "&".
                        string relativeUrl = firstPageNode.Attributes["href"].Value;
                        // Hrefs are HTML-decoded before resolving, so "&amp;" in query strings
                        // becomes "&".
                        this.NavLinks.FirstPage = Utilities.ApplyRelativeurl(this._curUrl, HttpUtility.HtmlDecode(relativeUrl));
                    }
                    #endregion

                    #region 解析下一页
                    // Each remaining navigation link is matched by its visible text and gets the
                    // same decode-and-resolve treatment as the first-page link.
                    var nextPageNode = pgNode.Descendants("a").Where(x => x.InnerText.Contains("下一页")).FirstOrDefault();
                    if (nextPageNode != null && nextPageNode.Attributes.Contains("href"))
                    {
                        string relativeUrl = nextPageNode.Attributes["href"].Value;
                        this.NavLinks.NextPage = Utilities.ApplyRelativeurl(this._curUrl, HttpUtility.HtmlDecode(relativeUrl));
                    }
                    #endregion

                    #region 解析上一页
                    var prevPageNode = pgNode.Descendants("a").Where(x => x.InnerText.Contains("上一页")).FirstOrDefault();
                    if (prevPageNode != null && prevPageNode.Attributes.Contains("href"))
                    {
                        string relativeUrl = prevPageNode.Attributes["href"].Value;
                        this.NavLinks.PrevPage = Utilities.ApplyRelativeurl(this._curUrl, HttpUtility.HtmlDecode(relativeUrl));
                    }
                    #endregion

                    #region 解析末页
                    var lastPageNode = pgNode.Descendants("a").Where(x => x.InnerText.Contains("末页")).FirstOrDefault();
                    if (lastPageNode != null && lastPageNode.Attributes.Contains("href"))
                    {
                        string relativeUrl = lastPageNode.Attributes["href"].Value;
                        this.NavLinks.LastPage = Utilities.ApplyRelativeurl(this._curUrl, HttpUtility.HtmlDecode(relativeUrl));
                    }
                    #endregion
                }
                #endregion
            }
            catch (System.Exception ex)
            {
            }
        }

        private void ParseSingleWeiBoDocumentOriginalPostReference(HtmlNode docNode, WeiBoDocument doc)
        {
            try
            {

                if (doc == null)
                {
                    return;
                }
                // The quoted original post lies between two marker spans, matched by the texts
                // shown. If either span is missing, Content is left unchanged.
                var startNode = docNode.Descendants("span").Where(x => x.Attributes != null && x.Attributes.Contains("class") && x.InnerText.Contains("[原文]")).FirstOrDefault();
                var endNode = docNode.Descendants("span").Where(x => x.Attributes != null && x.Attributes.Contains("class") && x.InnerText.Contains("原文转发(")).FirstOrDefault();
                if (startNode != null && endNode != null)
                {
                    string refString = "";
                    // Only text siblings are collected, so markup inside the quoted part is
                    // skipped. The loop stops at endNode or at the end of the sibling list.
                    for (var node = startNode.NextSibling; node != null && node != endNode; node = node.NextSibling)
                    {
                        if (node.NodeType == HtmlNodeType.Text)
                        {
                            refString += node.InnerText;
                        }
                    }
                    // The quote is appended on a new line; for example, body "hi" and quote "orig"
                    // give "hi\norig".
                    doc.Content = doc.Content + "\n" + HttpUtility.HtmlDecode(refString);
                }
            }
            catch (Exception)
            {
            }

        }

        private void ParsePostForm(HtmlDocument doc)
        {
            PostForm postForm = new PostForm();

            // HtmlAgilityPack's ElementsFlags entry for form makes form an empty element whose
            // children become its siblings, and removing it lets form be a container.
            // ElementsFlags is static and is read while HTML is loaded, so the change applies to
            // documents loaded afterwards anywhere in the process.
            if (HtmlNode.ElementsFlags.ContainsKey("form"))
            {
                HtmlNode.ElementsFlags.Remove("form");
            }
            var formNode = doc.DocumentNode.Descendants("form").FirstOrDefault();
            if (formNode != null)
            {
                string relativeAction = formNode.Attributes.Contains("action") ? formNode.Attributes["action"].Value : null;

                if (relativeAction != null)
                {
                    postForm.ActionLink = Utilities.ApplyRelativeurl(this._curUrl, HttpUtility.HtmlDecode(relativeAction));
                }

                // Inputs are gathered from the whole document, not only from inside the form, and
                // each one must carry both a name and a value attribute.
                var inputNodes = doc.DocumentNode.Descendants("input").Where(x => x.Attributes.Contains("name") && x.Attributes.Contains("value")).ToArray();

                foreach (var input in inputNodes)
                {
                    string key = input.Attributes.Contains("name") ? input.Attributes["name"].Value : null;
                    string value = input.Attributes.Contains("value") ? input.Attributes["value"].Value : null;

                    // Inputs whose name or value is empty are left out of the submitted key-value
                    // pairs.
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    {
                        postForm.InputKeyValues.Add(key, value);
                    }
                }

                // SubmitWeiboPostForm stays null when the page has no form element.
                this.SubmitWeiboPostForm = postForm;
            }
        }
    }
}
