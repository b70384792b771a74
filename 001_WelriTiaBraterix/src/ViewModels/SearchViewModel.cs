/*
 * Runs thread, author and board searches against the site's mobile search pages and fills two
 * observable lists from the parsed HTML. Each public entry point stores the UI callback, clears
 * the target list, queues a high-priority request and marks loading. The matching completion
 * handler decodes the reply as UTF-8, parses it with SearchResultParser, adds the results, clears
 * the loading flag and calls the stored callback. Because every list change goes through the
 * dispatcher, the clear queued before a request runs ahead of the adds from its reply.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using WelriTia.Braterix.Models;
using WelriTia.Utility;
using WelriTia.Braterix.Parsers;

namespace WelriTia.Braterix.ViewModels {
	public class SearchViewModel : PageViewModelBase {
		private const string SearchLink = "http://3g.braterix.cn/sch/sch.jsp";
		private const string BoardSearchLink = "http://3g.braterix.cn/nav/sch.jsp?idwriter=0&key=0&chk=";

		/// <summary>
		/// Shared by all four entry points, so a new search replaces the callback of one still in
		/// flight.
		/// </summary>
		private LoadDataUICallback callBack;

		public ObservableCollection<ArticleThreadInfo> ArticleThreadList { get; set; }
		public ObservableCollection<DiscussionBoard> BoardList { get; set; }
		public LoadingStatus LoadingStatus { get; set; }

		public NavigationLinks NavLinks { get; set; }

		public string curLink { get; set; }
		public string KeyWords { get; set; }

		public SearchViewModel() {
			ArticleThreadList = new ObservableCollection<ArticleThreadInfo>();
			BoardList = new ObservableCollection<DiscussionBoard>();
			LoadingStatus = new LoadingStatus();
		}

		public void SearchBoard(LoadDataUICallback callBack) {
			try {
				this.callBack = callBack;
				// BoardSearchLink already ends its query with chk=, so the keywords and t=0 are
				// appended with ampersands.
				var link = string.Format("{0}&k={1}&t={2}", BoardSearchLink, HttpUtility.UrlEncode(KeyWords), 0);
				Deployment.Current.Dispatcher.BeginInvoke(() => this.BoardList.Clear());
				HttpRequestData data = new HttpRequestData(link);
				data.AllowRedirect = true;
				WebRequestManager.Instance.QueueRequest(SearchBoardCallback, data, WebRequestPriority.High);
				ShowNetworkError = true;
				SetLoadingStatus(false, true);
			}
			catch (Exception) {
			}
		}

		public void SearchArticle(string item, LoadDataUICallback callback) {
			this.callBack = callback;
			Search(item, "2");
		}

		public void SearchAuthor(string item, LoadDataUICallback callback) {
			this.callBack = callback;
			Search(item, "1");
		}

		/// <summary>
		/// type selects the search kind: SearchAuthor passes 1 and SearchArticle passes 2. The link
		/// becomes SearchLink?k=&lt;URL-encoded KeyWords&gt;&amp;t=&lt;type&gt;, with
		/// &amp;item=&lt;item&gt; appended as it is when item is not empty.
		/// </summary>
		private void Search(string item, string type) {
			try {
				var link = string.Format("{0}?k={1}&t={2}", SearchLink, HttpUtility.UrlEncode(KeyWords), type);

				if (!string.IsNullOrEmpty(item)) {
					link = link + "&item=" + item;
				}

				Deployment.Current.Dispatcher.BeginInvoke(() => this.ArticleThreadList.Clear());
				HttpRequestData data = new HttpRequestData(link);
				data.AllowRedirect = true;
				WebRequestManager.Instance.QueueRequest(Callback, data, WebRequestPriority.High);
				ShowNetworkError = true;
				SetLoadingStatus(false, true);
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// Loads another result page, such as one from NavLinks, and handles it like an article
		/// search. An empty url returns before anything is cleared or queued, but the callback has
		/// already been replaced.
		/// </summary>
		public void NavigateToLink(string url, LoadDataUICallback callback) {
			try {
				this.callBack = callback;
				if (String.IsNullOrEmpty(url))
					return;

				Deployment.Current.Dispatcher.BeginInvoke(() => this.ArticleThreadList.Clear());
				HttpRequestData data = new HttpRequestData(url);
				data.AllowRedirect = true;
				WebRequestManager.Instance.QueueRequest(Callback, data, WebRequestPriority.High);
				ShowNetworkError = true;
				SetLoadingStatus(false, true);
			}
			catch (Exception) {
			}
		}

		/// <summary>
		/// Runs on the dispatcher. (false, true) marks a running request, (true, false) a finished
		/// one, and (false, false) a failure.
		/// </summary>
		private void SetLoadingStatus(bool isLoaded, bool isLoading) {
			Deployment.Current.Dispatcher.BeginInvoke(() => {
				this.LoadingStatus.IsDataLoaded = isLoaded;
				this.LoadingStatus.IsLoading = isLoading;
			});
		}

		private void Callback(WebRequestHelper request) {
			try {
				if (request.ResponseData.Response == null) {
					SetLoadingStatus(false, false);   
					if (ShowNetworkError) Utilities.ShowMessage(" ", "搜索失败, 请检查网络连接是否正常", "确认");
					return;
				}

				var responseData = request.ResponseData.Response.ToArray();
				var html = Encoding.UTF8.GetString(responseData, 0, responseData.Length);
				// The parser gets the final response URI, which can differ from the request URL
				// because redirects are allowed.
				var parser = new SearchResultParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
				parser.Parse(html);
				NavLinks = parser.NavLinks;

				foreach (var item in parser.ArticleThrdList) {
					// A new ArticleThreadInfo per result is captured by its own lambda, so each
					// queued add inserts a different item.
					var aThrd = new ArticleThreadInfo(item);
					Deployment.Current.Dispatcher.BeginInvoke(() => ArticleThreadList.Add(aThrd));
				}

				SetLoadingStatus(true, false);
				curLink = Utilities.RemoveDummyParametersFromUrl(request.RequestData.Url);

				// The callback is called directly rather than through the dispatcher, and before
				// the empty-result message is shown.
				if (callBack != null) {
					this.callBack(NavLinks);
				}
				
				if (parser.ArticleThrdList == null || parser.ArticleThrdList.Count == 0) {
					Utilities.ShowMessage(" ",   "没有找到相关的帖子，请尝试不同的关键词", "确定");
				}
			}
			catch (Exception) {
				SetLoadingStatus(false, false);
				if (ShowNetworkError) Utilities.ShowMessage(" ", "搜索失败", "确认");
			}
		}

		private void SearchBoardCallback(WebRequestHelper request) {
			try {
				if (request.ResponseData.Response == null) {
					SetLoadingStatus(false, false);
					if (ShowNetworkError) Utilities.ShowMessage(" ", "搜索失败, 请检查网络连接是否正常", "确认");
					return;
				}

				var responseData = request.ResponseData.Response.ToArray();
				var html = Encoding.UTF8.GetString(responseData, 0, responseData.Length);
				var parser = new SearchResultParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
				parser.Parse(html);
				// NavLinks is set to null here, so the callback receives null for board searches.
				NavLinks = null;

				foreach (var item in parser.BoardList) {
					var board = item;
					Deployment.Current.Dispatcher.BeginInvoke(() => BoardList.Add(board));

				}

				SetLoadingStatus(true, false);

				if (callBack != null) {
					this.callBack(NavLinks);
				}

				if (parser.BoardList == null || parser.BoardList.Count == 0) {
					Utilities.ShowMessage(" ", "没有找到相关的版块，请尝试不同的关键词", "确定");
				}

			}
			catch (Exception) {
				SetLoadingStatus(false, false);
				if (ShowNetworkError) Utilities.ShowMessage(" ", "搜索失败", "确认");
			}
		}
	}
}
