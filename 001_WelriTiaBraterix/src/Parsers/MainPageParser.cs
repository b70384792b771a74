/*
 * Parses HTML from a WAP front page or a focus category page into article lists grouped by
 * category, using HtmlAgilityPack. Parse loads the markup and replaces ArticleListByCategory. For
 * the front page it also fills the header link properties by matching anchor text, and it walks
 * the first p element for categories. For a focus page it walks the same element using a simpler
 * marker rule. Both walks treat text nodes containing 【 or 】 as category boundaries and keep only
 * anchors whose href points at one of two content pages. Exceptions are swallowed or logged, so
 * the results can be partly filled.
 */
using System;
using System.Linq;

using HtmlAgilityPack;

using WelriTia.Braterix.Models;
using WelriTia.Braterix.ViewModels;

using WelriTia.Braterix.Utility;

using WelriTia.Utility;

namespace WelriTia.Braterix.Parsers
{
    /// <summary>
    /// Holds the page URL used to resolve relative links, plus the result properties that
    /// MainPageWAPParser fills.
    /// </summary>
    public class MainPageParser
    {
        /// <summary>
        /// Base address passed to Utilities.ApplyRelativeurl for every extracted link.
        /// </summary>
        protected string _curUrl;

        public string Link_Focus_Social { get; set; }
        public string Link_Focus_Entertainment { get; set; }
        public string Link_Focus_Emotion { get; set; }
        public string Link_Focus_Finance { get; set; }
        public string Link_Forum { get; set; }
        public string Link_HotArticles { get; set; }

        /// <summary>
        /// Replaced by a new, empty list on each Parse call, so results never build up across
        /// calls.
        /// </summary>
        public MainPageArticleListByCategory ArticleListByCategory { get; set; }

        public MainPageParser(string curPageUrl)
        {
            _curUrl = curPageUrl;
        }
    }

    public class MainPageWAPParser : MainPageParser
    {
        public MainPageWAPParser(string curPageUrl)
            : base(curPageUrl)
        {

        }

        /// <summary>
        /// FocusCategory.None selects front-page parsing; any other value selects focus-page
        /// parsing.
        /// </summary>
        public void Parse(string content, FocusCategory category)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);

                // Every anchor in document order; only the header-link lookup uses this array.
                var hrefNodes = doc.DocumentNode.Descendants("a").ToArray();

                ArticleListByCategory = new MainPageArticleListByCategory();

                if (category == FocusCategory.None)
                {
                    Logger.Log("Parsing mainpage");
                    ParseHeadLinks(hrefNodes);
                    ParseMainPageArticleLinks(doc);
                }
                else
                {
                    ParseFocusPageArticleLinks(doc);
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// Each property takes the href of the first anchor whose inner text exactly equals a fixed
        /// label. The href is HTML-decoded (for example, "&amp;amp;" becomes "&amp;") and then
        /// resolved against _curUrl. Any exception is swallowed, and links assigned before it keep
        /// their values.
        /// </summary>
        private void ParseHeadLinks(HtmlNode[] hrefNodes)
        {
            try
            {
                if (hrefNodes.Length > 0)
                {
                    var node = hrefNodes.FirstOrDefault(x => x.InnerText == "导航");
                    string link = node.Attributes.Contains("href") ? node.Attributes["href"].Value : null;
                    this.Link_Forum = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));

                    node = hrefNodes.FirstOrDefault(x => x.InnerText == "热榜");
                    link = node.Attributes.Contains("href") ? node.Attributes["href"].Value : null;
                    this.Link_HotArticles = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));


