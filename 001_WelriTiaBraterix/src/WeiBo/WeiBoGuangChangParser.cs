/*
 * Turns a fetched HTML page into a list of WeiBoDocument objects. Parse loads the HTML with
 * HtmlAgilityPack and treats each div whose class is exactly "lk" as one post.
 * ParseSingleWeiBoDocument reads each post's author, own text, quoted original text, images, and
 * its forward, review and bookmark links, resolving links against the URL given to the
 * constructor. Errors are logged or swallowed instead of thrown, so a faulty post yields a partly
 * filled object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using HtmlAgilityPack;
using WelriTia.Utility;

namespace WelriTia.Braterix.WeiBo
{
    public class WeiBoGuangChangParser
    {
        /// <summary>
        /// Base URL that ApplyRelativeurl combines with the forward, review and bookmark hrefs.
        /// </summary>
        private string _curUrl;

        public List<WeiBoDocument> WeiBoDocumentList { get; set; }

        public WeiBoGuangChangParser(string curPageUrl)
        {
            _curUrl = curPageUrl;
        }

        //先解析文本内容到天涯用户实体类
        public void Parse(string content)
        {
            try
            {
                HtmlDocument htmlDoc = new HtmlDocument();
                htmlDoc.LoadHtml(content);

                HtmlNode[] allDivNodes = htmlDoc.DocumentNode.Descendants("div").ToArray();
                // A new list is created on each call, dropping earlier results; if LoadHtml throws
                // first, the previous list is kept.
                WeiBoDocumentList = new List<WeiBoDocument>();

                // The class value must equal "lk" exactly, so a div carrying several classes is
                // not matched.
                HtmlNode[] docNodes = allDivNodes.Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "lk").ToArray();
                ParseWeiboDocuments(docNodes);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private void ParseWeiboDocuments(HtmlNode[] docNodes)
        {
            try
            {
                if (docNodes == null)
                {
                    return;
                }

                // Each matched div adds one entry, even a faulty one, because
                // ParseSingleWeiBoDocument returns whatever it filled in.
                foreach (HtmlNode src in docNodes)
                {
                    WeiBoDocument doc = ParseSingleWeiBoDocument(src);
                    WeiBoDocumentList.Add(doc);
                }
            }
            catch (Exception ex)
            {
                
            }
        }

        private WeiBoDocument ParseSingleWeiBoDocument(HtmlNode docNode)
        {
            WeiBoDocument doc = new WeiBoDocument();

            // An exception anywhere below ends this post's parsing, and the fields set up to that
            // point are returned.
            try
            {
                //用户信息的span标签
                HtmlNode authorNode = docNode.Descendants("a")
                                .Where(x => x.Attributes.Contains("href") && x.Attributes["href"].Value.StartsWith("../user/info")).FirstOrDefault();
                // A post with no author link gets an empty author, and its content is read from
                // the start of the block.
                doc.Author = (authorNode != null) ? authorNode.InnerText : "";
                //来自
                HtmlNode sourceSignatureNode = docNode.Descendants("span")
                                .Where(x => x.Attributes != null && x.Attributes.Contains("class") && x.Attributes["class"].Value == "gray" && x.InnerText.Contains("来自")).FirstOrDefault();
                //微博内容
                if (sourceSignatureNode != null)
                {
                    doc.SourceSignature = sourceSignatureNode.InnerText;
                    string textContent = "";
                    // Content joins the InnerText of every sibling, from just after the author
                    // link up to but excluding the gray span containing 来自. If that span is not a
                    // later sibling, the walk runs to the last sibling.
                    HtmlNode curTextNode = (authorNode != null) ? authorNode.NextSibling : docNode.FirstChild;//用户名后的
                    while (curTextNode != null && curTextNode != sourceSignatureNode)
                    {
                        textContent += curTextNode.InnerText;
                        curTextNode = curTextNode.NextSibling;
                    }
                    doc.Content = HttpUtility.HtmlDecode(textContent);
                }
                else //没有来自。
                {
                    HtmlNode contentNode = (authorNode != null) ? authorNode.NextSibling : docNode.FirstChild;
                    // Without that span, only the single node right after the author link counts,
                    // and only if it is a text node; an element there gives empty content.
                    doc.Content = (contentNode.NodeType == HtmlNodeType.Text) ? contentNode.InnerText : "";
                }

                //原帖引用 （文本内容与图片元素）
                ParseSingleWeiBoDocumentOriginalPostReference(docNode, doc);
                

                //图片
                doc.ImageList = new List<WeiBoImage>();
                // Descendants covers the whole block, so images inside the quoted original land in
                // the same ImageList.
                HtmlNode[] imgNodes = docNode.Descendants("img").ToArray();
                foreach (HtmlNode imgNode in imgNodes)
                {
                    // Images with class "emot-pic" are skipped, as are images without a src.
                    bool isEmotIcon = ((imgNode.Attributes != null) && imgNode.Attributes.Contains("class") && imgNode.Attributes["class"].Value == "emot-pic");
                    if (!isEmotIcon && imgNode.Attributes != null && imgNode.Attributes.Contains("src"))
                    {
                        string imgLink = HttpUtility.HtmlDecode(imgNode.Attributes["src"].Value);
                        string originalImgLink = "";

                        //<a href="/post6/2012-01-18/472122202.jpg">[原图]</a>
                        HtmlNode originalImageNode = imgNode.NextSibling;
                        // The full-size link comes only from an anchor directly after the img
                        // whose text contains 原图; otherwise OriginalLink stays "".
                        if (originalImageNode != null && originalImageNode.Name == "a" && originalImageNode.InnerText.Contains("原图") && originalImageNode.Attributes.Contains("href"))
                        {
                            originalImgLink = HttpUtility.HtmlDecode(originalImageNode.Attributes["href"].Value);
                        }

                        WeiBoImage image = new WeiBoImage()
                        {
                            Link = imgLink,
                            OriginalLink = originalImgLink 
                        };
                        doc.ImageList.Add(image);
                    }
                }
               
                //转发
                HtmlNode forwardNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("转发") && !x.InnerText.Contains("原文")).FirstOrDefault();
                if (forwardNode != null)
                {
                    // The count is Convert.ToInt32 of the Substring helper's result for the "("
                    // and ")" delimiters; a non-numeric result throws, which leaves the review and
                    // bookmark fields unset. Anchors containing 原文 are passed over, so a link like
                    // 原文转发( is not taken as this post's forward link.
                    doc.ForwardCount = Convert.ToInt32(forwardNode.InnerText.Substring("(", ")"));
                    doc.ForwardLink = WelriTia.Utility.Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(forwardNode.Attributes["href"].Value));
                }

                //回复
                HtmlNode reviewNode = docNode.Descendants("a").Where(x => x.InnerText.Contains("评论") && !x.InnerText.Contains("原文")).FirstOrDefault();
                if (reviewNode != null)
                {
                    doc.ReviewCount = Convert.ToInt32(reviewNode.InnerText.Substring("(", ")"));
                    doc.ReviewsPageLink = WelriTia.Utility.Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(reviewNode.Attributes["href"].Value));
                }

                //收藏
                HtmlNode bookmarkNode = docNode.Descendants("a").Where(x =>  x.InnerText.Contains("收藏")).FirstOrDefault();
                if (bookmarkNode != null)
                {
                    doc.LinkToBookmark = WelriTia.Utility.Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(bookmarkNode.Attributes["href"].Value));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }

            // Never null, even when parsing failed part way.
            return doc;
        }

        /// <summary>
        /// 解析转发的微博的原帖的情况。 哪些元素是原帖中的信息
        /// </summary>
        /// <param name="docNode"></param>
        /// <param name="doc"></param>
        private void ParseSingleWeiBoDocumentOriginalPostReference(HtmlNode docNode, WeiBoDocument doc)
        {
            try
            {
                if (doc == null)
                {
                    return;
                }

                //找到 【原文开始】 和 【原文转发】 的 span

                HtmlNode originalPostStartNode = docNode.Descendants("span").Where(x => x.Attributes != null && x.Attributes.Contains("class") && x.InnerText.Contains("[原文]")).FirstOrDefault();
                // Both marker spans must exist, otherwise nothing is appended. Only direct text
                // siblings between them are kept, so text inside links or other elements of the
                // quote is left out, unlike the main content walk.
                HtmlNode originalPostEndNode = docNode.Descendants("span").Where(x => x.Attributes != null && x.Attributes.Contains("class") && x.InnerText.Contains("原文转发(")).FirstOrDefault();

                if (originalPostStartNode != null && originalPostEndNode != null)
                {
                    string textContent = "";
                    HtmlNode curTextNode = originalPostStartNode.NextSibling;
                    while (curTextNode != null && curTextNode != originalPostEndNode)
                    {
                        if (curTextNode.NodeType == HtmlNodeType.Text)
                        {
                            textContent += curTextNode.InnerText;
                        }
                        curTextNode = curTextNode.NextSibling;
                    }

                    // The quote follows a newline, so a post with no text of its own starts with
                    // "\n".
                    doc.Content = doc.Content +  "\n" + HttpUtility.HtmlDecode(textContent);
                }

            }
            catch (Exception ex)
            {
                
            }
        }
    }
}
