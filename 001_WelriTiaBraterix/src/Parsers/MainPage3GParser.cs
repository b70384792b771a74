/*
 * Turns the HTML of a main page or a focus page into groups of article links. Parse loads the
 * markup with HtmlAgilityPack and branches on the category. For FocusCategory.MainPage it reads
 * the navigation links from the first div of class p1 into the inherited Link_* properties, then
 * pairs each p3 heading div with the p div that follows it. For any other category it walks p3
 * paragraphs and p divs in document order and pairs them the same way. Each group becomes a
 * MainPageArticleListInCategory keyed by its heading and added to ArticleListByCategory; only
 * links whose URL contains bbs/art.jsp are kept.
 */
using System;
using System.Linq;
using HtmlAgilityPack;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;

namespace WelriTia.Braterix.Parsers
{
    /// <summary>
    ///
    ///<td width="72"><a href="/bbs/art.jsp?id=M1jNjhDNzQDMiAzM0QzMwEjL">美版SNL:女子垂涎凯瑟琳</a></td>
    /// 
    ///<div align="center" class="p1">
    ///   <a href="/bbs/list.jsp?nav=fm&fid=113" class="link7">社区</a>&nbsp;
    ///  <a href="/bbs/list.jsp?nav=hm&fid=93" class="link7">热榜</a>&nbsp;
    ///  <a href="m/c.jsp?cid=10" class="link7">社会</a>&nbsp;
    ///  <a href="m/c.jsp?cid=13" class="link7">娱乐</a>&nbsp;
    ///  <a href="m/c.jsp?cid=12" class="link7">情感</a>&nbsp;
    ///  <a href="m/c.jsp?cid=11" class="link7">财经</a>&nbsp;
    ///  <a href="hi.jsp" class="link7">隐藏</a>
    /// </div>
    /// <div>
    ///<div class="p3">图片: 
    ///</div>
    ///<div class="p">
    ///<a href="/bbs/art.jsp?id=M5NzJhDxEjYxQjMwATLK" class="link5">每日五图</a><br/>
    ///<a class="link7" href="list2.jsp?f=1&pid1=112&lmcol=1&lm=0&vt=all&theme=list"><img src="thread2.gif" align="left"/>【<font color="red">讨论</font>】</a>
    ///</div>
    ///<div>
    ///<p class="p3">日期: 
    ///<a href="list.jsp?pid1=112&yr=0&mth=0&days=1&lmcol=0&lm=1&vt=all &amp;theme=w0" class="link5">今天</a> 
    ///<a href="list.jsp?pid1=112&yr=0&mth=0&days=3&lmcol=0&lm=1&vt=all  &amp;theme=w0" class="link5">最近3天</a> 
    ///<a href="list.jsp?pid1=112&yr=0&mth=0&days=30&lmcol=0&lm=1&vt=all  &amp;theme=w0" class="link5">最近30天</a> 
    ///<a href="list.jsp?pid1=112&yr=0&mth=0&days=180&lmcol=0&lm=1&vt=all &amp;theme=w0" class="link5">半年以内</a>
    ///</p>
    ///<div class="p">
    ///<a href="/bbs/art.jsp?id=BxZwh2LyI2ZmJ3M3AzL1gjL2T&page=0" class="link1">【从微博看中国】</a>
    ///<br/>
    ///<a href="n002.jsp?f=0&amp;v=7334636&amp;t=一只猫身上，可以发现什么？">一只猫身上，可以发现什么？</a> </div>
    ///<div class="p">
    ///<a href="/bbs/art.jsp?id=lLsN7D5N8DMxEi2MxUD63QTOJ" class="link5">【名师谈】</a>
    ///<br/>
    ///<a href="n002.jsp?f=0&amp;v=69310508&amp;t=受弱点控制而不自知" class="link5">探秘：受弱点控制</a>  
    /// </div>
    ///<div class="p">
    ///<a href="/bbs/art.jsp?id=RNYVhkQsRDYNUC71IkQ" class="link5">【名博】</a>
    ///<br/>
    ///<a href="n002.jsp?f=0&amp;v=36506121&amp;t=一把百用组合钥匙" class="link5">一把百用组合钥匙</a>  
    /// </div>
    ///<div>
    ///<div class="p3">专题：<a href="/m/c.jsp?cid=91" class="link1">联播快讯</a> 
    ///  <a href="/m/c.jsp?cid=91" class="link1">${moreLink?default('')}»更多聚焦</a></div>
    ///<div class="p">
    ///<a href="/bbs/art.jsp?id=sgC2chC0MwIzUjMykjAcNMY" class="link5">郭德纲澄清离婚传闻</a></div>
    ///<div class="p">
    ///<a href="/bbs/art.jsp?id=NIjAcBiQQiFFBxDwGEhZ0l7g1" class="link5">房贷渐入史上最严时代</a></div>
    ///<div class="p">
    ///<a href="/bbs/art.jsp?id=sgC2chC0MwIzUjMykjAcNMY" class="link1">郭德纲离婚：与前妻已和解</a></div>
    ///<div class="p">
    ///<a href="/bbs/art.jsp?id=1gzAxhAwRAM2ADMgQzM4ATL" class="link1">烟草专卖监管调整有望</a></div>     
    /// </div>
    /// 
    /// <div>生活时尚:<a href="/bbs/list.jsp?item=888soo&amp;nav=0&amp;pid=4192">电脑网络</a> <a href="/bbs/list.jsp?item=888soo&amp;nav=0&amp;pid=4194">科学探索</a> <a href="/bbs/list.jsp?item=888soo&amp;nav=0&amp;pid=4191">手机卡券</a></div>
    /// 
    /// <div>
    /// <div align="center" class="h1">
    ///  <a href="m/c.jsp?cid=13" title="娱乐频道" class="link2">娱乐</a>&nbsp; 
    ///  <a href="m/c.jsp?cid=12" title="情感频道" class="link2">情感</a>&nbsp;
    ///  <a href="m/c.jsp?cid=11" title="财经频道" class="link2">财经</a>&nbsp;
    /// </div>
    ///  <a href="/bbs/art.jsp?id=sgC2chC0MwIzUjMykjAcNMY" class="link5">郭德纲澄清离婚传闻</a></div>
    ///
    ///</div>
    ///
    /// </summary>
    public class MainPage3GParser : MainPageParser
    {
        /// <summary>
        /// Passes the page URL on to MainPageParser; relative hrefs are later resolved against
        /// _curUrl.
        /// </summary>
        public MainPage3GParser(string curPageUrl)
            : base(curPageUrl)
        {
        }

