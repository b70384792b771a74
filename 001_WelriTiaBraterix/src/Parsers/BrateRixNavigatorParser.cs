/*
 * Extracts discussion boards, each a title and a resolved link, from a navigation page's HTML into
 * BoardList. Parse counts the divs whose class is exactly "p". One such div means the page lists
 * boards directly as anchor children. Several mean a category page, where each "p2" div gives a
 * category title and the next "p" div gives its more link. Hrefs are HTML-decoded and resolved
 * against the url passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using WelriTia.Braterix.Models;
using WelriTia.Utility;

namespace WelriTia.Braterix.Parsers
{
    public class BrateRixNavigatorParser
    {
        string _curUrl = null;
        public List<DiscussionBoard> BoardList { get; set; }

        /// <summary>
        /// initializes a new instance of the BrateRixNavigatorParser class.
        /// </summary>
        /// <param name="curPageUrl">the current page url.</param>
        public BrateRixNavigatorParser(string curPageUrl)
        {
            _curUrl = curPageUrl;
        }

        /// <summary>
        /// BoardList is replaced on every call and stays empty when no div has class "p". A parse
        /// error is logged and keeps any boards added before it. Class matching is exact string
        /// equality, so a div with class "p extra" does not count.
        /// </summary>
        public void Parse(string content)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);

                HtmlNode[] divNodes = doc.DocumentNode.Descendants("div").ToArray();

                BoardList = new List<DiscussionBoard>();

                var boardListSections = divNodes.Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p").ToArray();
                if (boardListSections.Length == 1)
                {
                    ParseBoardList(boardListSections[0]);
                }
                else if (boardListSections.Length > 1)
                {
                    ParseBoardCategories(divNodes);
                }
            }
            catch (Exception exp) { Logger.Log(exp.ToString()); }
        }

        /// <summary>
        /// parses all the board categories.
        /// </summary>
        /// <param name="divNodes">the div nodes.</param>
        void ParseBoardCategories(HtmlNode[] divNodes)
        {
            // A category is kept only when both its title and its link are found. For example, a
            // "p2" div whose next div has another class, or whose "lk" paragraph holds no anchor
            // containing 更多, is dropped.
            var boardCategoryNodes = divNodes.Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p2").ToArray();
            if (boardCategoryNodes != null)
            {
                foreach (HtmlNode boardCategoryNode in boardCategoryNodes)
                {
                    // The title is the first non-empty text child, trimmed of spaces only, so tabs
                    // and line breaks around it remain.
                    var textNode = boardCategoryNode.ChildNodes.Where(x => x.Name == "#text" && x.InnerText.Length > 0).FirstOrDefault();
                    string title = textNode == null ? null : textNode.InnerText.Trim(new char[] { ' ' });

                    string moreLink = null;

                    // Siblings that are not divs are skipped, and only the first div reached is
                    // examined.
                    var node = boardCategoryNode.NextSibling;
                    while (node != null && node.Name != "div") { node = node.NextSibling; }
                    if (node != null && node.Name == "div" && node.Attributes.Contains("class") && node.Attributes["class"].Value == "p")
                    {
                        var moreLinkNodePara = node.Descendants("p").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "lk").FirstOrDefault();
                        if (moreLinkNodePara != null)
                        {
                            var moreLinkNode = moreLinkNodePara.ChildNodes.Where(x => x.Name == "a" && x.InnerText.Contains("更多")).FirstOrDefault();
                            moreLink = moreLinkNode == null ? null : moreLinkNode.Attributes["href"].Value;
                            // Entities such as &amp; are decoded before resolving, since the href
                            // is still HTML-encoded.
                            moreLink = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(moreLink));
                        }
                    }


                    if (title != null && moreLink != null)
                    {
                        DiscussionBoard board = new DiscussionBoard(title, moreLink);
                        this.BoardList.Add(board);
                    }
                }
            }
        }

        void ParseBoardList(HtmlNode boardListSectionNode)
        {
            // Only direct anchor children of the section count, so links nested inside other
            // elements are not read as boards.
            var boardNodes = boardListSectionNode.ChildNodes.Where(x => x.Name == "a").ToArray();
            foreach (HtmlNode boardNode in boardNodes)
            {
                string title = boardNode.InnerText.Trim(new char[] { ' ' });
                string link = boardNode.Attributes.Contains("href") ? boardNode.Attributes["href"].Value : null;
                link = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));
                if (title != null && link != null)
                {
                    DiscussionBoard board = new DiscussionBoard(title, link);
                    this.BoardList.Add(board);
                }
            }
        }
    }
}
