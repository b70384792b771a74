/*
 * Parses an HTML ranking page into a list of article entries and a set of navigation links,
 * resolving each href by HTML-decoding it and applying it to the page URL given at construction.
 * Parse creates a fresh list and then runs ParseHeaderLinks before ParseArticleLinks. The order
 * matters because the header pass sets IsTopRankedBoardList, which the article pass uses to skip
 * some links. Exceptions are logged, leaving whatever was parsed before the failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using WelriTia.Utility;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;

namespace WelriTia.Braterix.Parsers
{
	public class ReBangParser
	{
		/// <summary>
		/// Base URL against which every relative href is resolved.
		/// </summary>
		private string _curUrl;
		public string Link_Rebang_ArticleRank_MainBoard { get; set; }
		public string Link_Rebang_ArticleRank_SubBoard { get; set; }
		public string Link_Rebang_ArticleRank_CityBoard { get; set; }
		public string Link_Rebang_BoardRank { get; set; }
		public List<ArticleThreadInfo> ArticleList { get; set; }
		/// <summary>
		/// True only when the header paragraph exists but its first linked anchor is not the
		/// board-rank link; it stays false when the paragraph is missing.
		/// </summary>
		public bool IsTopRankedBoardList { get; set; }
		
		public ReBangParser(string curPageUrl)
		{
			_curUrl = curPageUrl;
			this.Link_Rebang_ArticleRank_MainBoard = null;
			this.Link_Rebang_ArticleRank_SubBoard = null;
			this.Link_Rebang_ArticleRank_CityBoard = null;
			this.Link_Rebang_BoardRank = null;
			this.IsTopRankedBoardList = false;
		}

		public void Parse(string content)
		{
			try
			{
				HtmlDocument doc = new HtmlDocument();

				doc.LoadHtml(content);
    
				ArticleList = new List<ArticleThreadInfo>();

				ParseHeaderLinks(doc);

				ParseArticleLinks(doc);
			}
			catch (Exception e)
			{
				WelriTia.Utility.Logger.Log(e.ToString());
			}
		}

		private void ParseHeaderLinks(HtmlDocument doc)
		{
			// The class is compared for exact equality, so an element with extra class tokens does
			// not match.
			var headerLinksNode = doc.DocumentNode.Descendants("p").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p4 lk").FirstOrDefault();
			if (headerLinksNode != null)
			{
				// Only the first anchor with an href is examined.
				var aNode = headerLinksNode.ChildNodes.Where(x => x.Name == "a" && x.Attributes.Contains("href")).FirstOrDefault();
				if (aNode != null && aNode.InnerText == "版块排行")
				{
					this.Link_Rebang_BoardRank = _curUrl.ApplyRelativeurl(HttpUtility.HtmlDecode(aNode.Attributes["href"].Value));
					this.IsTopRankedBoardList = false;
				}
				else
				{
					this.IsTopRankedBoardList = true;
				}

			}

			// Main, sub and city article-rank links are looked for only when the page is not a
			// board list.
			if (!this.IsTopRankedBoardList)
			{
				var articleRankLinksNode = doc.DocumentNode.Descendants("div").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p lk").FirstOrDefault();
				if (articleRankLinksNode != null)
				{
					var linkNodes = articleRankLinksNode.ChildNodes.Where(x => x.Name == "a" && x.Attributes.Contains("href")).ToArray();
					foreach (var linkNode in linkNodes)
					{
						// Anchors with any other text are ignored, and a later anchor with the
						// same text overwrites the earlier link.
						switch (linkNode.InnerText)
						{
							case "主版":
								this.Link_Rebang_ArticleRank_MainBoard = _curUrl.ApplyRelativeurl(HttpUtility.HtmlDecode(linkNode.Attributes["href"].Value));
								break;
							case "副版":
								this.Link_Rebang_ArticleRank_SubBoard = _curUrl.ApplyRelativeurl(HttpUtility.HtmlDecode(linkNode.Attributes["href"].Value));
								break;
							case "城市":
								this.Link_Rebang_ArticleRank_CityBoard = _curUrl.ApplyRelativeurl(HttpUtility.HtmlDecode(linkNode.Attributes["href"].Value));
								break;
						}
					}
				}
			}
		}

		private void ParseArticleLinks(HtmlDocument doc)
		{
			// The first div whose class is exactly "p" holds the entries; without it, ArticleList
			// stays empty.
			var articlesHolderDiv = doc.DocumentNode.Descendants("div").Where(x => x.Attributes.Contains("class") && x.Attributes["class"].Value == "p").FirstOrDefault();
			if (articlesHolderDiv != null)
			{
				var aNodes = articlesHolderDiv.Descendants("a").Where(x => x.Attributes.Contains("href")).ToArray();
				foreach (var aNode in aNodes)
				{
					var link = _curUrl.ApplyRelativeurl(HttpUtility.HtmlDecode(aNode.Attributes["href"].Value));
					var title = aNode.InnerText;

					// On board list pages, anchors whose text starts with that prefix are skipped
					// and not added as entries.
					if (this.IsTopRankedBoardList && title.StartsWith("更多"))
					{
						continue;
					}

					// Only the title and link come from the page; the remaining fields are null
					// and zeros.
					ArticleThreadInfo articleInfo = new ArticleThreadInfo(title, link, null, 0, 0);
					ArticleList.Add(articleInfo);
				}
			}
		}
	}
}
