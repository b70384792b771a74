/*
 * Parses an HTML page of posts into WeiBoDocument objects and paging links using HtmlAgilityPack.
 * Parse loads the HTML and treats each div whose class is exactly lk as one post, handing it to
 * ParseSingleWeiBoDocument. That method fills author, content, source text, quoted original text,
 * images, counts and links. ParseNavigationLinks then reads the div with class pg, and relative
 * hrefs are resolved against the URL given to the constructor. Exceptions are caught and swallowed
 * at each step, so failures leave partly filled results.
 */
using HtmlAgilityPack;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelriTia.Braterix.WeiBo
{
    /// <summary>
    /// parser weibo document page,  weiboPage
    /// </summary>
    public class WeiBoPaihangParser
    {
        /// <summary>
        /// Base for resolving relative links; it is also the CurPage of NavLinks.
        /// </summary>
        private string _curUrl;

        public WeiBoPaihangParser(string curPageUrl)
        {
            _curUrl = curPageUrl;
        }

        /// <summary>
        /// Null until Parse runs; each Parse call replaces it with a new list.
        /// </summary>
        public List<WeiBoDocument> WeiBoDocumentList
        { get; set; }

        public NavigationLinks NavLinks
        {get;set;}



        /// <summary>
        /// If loading or the div query throws, the document list keeps its previous value (null on
        /// a fresh parser) and NavLinks is not created.
        /// </summary>
        public void Parse(string content)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);

                var divs = doc.DocumentNode.Descendants("div").ToArray();

                WeiBoDocumentList = new List<WeiBoDocument>();


                // The class value must match exactly, so a div with lk plus another class is not
                // taken as a post.
                var nodes = divs.Where(x => x.Attributes.Contains("class")
                    && x.Attributes["class"].Value == "lk").ToArray();
                ParseWeiboDocuments(nodes);


                //微博翻页
                NavLinks = new NavigationLinks();
                NavLinks.CurPage = _curUrl;
                ParseNavigationLinks(doc);

            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// A null array adds nothing. An exception escaping the loop stops the remaining posts from
        /// being added.
        /// </summary>
        private void ParseWeiboDocuments(HtmlNode[] docNodes)
        {
            try
            {
                if (docNodes == null)
                    return;

                foreach (var node in docNodes)
                {
                    //xhtml version
                    var doc = ParseSingleWeiBoDocument(node);
                    WeiBoDocumentList.Add(doc);
                }

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the fields in order. Any exception returns the document with only the fields set
        /// before it.
        /// </summary>
        private WeiBoDocument ParseSingleWeiBoDocument(HtmlNode docNode)
        {
            WeiBoDocument doc = new WeiBoDocument();
            try
            {
                // The author is the first link to a user info page; with no such link the author
                // is an empty string.
                var authorNode = docNode.Descendants("a").Where(x => x.Attributes.Contains("href")
                    && x.Attributes["href"].Value.StartsWith("../user/info")).FirstOrDefault();
                doc.Author = authorNode != null ? authorNode.InnerText : "";



                var signatureNode = docNode.Descendants("span").Where(x => x.Attributes != null && x.Attributes.Contains("class")
                    && x.Attributes["class"].Value == "gray" && x.InnerText.Contains("来自")).FirstOrDefault();

                if (signatureNode != null)
                {
                    doc.SourceSignature = signatureNode.InnerText;
                    string content = "";
                    // Content joins the inner text of the siblings from just after the author
                    // link, or from the block's first child, up to the source span. If that span
                    // is not a later sibling, the walk runs to the last sibling.
                    for (var node = (authorNode != null) ? authorNode.NextSibling : docNode.FirstChild; node != null && node != signatureNode; node = node.NextSibling)
                    {
                        content += node.InnerText;
                    }
                    doc.Content = HttpUtility.HtmlDecode(content);
                }
                else
                {
                    // Without a source span, only a single text node straight after the author
                    // counts as content; with no author link, the first node of the block.
                    var node = (authorNode != null) ? authorNode.NextSibling : docNode.FirstChild;
                    // A missing node throws here, and the catch returns the document with only
                    // author and content handling done.
                    doc.Content = node.NodeType == HtmlNodeType.Text ? node.InnerText : "";
                }

                //original post reference
                ParseSingleWeiBoDocumentOriginalPostReference(docNode, doc);

                //content images pics
                doc.ImageList = new List<WeiBoImage>();
                // Every img counts except those with class emot-pic and those without src.
                var imgs = docNode.Descendants("img").ToArray();
                foreach (var img in imgs)
                {
                    bool isEmot = img.Attributes != null && img.Attributes.Contains("class") && img.Attributes["class"].Value == "emot-pic";
                    if (isEmot == false && img.Attributes != null && img.Attributes.Contains("src"))
                    {
                        //aim to get image thumbnail
                        string imgSource = img.Attributes["src"].Value;

                        //aim to get link to the larger picture
                        string linkToOriginal = "";
                        // A full-size link is taken only from an anchor that directly follows the
                        // image, carries the original-picture label and has an href. Otherwise
                        // OriginalLink stays empty.
                        HtmlNode siblingNode = img.NextSibling;
                        if (siblingNode != null && siblingNode.Name == "a" && siblingNode.InnerText.Contains("原图") && siblingNode.Attributes.Contains("href"))
                        {
                            linkToOriginal = siblingNode.Attributes["href"].Value;
                        }


                        WeiBoImage wbImage = new WeiBoImage() { Link = imgSource, OriginalLink = linkToOriginal };
                        doc.ImageList.Add(wbImage);
                    }
                }

                // Takes the first anchor with the forward label that lacks the original-post
                // label, skipping the quoted post's own link. The count is Convert.ToInt32 of the
                // text the Substring extension takes with the ( and ) markers. Non-numeric text
                // throws and ends parsing of this post.
                var forwardNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("转发") && !x.InnerText.Contains("原文")).FirstOrDefault();
                if (forwardNode != null)
                {
                    doc.ForwardCount = Convert.ToInt32(forwardNode.InnerText.Substring("(", ")"));
                    var forwardPageLink = forwardNode.Attributes["href"].Value;
                    // The href is HTML decoded first, so that entities such as &amp; become real
                    // query separators before the link is resolved.
                    doc.ForwardLink = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(forwardPageLink));
                }

                // Uses the same selection and count rule as the forward link, with the review
                // label.
                var reviewsNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("评论") && !x.InnerText.Contains("原文")).FirstOrDefault();
                if (reviewsNode != null)
                {
                    doc.ReviewCount = Convert.ToInt32(reviewsNode.InnerText.Substring("(", ")"));
                    var reviewsPageLink = reviewsNode.Attributes["href"].Value;
                    doc.ReviewsPageLink = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(reviewsPageLink));
                }

                // Stores the bookmark href as given, without the decoding or resolving that the
                // forward and review links get.
                var bookmarkNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("收藏")).FirstOrDefault();
                if (bookmarkNode != null)
                {
                    doc.LinkToBookmark = bookmarkNode.Attributes["href"].Value;
                }
            }
            catch (Exception)
            {

            }


            return doc;
        }

        

        

        /// <summary>
        /// Reads the first div with class pg and sets FirstPage, NextPage, PrevPage and LastPage
        /// from the anchors carrying their labels. An absent label or href leaves that property as
        /// NavigationLinks created it.
        /// </summary>
        private void ParseNavigationLinks(HtmlDocument doc)
        {
            try
            {
                var pageNode = doc.DocumentNode.Descendants("div").Where(x => x.Attributes != null && x.Attributes.Contains("class") && x.Attributes["class"].Value == "pg").FirstOrDefault();
                if (pageNode != null)
                {
                    var firstPagenode = pageNode.Descendants("a").Where(x => x.InnerText.Contains("首页")).FirstOrDefault();
                    if (firstPagenode != null && firstPagenode.Attributes.Contains("href"))
                    {
                        var firstPageLink = firstPagenode.Attributes["href"].Value;
                        NavLinks.FirstPage = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(firstPageLink));
                    }

                    // firstPagenode is reused for each label in turn.
                    firstPagenode = pageNode.Descendants("a").Where(x => x.InnerText.Contains("下一页")).FirstOrDefault();
                    if (firstPagenode != null && firstPagenode.Attributes.Contains("href"))
                    {
                        var firstPageLink = firstPagenode.Attributes["href"].Value;
                        NavLinks.NextPage = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(firstPageLink));
                    }

                    firstPagenode = pageNode.Descendants("a").Where(x => x.InnerText.Contains("上一页")).FirstOrDefault();
                    if (firstPagenode != null && firstPagenode.Attributes.Contains("href"))
                    {
                        var firstPageLink = firstPagenode.Attributes["href"].Value;
                        NavLinks.PrevPage = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(firstPageLink));
                    }

                    firstPagenode = pageNode.Descendants("a").Where(x => x.InnerText.Contains("末页")).FirstOrDefault();
                    if (firstPagenode != null && firstPagenode.Attributes.Contains("href"))
                    {
                        var firstPageLink = firstPagenode.Attributes["href"].Value;
                        NavLinks.LastPage = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(firstPageLink));
                    }

                    
                }
            }
            catch (Exception)
            {

            }

            
        }

        /// <summary>
        /// Appends the quoted original post to doc.Content after a newline. Only text nodes
        /// strictly between the span containing [原文] and the span containing 原文转发( are joined and
        /// decoded. Both spans must carry a class attribute and be found, or content is left
        /// unchanged.
        /// </summary>
        private void ParseSingleWeiBoDocumentOriginalPostReference(HtmlNode docNode, WeiBoDocument doc)
        {
            try
            {
                if (doc == null)
                    return;

                var orignalPostStartNode = docNode.Descendants("span").Where(x => x.Attributes != null && x.Attributes.Contains("class")
                   && x.InnerText.Contains("[原文]")).FirstOrDefault();

                var orignalPostEndNode = docNode.Descendants("span").Where(x => x.Attributes != null && x.Attributes.Contains("class")
                    && x.InnerText.Contains("原文转发(")).FirstOrDefault();

                if (orignalPostStartNode != null && orignalPostEndNode != null)
                {
                    string originalPostContent = "";
                    // Element nodes between the markers are skipped, so their text, such as a
                    // link's text, is not included.
                    for (var node = orignalPostStartNode.NextSibling; node != null && node != orignalPostEndNode; node = node.NextSibling)
                    {
                        if (node.NodeType == HtmlNodeType.Text)
                        {
                            originalPostContent += node.InnerText;
                        }
                    }
                    doc.Content = doc.Content + "\n" + HttpUtility.HtmlDecode(originalPostContent);
                }
            }
            catch (Exception)
            {

            }
        }





    }
}