        /// <summary>
        /// content is the raw page HTML and category picks which layout is read. Any exception is
        /// logged and swallowed, so after a failure ArticleListByCategory holds only the groups
        /// added before the error.
        /// </summary>
        public void Parse(string content, FocusCategory category)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(content);

                // Kept in document order, which the main-page path relies on to pair each heading
                // div with the div right after it.
                HtmlNode[] divNodes = doc.DocumentNode.Descendants("div").ToArray();
                // Replaced on every call, so groups from an earlier parse never carry over into
                // this one.
                ArticleListByCategory = new MainPageArticleListByCategory();

                if (category == FocusCategory.MainPage)
                {
                    Logger.Log("Parsing mainpage");
                    // The navigation bar is picked out here, while ParseMainPageArticleLinks still
                    // receives every div on the page.
                    var divNodeP1 = divNodes.Where(n => n.Attributes.Contains("class") && n.Attributes["class"].Value == "p1").ToArray();
                    ParseHeadLinks(divNodeP1);
                    ParseMainPageArticleLinks(divNodes);
                }
                else
                {
                    // On focus pages the headings are p elements of class p3, so paragraphs and
                    // divs are gathered together in one document-order list. The class must match
                    // exactly: an element whose class attribute holds several classes, e.g. "p
                    // link", is not picked.
                    var pDivNodes = (from x in doc.DocumentNode.DescendantNodes()
                                     where (x.Name == "p" && x.Attributes.Contains("class") && x.Attributes["class"].Value == "p3") ||
                                         (x.Name == "div" && x.Attributes.Contains("class") && x.Attributes["class"].Value == "p")
                                     select x).ToArray();
                    ParseFocusPageArticleLinks(pDivNodes);
                }
            }
            catch(Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Reads only the first p1 div and matches its anchors by exact inner text, so extra
        /// whitespace inside an anchor stops a match. A missing label leaves its Link_* property
        /// unchanged, while a label whose anchor has no href sets the property to null. Hrefs are
        /// stored as written, still relative, e.g. m/c.jsp?cid=10.
        /// </summary>
        private void ParseHeadLinks(HtmlNode[] divNodes)
        {
            var divNodeP1 = divNodes.Where(n => n.Attributes.Contains("class") && n.Attributes["class"].Value == "p1").ToArray();
            if (divNodeP1.Length > 0)
            {
                var links = divNodeP1[0].Descendants("a").ToArray();
                HtmlNode link = null;
                // If the bar repeats a label, FirstOrDefault takes the first anchor with that
                // text.
                link = links.FirstOrDefault(x => x.InnerText == "社区");
                if (link != null)
                    Link_Forum = link.Attributes.Contains("href") ? link.Attributes["href"].Value : null;
                
                link = links.FirstOrDefault(x => x.InnerText == "热榜");
                if (link != null)
                    Link_HotArticles = link.Attributes.Contains("href") ? link.Attributes["href"].Value : null;
                
                link = links.FirstOrDefault(x => x.InnerText == "社会");
                if (link != null)
                    Link_Focus_Social = link.Attributes.Contains("href") ? link.Attributes["href"].Value : null;
                
                link = links.FirstOrDefault(x => x.InnerText == "娱乐");
                if (link != null)
                    Link_Focus_Entertainment = link.Attributes.Contains("href") ? link.Attributes["href"].Value : null;
                
                link = links.FirstOrDefault(x => x.InnerText == "情感");
                if (link != null)
                    Link_Focus_Emotion = link.Attributes.Contains("href") ? link.Attributes["href"].Value : null;
               
                link = links.FirstOrDefault(x => x.InnerText == "财经");
                if (link != null)
                    Link_Focus_Finance = link.Attributes.Contains("href") ? link.Attributes["href"].Value : null;
            }
        }

        /// <summary>
        /// Works over divs of class p3 (headings) and p (bodies) in document order. A p div that
        /// comes before every heading becomes the 热点推荐 group. After that, each p3 immediately
        /// followed by a p forms one group. Example: classes [p, p3, p, p, p3, p] give 热点推荐 from
        /// index 0, then groups from the pairs at 1–2 and 4–5, while the p at index 3 is ignored.
        /// </summary>
        private void ParseMainPageArticleLinks(HtmlNode[] divNodes)
        {
            var sectionDivNodes = divNodes.Where(n => n.Attributes.Contains("class") && (n.Attributes["class"].Value == "p3" || n.Attributes["class"].Value == "p")
                ).ToArray();

            if (sectionDivNodes.Length > 0)
            {
                // The hot group is added even when it holds no links, unlike the paired groups
                // below, which need at least one.
                if (sectionDivNodes[0].Attributes["class"].Value == "p")
                {
                    //热点推荐
                    var divLinkNodes = sectionDivNodes[0].Descendants("a").Where(x => x.Attributes.Contains("href")
                        && x.Attributes["href"].Value.Contains("bbs/art.jsp")).ToArray();
                    MainPageArticleListInCategory hots = new MainPageArticleListInCategory();
                    foreach (var ha in divLinkNodes)
                    {
                        MainPageArticleListItem article = new MainPageArticleListItem(
                            ha.InnerText, Utilities.ApplyRelativeurl(_curUrl, ha.Attributes["href"].Value), "热点推荐");
                        hots.Add(article);
                    }
                    hots.Key = "热点推荐";
                    ArticleListByCategory.Add(hots);
                }

                // The loop stops one short of the end so that [i + 1] stays in range, and a
                // trailing p3 yields nothing. With fewer than two nodes the loop does not run.
                for (int i = 0; i < sectionDivNodes.Length - 1; i++)
                {
                    if (sectionDivNodes[i].Attributes["class"].Value == "p3" &&
                        sectionDivNodes[i + 1].Attributes["class"].Value == "p")
                    {
                        string category = GetCategoryFromDivP3(sectionDivNodes[i]);
                        MainPageArticleListInCategory articleListInCategory = GetArticleListFromDivP(sectionDivNodes[i + 1], category);
                        // The joined heading text ends with a space, so it is trimmed here, e.g.
                        // "A B " becomes the key "A B".
                        articleListInCategory.Key = category.Trim();
                        if (articleListInCategory.Count > 0)
                            ArticleListByCategory.Add(articleListInCategory);
                    }
                }
            }
        }

        /// <summary>
        /// Joins the text of every anchor that has an href and exactly one child node, putting a
        /// space after each one. Text outside the anchors, such as a leading label, is not
        /// included, and with no such anchor the result is empty.
        /// </summary>
        private string GetCategoryFromDivP3(HtmlNode divNodeP3)
        {
            string category = "";
            // ChildNodes.Count == 1 keeps anchors that hold a single node, such as plain text, and
            // drops anchors with mixed content, e.g. an image followed by text.
            var links = divNodeP3.Descendants("a").Where(x => x.Attributes.Contains("href") && x.ChildNodes.Count == 1).ToArray();
            foreach (var link in links)
            {
                category += link.InnerText + " ";
            }
            category.TrimEnd(' ');
            return category;
        }

        /// <summary>
        /// Collects the anchors in one body div, tags each with the trimmed category, and returns
        /// the list. Anchors whose targets do not contain bbs/art.jsp are skipped, so a body can
        /// yield an empty list, which the caller does not add.
        /// </summary>
        private MainPageArticleListInCategory GetArticleListFromDivP(HtmlNode divNodeP, string category)
        {
            var links = divNodeP.Descendants("a").Where(x => x.Attributes.Contains("href")).ToArray();
            MainPageArticleListInCategory articleListInCategory = new MainPageArticleListInCategory();
            foreach (var link in links)
            {
                // Skips anchors with empty text and anchors that contain an element named image.
                if (link.InnerText != "" && link.Descendants("image").ToArray().Length == 0)
                {
                    // Here the bbs/art.jsp test runs on the resolved URL, unlike in the hot and
                    // focus paths, which test the raw href.
                    string linkUrl = Utilities.ApplyRelativeurl(_curUrl, link.Attributes["href"].Value);
                    if(linkUrl.Contains("bbs/art.jsp"))
                    {
                        MainPageArticleListItem articleInLis = new MainPageArticleListItem(link.InnerText, linkUrl, category.Trim());
                        articleListInCategory.Add(articleInLis);
                    }
                }
            }
            return articleListInCategory;
        }

        /// <summary>
        /// Pairs each p3 paragraph with the p div right after it; a div after a div, or a paragraph
        /// after a paragraph, forms no group. Example: nodes [p, div, div, p, div] give groups from
        /// the pairs at 0–1 and 3–4, and the div at index 2 is dropped. Unlike the main-page path,
        /// a group is added even with no links. An exception ends the loop silently and keeps the
        /// groups already added.
        /// </summary>
        private void ParseFocusPageArticleLinks(HtmlNode[] p_div_Nodes)
        {
            try
            {
                for (int i = 0; i < p_div_Nodes.Length - 1; i++)
                {
                    HtmlNode p = p_div_Nodes[i];
                    HtmlNode div = p_div_Nodes[i + 1];
                    bool isTitle = (p.Name == "p");
                    bool isContent = (div.Name == "div");
                    if (isTitle && isContent)
                    {
                        // The section name is the first non-blank text node of the title, e.g.
                        // "日期: " followed by anchors gives "日期:". With no such text node, the
                        // section falls back to "热点推荐".
                        var labelText = p.Descendants("#text").FirstOrDefault(x => x.InnerText.Trim() != "");
                        string category = (labelText == null) ? "热点推荐" : labelText.InnerText;
                        // Only the raw href is tested, and the anchor's inner text is used as the
                        // title unchanged, whitespace included.
                        var links = div.Descendants("a").Where(x => x.Attributes.Contains("href")
                            && x.Attributes["href"].Value.Contains("bbs/art.jsp")).ToArray();
                        MainPageArticleListInCategory articleListInCategory = new MainPageArticleListInCategory();
                        foreach (var link in links)
                        {
                            string linkUrl = Utilities.ApplyRelativeurl(_curUrl, link.Attributes["href"].Value);
                            MainPageArticleListItem articleInLis = new MainPageArticleListItem(link.InnerText, linkUrl, category.Trim());
                            articleListInCategory.Add(articleInLis);
                        }
                        articleListInCategory.Key = category.Trim();
                        ArticleListByCategory.Add(articleListInCategory);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
