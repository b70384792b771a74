/*
 * Turns the HTML of a search result page into either a list of discussion boards or a list of
 * article threads with paging links, using HtmlAgilityPack. The constructor records the page URL,
 * which picks the mode and is the base for resolving every relative href. Parse must then be
 * called once with the page text, after which the caller reads BoardList, or ArticleThrdList and
 * NavLinks. Failures inside Parse are logged rather than thrown, so a caller may find the list
 * null or only partly filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using HtmlAgilityPack;

using WelriTia.Braterix.Models;

namespace WelriTia.Braterix.Parsers
{
    public class SearchResultParser
    {
        /// <summary>
        /// Filled only on the thread path; stays null after a board-search parse.
        /// </summary>
        public List<ArticleThreadInfo> ArticleThrdList { get; set; }
        /// <summary>
        /// Filled only on the board path; stays null after a thread parse.
        /// </summary>
        public List<DiscussionBoard> BoardList { get; set; }

        public ViewModels.NavigationLinks NavLinks { get; set; }
        private string _curUrl;
        
        /// <summary>
        /// Set from the URL in the constructor; Parse also switches to board mode when the page
        /// text holds the marker string.
        /// </summary>
        bool boardSearch = false;
        
        public SearchResultParser(string curPageUrl)
        {
            NavLinks = new ViewModels.NavigationLinks();

            _curUrl = curPageUrl;
            // A null curPageUrl throws here, before any parsing.
            if (_curUrl.Contains("nav/index"))
            {
                boardSearch = true;
            }
        }
        public void Parse(string content)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();

                doc.LoadHtml(content);

                // Either mode gives the list it fills a new empty instance, so calling Parse again
                // drops earlier results.
                if (boardSearch || content.Contains("天涯导航_版块搜索"))
                {
                    BoardList = new List<DiscussionBoard>();
                    ParseBoardList(doc);
                }
                else
                {
                    ArticleThrdList = new List<ArticleThreadInfo>();
                    ParseArticeThreadList(doc);
                    ParseLinks(doc);
                }

            }
            catch (Exception ex)
            {
                // An exception, such as a bad count in ParseAuthorInfo, stops the parse; items
                // added before it stay in the list.
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }
        private void ParseBoardList(HtmlDocument doc)
        {
            // Only the first div whose class attribute is exactly "p" is read, so a class list
            // like "p x" does not match. Every anchor under it, at any depth, becomes a board.
            HtmlNode divForumsNode = doc.DocumentNode.Descendants("div").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p").FirstOrDefault();
            if (divForumsNode != null)
            {
                List<HtmlNode> linkNodes = divForumsNode.Descendants("a").ToList();
                foreach (HtmlNode node in linkNodes)
                {
                    string title = null;
                    string link = null;
                    if (node != null)
                    {
                        title = node.InnerText;
                        link = node.Attributes.Contains("href") ? node.Attributes["href"].Value : null;
                    }
                    // Anchors without an href are skipped. The href is HTML-decoded before
                    // resolution, so entities such as &amp; in query strings become plain
                    // characters.
                    if (title != null && link != null)
                    {
                        link = WelriTia.Utility.Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));
                        DiscussionBoard board = new DiscussionBoard(title, link);
                        BoardList.Add(board);
                    }
                }
            }

        }

        private void ParseArticeThreadList(HtmlDocument doc)
        {
            HtmlNode[] divNodePArray = doc.DocumentNode.Descendants("div")
                .Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p").ToArray();
            // The thread layout must hold exactly two such divs; any other count leaves the list
            // empty.
            if (divNodePArray.Length != 2)
            {
                return;
            }

            // The second div holds the threads. Only its direct p children are read, and in each
            // of them only the first direct a child.
            HtmlNode divNodeP1 = divNodePArray[1];

            HtmlNode[] nodes = divNodeP1.ChildNodes.Where(x => x.Name == "p").ToArray();
            foreach (HtmlNode node in nodes)
            {
                HtmlNode linkNode = node.ChildNodes.Where(x => x.Name == "a").FirstOrDefault();

                string title = null;
                string link = null;
                if (linkNode != null)
                {
                    title = linkNode.InnerText;
                    link = linkNode.Attributes.Contains("href") ? linkNode.Attributes["href"].Value : null;
                }
                if (title != null && link != null)
                {
                    link = WelriTia.Utility.Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));
                    ArticleThreadInfo thrd = new ArticleThreadInfo();
                    // The title is decoded here, while board titles are kept as raw InnerText.
                    thrd.Title = HttpUtility.HtmlDecode(title);
                    thrd.Link = link;

                    // The first direct span holds the counts and author; without it the thread
                    // keeps default counts and no author.
                    HtmlNode spanNode = node.ChildNodes.Where(x => x.Name == "span").FirstOrDefault();
                    if (spanNode != null)
                    {
                        string AuthorInfo = spanNode.InnerText;

                        ParseAuthorInfo(thrd, AuthorInfo);
                    }

                    ArticleThrdList.Add(thrd);
                }
            }
        }
        /// <summary>
        /// Expects text like "(120/5 name)": parentheses are trimmed to "120/5 name", which splits
        /// on a space into "120/5" and "name". That gives OriginalAuthor "name", ReadCount 120 and
        /// ReplyCount 5. Any other shape, such as a name containing a space, leaves the thread
        /// unchanged.
        /// </summary>
        private void ParseAuthorInfo(ArticleThreadInfo thrd, string AuthorInfo)
        {
            if (thrd == null || String.IsNullOrEmpty(AuthorInfo))
            {
                return;
            }

            char[] charsToTrim = { '(', ')' };
            string mySubString = AuthorInfo.Trim(charsToTrim);
            string[] sList = mySubString.Split(' ');
            if (sList.Length == 2)
            {
                thrd.OriginalAuthor = sList[1];
                string[] subList = sList[0].Split('/');
                if (subList.Length == 2)
                {
                    // Convert.ToInt32 throws on non-numeric text; the exception reaches the
                    // handler in Parse and ends the parse.
                    thrd.ReadCount = Convert.ToInt32(subList[0]);
                    thrd.ReplyCount = Convert.ToInt32(subList[1]);
                }
            }
        }
        private void ParseLinks(HtmlDocument doc)
        {
            try
            {
                // Several pg divs may exist, and a later one overwrites a label already set by an
                // earlier one. Anchors are matched by exact inner text against four fixed labels;
                // other text, such as page numbers, is ignored.
                HtmlNode[] divLinkNode = doc.DocumentNode.Descendants("div")
                        .Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "pg").ToArray();
                foreach (HtmlNode divNode in divLinkNode)
                {
                    HtmlNode[] aNodes = divNode.ChildNodes.Where(x => x.Name == "a").ToArray();
                    if (aNodes.Length == 0)
                        continue;

                    foreach (HtmlNode aNode in aNodes)
                    {
                        string link = aNode.Attributes.Contains("href") ? aNode.Attributes["href"].Value : null;
                        if (link != null)
                        {
                            link = WelriTia.Utility.Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));
                            switch (aNode.InnerText)
                            {
                                case "首页":
                                    NavLinks.FirstPage = link;
                                    break;
                                case "下一页":
                                    NavLinks.NextPage = link;
                                    break;
                                case "上一页":
                                    NavLinks.PrevPage = link;
                                    break;
                                case "末页":
                                    NavLinks.LastPage = link;
                                    break;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
            }
        }
    }

}
