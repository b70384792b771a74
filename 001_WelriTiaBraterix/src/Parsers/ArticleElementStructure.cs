/*
 * Turns a post's HTML into a flat, ordered list of text, link and image pieces. Parse first
 * rewrites line-break and paragraph tags as newlines and non-breaking-space entities as spaces. It
 * then loads the result with HtmlAgilityPack and walks only the direct children of the first
 * top-level node. Each call to Parse replaces Elements with a fresh list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using System.Text.RegularExpressions;

namespace WelriTia.Braterix.Parsers
{
    /// <summary>
    /// defines which type an article content element belongs to
    /// </summary>
    public class ArticleContentElement
    {
        /// <summary>
        /// Link2 and ImageFileName are not set here; Parse fills Link2 for images.
        /// </summary>
        public ArticleContentElement(ArticleContentElementType type, string text, string link)
        {
            this.ElementType = type;
            this.Text = text;
            this.Link = link;
        }

        public ArticleContentElementType ElementType { get; set; }

        public string Text { get; set; }

        public string Link { get; set; }

        /// <summary>
        /// 小图片里面可能包含一张原图(second link)
        /// </summary>
        public string Link2 { get; set; }

        public string ImageFileName { get; set; }
    }

    /// <summary>
    /// parser for article content
    /// </summary>
    public class ArticleContentParser
    {
        /// <summary>
        /// Rebuilt on every Parse call; entries keep document order.
        /// </summary>
        public List<ArticleContentElement> Elements { get; set; }

        public void Parse(string content)
        {
            Elements = new List<ArticleContentElement>();

            string realContent = CleanHtmlTags(content);

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(realContent);

            // 天涯的内容由于直接复制粘贴的原因，内容通常有很多的多余嵌套
            // 真正的内容在第一个子元素，因为天涯是放在一个block包装
            HtmlNode contentElem = doc.DocumentNode.ChildNodes.FirstOrDefault() ?? doc.DocumentNode;

            // Uses an index loop rather than foreach because an image may consume the following
            // node by advancing i.
            for (int i = 0; i < contentElem.ChildNodes.Count; i++)
            {
                HtmlNode node = contentElem.ChildNodes[i];

                ArticleContentElement ep = null;
                // Nodes other than text, a and img, such as nested formatting tags or comments,
                // add no entry, so any text inside them is not kept.
                if (node.Name == "#text" && node.NodeType == HtmlNodeType.Text)
                {
                    // 文本
                    ep = new ArticleContentElement(ArticleContentElementType.Text, node.InnerText, null);
                }
                else if (node.Name == "a" && node.NodeType == HtmlNodeType.Element)
                {
                    // 链接
                    string href = node.Attributes.Contains("href") ? node.Attributes["href"].Value : null;
                    string text = node.InnerText;
                    // A link without href still becomes a Link element, with a null Link.
                    ep = new ArticleContentElement(ArticleContentElementType.Link, text, href);
                }
                else if (node.Name == "img")
                {
                    // 图片
                    string originalSrc = node.Attributes.Contains("src") ? node.Attributes["src"].Value : null;
                    ep = new ArticleContentElement(ArticleContentElementType.Image, null, originalSrc);

                    // e.g. <img src="http://img3.laibafile.cn/p/l/98881636.jpg">
                    //      <a target="_blank" href="http://www.laibafile.cn/pic.jsp?id=98881636">原图</a>
                    // In this way, we extract the bigger picture
                    if (i < contentElem.ChildNodes.Count - 1)
                    {
                        HtmlNode nextNode = contentElem.ChildNodes[i + 1];
                        // Example: an img followed directly by an a whose text contains 原图 yields
                        // one Image element with Link2 set to that anchor's href, and the anchor
                        // itself is skipped. A whitespace text node between them prevents the
                        // merge.
                        if (nextNode.Name == "a" && nextNode.InnerText.Contains("原图"))
                        {
                            string href2 = nextNode.Attributes.Contains("href") ? nextNode.Attributes["href"].Value : null;
                            ep.Link2 = href2;

                            // skip next element
                            i++;
                        }
                    }
                }

                if (ep != null)
                {
                    this.Elements.Add(ep);
                }
            }
        }

        private string CleanHtmlTags(string html)
        {
            // first, replace <br /> and </p> by returns
            string brPattern = @"<br\s*>|</br\s*>|<br\s*/\s*>|<p\s*>|</p\s*>|<p\s*/\s*>";
            // The trailing semicolon is optional, so "&nbsp;" and "&nbsp" both become one space.
            string nbsp = "&nbsp;?";

            // Example: "a<br/>b&nbsp;c</p>" becomes "a", newline, "b c", newline. The tag pattern
            // ignores case but the entity pattern does not.
            string cleanContent = Regex.Replace(html, brPattern, Environment.NewLine, RegexOptions.IgnoreCase);
            cleanContent = Regex.Replace(cleanContent, nbsp, " ");

            return cleanContent;
        }
    }
}
