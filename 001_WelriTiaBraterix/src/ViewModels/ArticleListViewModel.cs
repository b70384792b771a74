/*
 * Holds the state behind an article list page: the thread collection shown on screen, loading
 * flags, paging links and a history of visited list URLs. LoadData and NavigateBack queue a web
 * request and return. The private Callback later parses the response with ArticleListParser, fills
 * the collection and updates curLink and NavStack. It then calls the caller's delegate with the
 * new paging links. Changes to the collection and flags are posted to the UI dispatcher.
 * NavigationLinks is the plain holder of paging URLs that this view model and the parsers share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Resources;
using System.Xml.Serialization;
using System.Text;

using WelriTia.Utility;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;

namespace WelriTia.Braterix.ViewModels
{
    /// <summary>
    /// Plain holder of paging URLs; every one starts null, and a link the parser did not find stays
    /// null.
    /// </summary>
    public class NavigationLinks
    {
        public NavigationLinks()
        {
            FirstPage = null;
            PrevPage = null;
            NextPage = null;
            LastPage = null;

            CurPage = null;
        }
        public string FirstPage { get; set; }
        public string PrevPage { get; set; }
        public string NextPage { get; set; }
        public string LastPage { get; set; }
        public string CurPage { get; set; }

        /// <summary>
        /// Shallow copy of all five URLs; a null src throws NullReferenceException.
        /// </summary>
        public void Copy(NavigationLinks src)
        {
            FirstPage = src.FirstPage;
            PrevPage = src.PrevPage;
            NextPage = src.NextPage;
            LastPage = src.LastPage;

            CurPage = src.CurPage;
        }
    }
    public class ArticleListViewModel : PageViewModelBase
    {
        public ArticleListViewModel()
        {
            ArticleThreadList = new ObservableCollection<ArticleThreadInfo>();
            LoadingStatus = new LoadingStatus();
            NavStack = new List<string>();
        }

        /// <summary>
        /// Stored by LoadData and NavigateBack and invoked by Callback. CleanupCallBacks clears it,
        /// so a load that finishes afterwards calls nobody.
        /// </summary>
        LoadDataUICallback callBack;
        /// <summary>
        /// Tracks whether the thread texts are currently encoded, so a repeated call to
        /// BeforeSerialization or AfterSerialization does nothing.
        /// </summary>
        public bool encoded = false;
        public string ComposeNewArticleLink { get; set; }
        public ObservableCollection<ArticleThreadInfo> ArticleThreadList { get; set; }
        public LoadingStatus LoadingStatus { get; set; }

        public NavigationLinks NavLinks { get; set; }

        public string curLink { get; set; }
        /// <summary>
        /// URLs of loaded list pages, oldest first; the last entry is the page on screen.
        /// </summary>
        public List<string> NavStack { get; set; }

        /// <summary>
        /// Must be paired with AfterSerialization around serialization, so the on-screen texts end
        /// up decoded again.
        /// </summary>
        public void BeforeSerialization()
        {
            if (!encoded)
            {
                foreach (ArticleThreadInfo item in ArticleThreadList)
                {
                    item.EncodeTextProperties();
                }
                encoded = true;
            }
        }
        public void AfterSerialization()
        {
            if (encoded)
            {
                foreach (ArticleThreadInfo item in ArticleThreadList)
                {
                    item.DecodeTextProperties();
                }
                encoded = false;
            }
        }
        public void CleanupCallBacks()
        {
            callBack = null;
        }
        /// <summary>
        /// Reloads curLink with forceRefresh, which bypasses the same-URL check.
        /// </summary>
        public void RefreshData(LoadDataUICallback callBack)
        {
            LoadData(curLink, true, callBack);
        }
        public void LoadData(string link, bool forceRefresh, LoadDataUICallback callBack)
        {
            try
            {
                // The listed parameter names are passed to IsSameUrl for the comparison with the
                // current page. A non-forced load of the already loaded page returns without a
                // request, as does an empty link.
                bool sameUrl = Braterix.Utility.BrateRixUtility.IsSameUrl(curLink, link, "key,chk,idwriter");
                if ((LoadingStatus.IsDataLoaded && !forceRefresh && sameUrl) || String.IsNullOrEmpty(link))
                {
                    return;
                }

                this.callBack = callBack;

                // The clear and the loading flags are posted to the dispatcher; Callback later
                // adds items through the same dispatcher.
                Deployment.Current.Dispatcher.BeginInvoke(() => { ArticleThreadList.Clear(); });

                SetLoadingStatus(false, true);

                if (forceRefresh)
                {
                    // Only forced loads pass through UniqueUrl. Callback strips dummy parameters
                    // from the request URL again before storing curLink.
                    link = WelriTia.Utility.Utilities.UniqueUrl(link);
                }

                HttpRequestData req = new HttpRequestData(link);
                req.AllowRedirect = true;
                WebRequestManager.Instance.QueueRequest(Callback, req, WebRequestPriority.High);

                // Set after queuing; Callback reads it to decide whether to show a failure
                // message.
                ShowNetworkError = true;
            }
            catch (Exception ex)
            {
                // A failure before the request is queued clears both flags without showing any
                // message.
                SetLoadingStatus(false, false);
            }
        }
        /// <summary>
        /// Example: with NavStack [A, B, C] and C on screen, B is requested and both B and C are
        /// removed, leaving [A]. When B loads, Callback pushes it, giving [A, B]. With fewer than
        /// two entries nothing happens and the delegate is not stored.
        /// </summary>
        public void NavigateBack(LoadDataUICallback callBack)
        {
            try
            {
                if (this.NavStack != null && NavStack.Count >= 2)
                {
                    string request = NavStack[NavStack.Count - 2];
                    this.callBack = callBack;

                    Deployment.Current.Dispatcher.BeginInvoke(() => { ArticleThreadList.Clear(); });

                    SetLoadingStatus(false, true);

                    HttpRequestData req = new HttpRequestData(request);
                    req.AllowRedirect = true;
                    WebRequestManager.Instance.QueueRequest(Callback, req, WebRequestPriority.High);

                    NavStack.RemoveRange(NavStack.Count - 2, 2);

                    ShowNetworkError = true;
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Returns the value of the item parameter in curLink, or an empty string. For
        /// "list?item=abc&amp;p=2", itemStart is 5, the value starts at 10 and ends at the &amp; at
        /// 13, giving "abc". With no &amp;, the rest of the URL is taken. A match at index 0 is not
        /// accepted.
        /// </summary>
        public string GetCurrentDiscussionBoardItemId()
        {
            string itemId = "";
            if (curLink != null)
            {
                string itemString = "item=";
                int itemStart = curLink.IndexOf(itemString);
                if (itemStart > 0)
                {
                    int itemEnd = curLink.IndexOf("&", itemStart);
                    if (itemEnd == -1)
                    {
                        itemId = curLink.Substring(itemStart + itemString.Length, curLink.Length - itemStart - itemString.Length);
                    }
                    else if (itemEnd > 0)
                    {
                        itemId = curLink.Substring(itemStart + itemString.Length, itemEnd - itemStart - itemString.Length);
                    }
                }
            }
            return itemId;
        }
        /// <summary>
        /// Posted to the dispatcher so the flags change on the UI thread, whichever thread calls
        /// this.
        /// </summary>
        private void SetLoadingStatus(bool isLoaded, bool isLoading)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.LoadingStatus.IsDataLoaded = isLoaded;
                this.LoadingStatus.IsLoading = isLoading;
            });
        }
        private void Callback(WebRequestHelper request)
        {
            try
            {
                // A null response means the request failed: the flags are cleared, and a message
                // is shown if ShowNetworkError is set.
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(false, false);
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载文章列表失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }

                byte[] bytes = request.ResponseData.Response.ToArray();
                // The body is decoded as UTF-8 regardless of any charset the server declares.
                string content = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                // The final response URI, after any redirect, is the base for resolving relative
                // links.
                ArticleListParser parser = new ArticleListParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                parser.Parse(content);

                this.NavLinks = new NavigationLinks();
                this.NavLinks.FirstPage = parser.FirstPageLink;
                this.NavLinks.NextPage = parser.NextPageLink;
                this.NavLinks.PrevPage = parser.PrevPageLink;
                // LastPage is always null after a load from this handler.
                this.NavLinks.LastPage = null;

                this.ComposeNewArticleLink = parser.ComposeNewPostLink;

                foreach (ArticleThreadInfo thrd in parser.ArticleThrdList)
                {
                    // Each thread is copied into a variable scoped to this iteration, so each
                    // queued lambda adds its own item.
                    ArticleThreadInfo aThrd = new ArticleThreadInfo(thrd);                   
                    Deployment.Current.Dispatcher.BeginInvoke(() => { ArticleThreadList.Add(aThrd); });
                }

                SetLoadingStatus(true, false);

                // curLink is stored only after a successful parse. A failed load keeps the
                // previous value for the same-URL check and for GetCurrentDiscussionBoardItemId.
                curLink = Utilities.RemoveDummyParametersFromUrl(request.RequestData.Url);

                if (callBack != null)
                {
                    callBack(NavLinks);
                }

                // Pushed after the callback; NavigateBack relies on the last entry being the page
                // on screen. A refresh of that page is not pushed again.
                if (NavStack.Count == 0 || Utilities.RemoveDummyParametersFromUrl(NavStack[NavStack.Count - 1]) != curLink)
                {
                    NavStack.Add(request.RequestData.Url);
                }
            }
            catch (Exception ex)
            {
                // Parse errors clear both flags. The list may already hold items queued before the
                // failure.
                SetLoadingStatus(false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载文章列表失败", "确认");
                }
            }
        }
    }
}
