/*
 * Reads one page listing article threads from its HTML. The constructor keeps the page URL, which
 * is passed with every extracted link to Utilities.ApplyRelativeurl. Parse loads the HTML and
 * fills ArticleThrdList from the single div with class p. It then reads the paging links from divs
 * with class lk and the new-post link from the first div with class p3. Results come out through
 * the public properties. Errors are logged and leave whatever was filled before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelriTia.Braterix.Models;
using WelriTia.Utility;

using HtmlAgilityPack;

namespace WelriTia.Braterix.Parsers
{
	public class ArticleListParser
	{
		public List<ArticleThreadInfo> ArticleThrdList { get; set; }
		public string FirstPageLink { get; set; }
		public string NextPageLink { get; set; }
		public string PrevPageLink { get; set; }
		//发帖链接
		public string ComposeNewPostLink { get; set; }

		private string _curUrl;

		public ArticleListParser(string curPageUrl)
		{
			_curUrl = curPageUrl;
		}

		public void Parse(string content)
		{
			try
			{
				HtmlDocument doc = new HtmlDocument();
				doc.LoadHtml(content);
				//parse thread details info

				ArticleThrdList = new List<ArticleThreadInfo>();
				
				ParseArticeThreadList(doc);
				ParseLinks(doc);
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
			}
		}
		/// <summary>
		/// 解析文章摘要
		/// </summary>
		/// <param name="doc"></param>
		private void ParseArticeThreadList(HtmlDocument doc)
		{
			var divs = from n in doc.DocumentNode.Descendants("div")
					   where n.Attributes.Contains("class") && n.Attributes["class"].Value == "p"
					   select n;
			var divAuthorList = divs.ToArray();
			// The class must equal p exactly, and threads are read only when exactly one such div
			// exists; none or several leave ArticleThrdList empty.
			if (divAuthorList.Length != 1)
				return;

			var divAuthor = divAuthorList[0];
			var threadParagraphs = from n in divAuthor.ChildNodes
					   where n.Name == "p"
					   select n;
			HtmlNode tempc;
			string thrTitle;
			string thrLink;
			foreach (var n in threadParagraphs)
			{
				tempc = n.ChildNodes.FirstOrDefault(x => x.Name == "a");
				thrTitle = null;
				thrLink = null;
				if(tempc!=null)
				{
					thrTitle = tempc.InnerText;
					thrLink = tempc.Attributes.Contains("href") ? tempc.Attributes["href"].Value : null;
				}
				// A paragraph is kept only when its first anchor has both text and an href. The
				// href is HTML-decoded before it is combined with the page URL.
				if (thrTitle != null && thrLink != null)
				{
					thrLink = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(thrLink));
					ArticleThreadInfo thrd = new ArticleThreadInfo();

					thrd.Title = HttpUtility.HtmlDecode(thrTitle);
					thrd.Link = thrLink;
					var spanAuthor = n.ChildNodes.FirstOrDefault(x => x.Name == "span");
					if (spanAuthor != null)
					{
						var authorInfo = spanAuthor.InnerText;
						ParseAuthorInfo(thrd, authorInfo);
					}
					ArticleThrdList.Add(thrd);
				}
			}
		}

		private void ParseAuthorInfo(ArticleThreadInfo thrd, string AuthorInfo)
		{
			if (thrd == null || string.IsNullOrEmpty(AuthorInfo))
				return;
			// Example: (12/3 xyz) trims to 12/3 xyz and splits into 12/3 and xyz, giving author
			// xyz, 12 reads and 3 replies. Trim removes only parentheses at the ends, and any
			// extra space makes more than two parts, so then nothing is set.
			var authorString = AuthorInfo.Trim(new char[] { '(', ')' });
			var arry = authorString.Split(new char[] { ' ' });
			if (arry.Length == 2)
			{
				//原作者
				thrd.OriginalAuthor = arry[1];
				//阅读数/回复数
				var countInfo = arry[0].Split(new char[] { '/' });
				if (countInfo.Length == 2)
				{
					// A non-numeric count is left at 0, so the rest of the page is still read.
					int count;
					thrd.ReadCount = int.TryParse(countInfo[0], out count) ? count : 0;
					thrd.ReplyCount = int.TryParse(countInfo[1], out count) ? count : 0;
				}
			}
		}

		/// <summary>
		/// 解析相关链接
		/// </summary>
		/// <param name="doc"></param>
		private void ParseLinks(HtmlDocument doc)
		{
			//解析下一页/上一页
			var divstyle = from n in doc.DocumentNode.Descendants("div")
						   where n.Attributes.Contains("class") && n.Attributes["class"].Value == "lk"
						   select n;

			// Anchors are matched by exact text for the first, next and previous page. If several
			// lk divs carry the same label, the last one wins.
			foreach (var div in divstyle)
			{
				var alinks = from n in div.ChildNodes
							 where n.Name == "a" && (n.InnerText.Equals("首页") || n.InnerText.Equals("下一页") || n.InnerText.Equals("上一页"))
							 select n;
				if (!alinks.Any())
					continue;

				foreach (var n in alinks)
				{
					string href = n.Attributes.Contains("href") ? n.Attributes["href"].Value : null;
					if (href == null)
						continue;

					href = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(href));

					switch (n.InnerText)
					{
						case "首页":
							FirstPageLink = href;
							break;
						case "下一页":
							NextPageLink = href;
							break;
						case "上一页":
							PrevPageLink = href;
							break;
					}
				}
			}

			//解析发帖链接
			var divstyles2 = (from n in doc.DocumentNode.Descendants("div")
							  where n.Attributes.Contains("class") && n.Attributes["class"].Value == "p3"
							  select n);
			if (divstyles2 != null)
			{
				var divstyles2_array = divstyles2.ToArray();
				if (divstyles2_array != null && divstyles2_array.Length > 0)
				{
					// Only the first p3 div is searched, and the first anchor whose text contains
					// the post label supplies the compose link.
					var alinks = from a in divstyles2_array[0].ChildNodes
								 where a.Name == "a" && a.InnerText.Contains("发帖")
								 select a;
					if (alinks != null && alinks.Count() > 0)
					{
						var link = alinks.ToArray()[0].Attributes.Contains("href") ? alinks.ToArray()[0].Attributes["href"].Value : null;
						if (link != null)
						{
							ComposeNewPostLink = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(link));
						}
					}
				}
			}
		}
	}
}
