/*
 * Reads the HTML of an online account page with HtmlAgilityPack and turns it into lists of
 * bookmarked posts or short messages, plus page navigation links. Each parse method resets its
 * list, finds a div by exact class value and builds entries from its paragraphs. Every href is
 * resolved against the page URL given to the constructor. Both methods end by reading the
 * navigation links from the same document. Any exception is logged and stops the parse, keeping
 * the entries gathered so far and leaving NavLinks as it was.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HtmlAgilityPack;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;

namespace WelriTia.Braterix.Parsers
{
    /// <summary>
    /// 解析（http://www.braterix.cn/new/PublicForum/MyBraterix.asp?idwriter=xxx）的收藏帖子的解析器
    /// </summary>
    public class MyBrateRixParser
    {
        /// <summary>
        /// Base URL for turning the page's relative hrefs into absolute links.
        /// </summary>
        private string _curUrl;

        public List<OnlineBookMarkedArticle> BookMarkedArticles { get; set; } // 收藏的文章列表
        public List<BraterixMessage> Messages { get; set; } // 短消息列表

        public NavigationLinks NavLinks { get; set; } // 导航链接

        public MyBrateRixParser(string curPageUrl)
        {
            this._curUrl = curPageUrl;
        }

        public void ParseBookMarkedArticles(string content)
        {
            try
            {
                this.BookMarkedArticles = new List<OnlineBookMarkedArticle>();
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);

                HtmlNode pNode = doc.DocumentNode.Descendants("div").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p").FirstOrDefault();
                if (pNode!=null)
                {
                    HtmlNode[] pChildren = pNode.Descendants("p").ToArray();//找到所有“p”
                    foreach (HtmlNode p in pChildren)
                    {
                        HtmlNode[] arts = p.Descendants("a").ToArray();
                        // Only paragraphs with exactly two anchors count: the first gives the
                        // title and post link, and the second gives the action. Other paragraphs
                        // are skipped.
                        if(arts != null && arts.Length == 2)
                        {
                            string title = HttpUtility.HtmlDecode(arts[0].InnerText);
                            string url = arts[0].Attributes["href"].Value;
                            url = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(url));
                            string opr = arts[1].InnerText;
                            string oprLink = arts[1].Attributes["href"].Value;
                            oprLink = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(oprLink));

                            // An entry is kept only when the action text is the fixed delete label
                            // and the post link contains "BBS/ART.JSP" in any letter case.
                            if (opr == "删除" && url.ToUpper().Contains("BBS/ART.JSP"))
                            {
                                var article = new OnlineBookMarkedArticle
                                {
                                    Title = title,
                                    Link = url,
                                    LinkToDelete = oprLink,
                                };
                                BookMarkedArticles.Add(article);
                            }
                        }
                    }
                }

                this.NavLinks = ParseNavigationLinks(doc);
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        public void ParseMessages(string content)
        {
            try
            {
                Messages = new List<BraterixMessage>();
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);

                HtmlNode pNode = doc.DocumentNode.Descendants("div").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p lk").FirstOrDefault();
                if (pNode != null)
                {
                    // Paragraphs inside the "p lk" div are kept only if their class starts with
                    // "lk".
                    HtmlNode[] pChildren = pNode.Descendants("p").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value.StartsWith("lk")).ToArray(); ;//找到所有“p”
                    foreach (HtmlNode p in pChildren)
                    {
                        HtmlNode[] node = p.Descendants("#text").ToArray();
                        // The first three text nodes are read as author, date and body, so a
                        // paragraph with five text nodes keeps only the first three. A paragraph
                        // with fewer than three is skipped.
                        if (node != null && node.Length >= 3) // Author, PostDate, Content
                        {
                            string author = HttpUtility.HtmlDecode(node[0].InnerText);
                            string postDate = HttpUtility.HtmlDecode(node[1].InnerText);
                            string content2 = HttpUtility.HtmlDecode(node[2].InnerText);
                            BraterixMessage message = new BraterixMessage
                            {
                                Author = author,
                                PostDate = postDate,
                                Content = content2.TrimEnd(),
                            };
                            Messages.Add(message);
                        }
                    }
                }

                this.NavLinks = ParseNavigationLinks(doc);
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        private NavigationLinks ParseNavigationLinks(HtmlDocument doc)
        {
            // Returns null when the page has no "pg" div, so NavLinks then becomes null rather
            // than an empty set.
            HtmlNode pgNode = doc.DocumentNode.Descendants("div").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "pg").FirstOrDefault();

            if (pgNode == null)
            {
                return null;
            }

            NavigationLinks nav = new ViewModels.NavigationLinks();
            HtmlNode[] link = pgNode.Descendants("a").ToArray();

            if (link != null)
            {
                foreach (HtmlNode ln in link)
                {
                    string url = ln.Attributes["href"].Value;
                    url = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(url));

                    // Anchors are matched by exact text against the first, previous, next and last
                    // page labels. Other anchors are ignored, and a label that is missing leaves
                    // that property as the new object has it.
                    if (ln.InnerText == "首页")
                    {
                        nav.FirstPage = url;
                    }
                    else if (ln.InnerText == "上一页")
                    {
                        nav.PrevPage = url;
                    }
                    else if (ln.InnerText == "下一页")
                    {
                        nav.NextPage = url;
                    }
                    else if (ln.InnerText == "末页")
                    {
                        nav.LastPage = url;
                    }
                }
            }

            return nav;
        }
    }
}