                    node = hrefNodes.FirstOrDefault(x => x.InnerText == "社会");
                    link = node.Attributes.Contains("href") ? node.Attributes["href"].Value : null;
                    this.Link_Focus_Social = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));

                    node = hrefNodes.FirstOrDefault(x => x.InnerText == "娱乐");
                    link = node.Attributes.Contains("href") ? node.Attributes["href"].Value : null;
                    this.Link_Focus_Entertainment = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));

                    node = hrefNodes.FirstOrDefault(x => x.InnerText == "情感");
                    link = node.Attributes.Contains("href") ? node.Attributes["href"].Value : null;
                    this.Link_Focus_Emotion = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));

                    node = hrefNodes.FirstOrDefault(x => x.InnerText == "财经");
                    link = node.Attributes.Contains("href") ? node.Attributes["href"].Value : null;
                    this.Link_Focus_Finance = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));
                }
            }
            catch (System.Exception)
            {

            }
        }

        /// <summary>
        /// A state machine over the children of the first p element. A text node containing 【热点推荐】
        /// opens a category in content mode. A text node ending in 【 stores the current category
        /// (only if it has items) and starts collecting a name. Anchor texts are appended with a
        /// trailing space while collecting. A text node starting with 】 opens a category named by
        /// the collected text with the trailing space trimmed; for example, anchors "A" and "B"
        /// between the markers give the key "A B".
        /// </summary>
        private void ParseMainPageArticleLinks(HtmlDocument doc)
        {
            try
            {
                var node = doc.DocumentNode.Descendants("p").FirstOrDefault();
                if (node != null)
                {
                    bool categoryOK = false;
                    bool contentOK = false;
                    string categoryName = "";

                    MainPageArticleListInCategory curCategory = null;

                    foreach (var child in node.ChildNodes)
                    {
                        if (child.Name == "#text" && child.InnerText.Contains("【热点推荐】"))
                        {
                            contentOK = true;
                            categoryOK = false;

                            curCategory = new MainPageArticleListInCategory();
                            curCategory.Key = "热点推荐";
                        }
                        else if (child.Name == "#text" && child.InnerText.EndsWith("【"))
                        {
                            if (curCategory != null && curCategory.Count > 0)
                            {
                                this.ArticleListByCategory.Add(curCategory);
                            }

                            curCategory = null;
                            categoryOK = true;
                            contentOK = false;
                            categoryName = "";
                        }
                        else if (child.Name == "#text" && child.InnerText.StartsWith("】"))
                        {
                            if (categoryOK)
                            {
                                categoryOK = false;
                                contentOK = true;

                                curCategory = new MainPageArticleListInCategory();
                                curCategory.Key = categoryName.TrimEnd(new char[] { ' ' });
                            }
                        }

                        if (child.Name == "a" && contentOK != false && categoryOK == false)
                        {
                            string refLink = child.Attributes.Contains("href") ? child.Attributes["href"].Value : "";
                            // Lower-casing makes the path match case-insensitive, and anchors to
                            // any other page are skipped.
                            if (refLink.ToLower().Contains("publicwap/publiccontent.asp")
                                || refLink.ToLower().Contains("techwap/techcontent.asp"))
                            {
                                string href = Utilities.ApplyRelativeurl(_curUrl, refLink);
                                // Each item keeps its category key along with its text and
                                // resolved link.
                                var oneItem = new MainPageArticleListItem(child.InnerText, href, curCategory.Key);
                                curCategory.Add(oneItem);
                            }
                        }
                        else if (child.Name == "a")
                        {
                            if (categoryOK && contentOK == false)
                            {
                                categoryName += child.InnerText + " ";
                            }

                        }
                    }

                    // The last category is added even when it is empty, unlike the categories
                    // closed inside the loop.
                    if (curCategory != null)
                    {
                        this.ArticleListByCategory.Add(curCategory);
                    }
                }
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// A text node that both starts with 【 and ends with 】 opens a category; for example,
        /// "【Foo】" gives the key "Foo". Matching anchors after it are added to that category until
        /// the next marker. Anchors before the first marker are ignored because categoryOK is still
        /// false.
        /// </summary>
        private void ParseFocusPageArticleLinks(HtmlDocument doc)
        {
            try
            {
                var node = doc.DocumentNode.Descendants("p").FirstOrDefault();
                if (node != null)
                {
                    bool categoryOK = false;
                    MainPageArticleListInCategory curCategory = null;
                    
                    foreach (var child in node.ChildNodes)
                    {
                        string text = child.InnerText;
                        if (child.Name == "#text" && text.StartsWith("【") && text.EndsWith("】"))
                        {
                            // A previous category is stored only if it has items.
                            if (curCategory != null && curCategory.Count > 0)
                            {
                                this.ArticleListByCategory.Add(curCategory);
                            }

                            curCategory = new MainPageArticleListInCategory();

                            // TrimStart and TrimEnd remove every leading 【 and every trailing 】,
                            // not just one of each.
                            text = text.TrimStart(new char[] { '【'});
                            text = text.TrimEnd(new char[] { '】' });

                            curCategory.Key = text;

                            categoryOK = true;
                        }

                        if (child.Name == "a")
                        {
                            if (categoryOK)
                            {
                                string refLink = child.Attributes.Contains("href") ? child.Attributes["href"].Value : "";
                                if (refLink.ToLower().Contains("publicwap/publiccontent.asp")
                                    || refLink.ToLower().Contains("techwap/techcontent.asp"))
                                {
                                    string href = Utilities.ApplyRelativeurl(_curUrl, refLink);
                                    var oneItem = new MainPageArticleListItem(child.InnerText, href, curCategory.Key);
                                    curCategory.Add(oneItem);
                                }
                            }
                        }
                    }

                    // As on the front page, the final category is added even if it has no items.
                    if (curCategory != null)
                    {
                        this.ArticleListByCategory.Add(curCategory);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
