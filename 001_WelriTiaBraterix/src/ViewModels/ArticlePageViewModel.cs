using System;
using System.Linq;
using System.Windows;
using WelriTia.Utility;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Control;
using System.Threading;

namespace WelriTia.Braterix.ViewModels
{
    /// <summary>
    /// View model for one thread page: loads pages online or from the offline cache, pages and
    /// jumps, and can prefetch the next page into a separate parser and status.
    /// </summary>
    public class ArticlePageViewModel : PageViewModelBase
    {
        #region Common properties
        private WebRequestHelper RequestHelper { get; set; }
        public NavigationLinks NavLinks { get; set; }
        public string CurLink { get; set; }
        public LoadingStatus LoadingStatus { get; set; }
        public Visibility HelpPanelVisibility { get; set; }
        public Visibility OfflineModeIconVisibility { get; set; }
        public int? CachedArticleCurPageNumber { get; set; }

        private ArticleThread _articleThread;
        public ArticleThread ArticleThrd
        {
            get
            {
                return _articleThread;
            }
            set
            {
                _articleThread = value;
                NotifyPropertyChanged("ArticleThrd");
            }
        }

        public bool IsFromFavoriateView { get; set; }

        public bool ReadingInOfflineMode { get; set; }

        public string ArticleFirstPageLink { get; set; }

        #region pre-download related private variables
        private LoadingStatus preloadingStatus = null;
        private ArticleParser preloadedArticleParser = null;
        private string preloadedUrl;
        /// <summary>
        /// Only ever assigned here, so prefetches are never cancelled through this flag.
        /// </summary>
        private bool curPrefetchCancelled = false;
        /// <summary>
        /// Set once by SetCachedArticle and kept afterwards; offline paging assumes it is non-null.
        /// </summary>
        private OfflineCachedArticleThread cachedArticleThrd = null;

        #endregion

        private BrateRixEndPoint endPointType;
        /// <summary>
        /// Pending UI callback; LoadParsedArticles calls it once and clears it, and a non-null
        /// value tells the prefetch callback a user is waiting for the page.
        /// </summary>
        private LoadDataUICallback callBack;
        /// <summary>
        /// Guards callBack and preloadingStatus between NextPage and the prefetch callback.
        /// </summary>
        private object locker = new object();

        #endregion

        #region Constructor
        public ArticlePageViewModel()
        {
            ArticleThrd = new ArticleThread();
            LoadingStatus = new LoadingStatus();
            preloadingStatus = new LoadingStatus();
        }
        #endregion


        #region Method to load content

        /// <summary>
        /// Converter the Html-encoded property in the ArticleThread object to Text property which is encoded only by "xml encoding". 
        /// So that the serailzation by XmlSerializer won't choke on the <, > characters
        /// </summary>
        public void BeforeSerialization()
        {
            // The flag keeps encoding from running twice, which would double-encode the text.
            if (ArticleThrd != null && !encoded)
            {
                ArticleThrd.EncodeTextProperties();
                encoded = true;
            }
        }

        /// <summary>
        /// True between BeforeSerialization and AfterSerialization, so each runs at most once per
        /// cycle.
        /// </summary>
        public bool encoded = false;

        /// <summary>
        /// Convert back the properties, so the UI can display it normally.
        /// </summary>
        public void AfterSerialization()
        {
            if (ArticleThrd != null && encoded)
            {
                ArticleThrd.DecodeTextProperties();
                encoded = false;
            }
        }



        /// <summary>
        /// Add the current article to the online bookmark.
        /// </summary>
        /// <param name="callBack">The method to notify UI with page navigation links</param>
        public void AddOnlineBookMark(LoadDataUICallback callBack)
        {
            // Without a bookmark link there is nothing to request.
            if (string.IsNullOrEmpty(ArticleThrd.LinkToBookMark))
            {
                return;
            }

            // Prepare the net runnable request
            var newRequest = new HttpRequestData(ArticleThrd.LinkToBookMark);
            newRequest.AllowRedirect = true;

            // Download the article
            WebRequestManager.Instance.QueueRequest(BookMarkCallback,
                newRequest, WebRequestPriority.High);
        }


        /// <summary>
        /// Only the first call takes effect; later indexes are ignored while a cached thread is
        /// already set.
        /// </summary>
        public void SetCachedArticle(int cachedArticleIndex)
        {
            if (cachedArticleThrd == null)
            {
                cachedArticleThrd = OfflineReadingViewModel.SharedInstance.CachedArticleWrappers[cachedArticleIndex].ArticleThread;
            }
        }


        /// <summary>
        /// Request to jump to next specific page. If that page is available in the pre-download queue, the pre-downloaded
        /// page will be displayed; Otherwise, network call will be executed to download the required page.
        /// </summary>
        /// <param name="pageNumber">The number of the page to jump to</param>
        /// <param name="callBack">The method to notify UI with page navigation links</param>
        public void JumpToPage(int pageNumber, LoadDataUICallback callBack)
        {
            // Offline, a cached page loads locally; a page that is not cached but positive falls
            // through to the online link, and zero or less does nothing.
            if (this.ReadingInOfflineMode)
            {
                if(cachedArticleThrd.HasCachedPage(pageNumber))
                {
                    this.ArticleThrd.ClearArticleListInUIThread();
                    ArticleContentViewer.ClearLoadingStack();
                    this.LoadLocalData(pageNumber, callBack);
                    return;
                }
                else if (pageNumber <= 0)
                {
                    return;
                }
            }



            string link = null;
            // The link template carries a {PGNumber} placeholder; page 7 turns "...{PGNumber}..."
            // into "...7...".
            if (ArticleThrd.JumpToPageLink != null)
            {
                link = ArticleThrd.JumpToPageLink;
                link = link.Replace("{PGNumber}", pageNumber.ToString());
            }

            // If current browse mode is to view original author's articles, replace the "&p=1" with "&p=2".
            if (ArticleThrd.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly)
            {
                // Author-only mode ignores the template and rewrites p on the current link, so
                // link stays non-null even if JumpToPageLink was null.
                link = WelriTia.Utility.Utilities.SetQueryParameter(this.CurLink, "p", pageNumber.ToString());
            }

            // A null link makes LoadData fall back to the thread's own link.
            LoadData(link, false, callBack);
        }


        /// <summary>
        /// Request to display previous page. If that page is available in the pre-download queue, 
        /// the pre-downloaded page will be displayed; Otherwise, network call will be executed 
        /// to download the required page.
        /// </summary>
        /// <param name="callBack">The method to notify UI with page navigation links</param>
        public void PrevPage(LoadDataUICallback callBack)
        {
            ArticleThrd.ClearArticleListInUIThread();
            ArticleContentViewer.ClearLoadingStack();
            if (ReadingInOfflineMode)
            {
                // In author-only mode cached pages are numbered in steps of 5, so from page 10
                // previous is 5 and next is 15.
                int step = ArticleThrd.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly ? 5 : 1;
                if (cachedArticleThrd.HasCachedPage(ArticleThrd.CurPageNumber - step))
                {
                    int prePageToLoad = ArticleThrd.CurPageNumber - step;                    
                    this.LoadLocalData(prePageToLoad, callBack);
                    return;
                }
            }

            LoadData(ArticleThrd.PrevPageLink, false, callBack);
        }

        /// <summary>
        /// Request to display next page. If that page is available in the pre-download queue, the pre-downloaded page
        /// will be displayed; Otherwise, network call will be executed to download the required page.
        /// </summary>
        /// <param name="callBack">The method to notify UI with page navigation links</param>
        public void NextPage(LoadDataUICallback callBack)
        {
            // No known next page means the thread's last page is showing; it stays on screen.
            if (NavLinks == null || string.IsNullOrEmpty(NavLinks.NextPage)) return;
            ArticleThrd.ClearArticleListInUIThread();
            ArticleContentViewer.ClearLoadingStack();           

            if (ReadingInOfflineMode)
            {
                int step = ArticleThrd.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly ? 5 : 1;
                if (cachedArticleThrd.HasCachedPage(ArticleThrd.CurPageNumber + step))
                {
                    int nextPageToLoad = ArticleThrd.CurPageNumber + step;
                    this.LoadLocalData(nextPageToLoad, callBack);
                    return;
                }
            }

            string toLoadNextPage = NavLinks.NextPage;
            bool shouldQueueRequest = false, shouldLoadImmediately = false;
            // Decide under the lock so the prefetch callback cannot finish between checking its
            // status and storing callBack.
            lock (locker)
            {
                this.callBack = callBack;

                // Check to see if the preloaded page is the one we are looking for.
                if (Utilities.IsSameUrl(toLoadNextPage, preloadedUrl, null))
                {
                    // Prefetch done: show it now. Still loading: keep callBack set so the prefetch
                    // callback shows it on arrival.
                    if (preloadingStatus.IsDataLoaded)
                    {
                        shouldLoadImmediately = true;
                    }
                    else if (!preloadingStatus.IsDataLoaded && preloadingStatus.IsLoading)
                    {
                        shouldQueueRequest = true;
                    }
                }
            }

            if (shouldLoadImmediately)
            {
                LoadParsedArticles(preloadedArticleParser, toLoadNextPage);
                // The prefetched page is used once; reset so it is not shown again.
                preloadingStatus.SetStatus(false, false, false);
            }
            else if (shouldQueueRequest && !shouldLoadImmediately)
            {
                LoadingStatus.SetStatus(false, true, false);
            }
            else if (!shouldQueueRequest && !shouldLoadImmediately)
            {
                // A request for the current link is still in flight, so a second request is
                // skipped.
                if (RequestHelper != null && Utilities.IsSameUrl(CurLink, RequestHelper.RequestData.Url, null))
                {
                    return;
                }

                LoadData(toLoadNextPage, false, callBack);
            }
        }



        public void LoadLocalData(int pageNumber, LoadDataUICallback callBack)
        {
            try
            {
                int pageNumberToLoad = pageNumber;
                // Pages outside the cached range fall back to the first cached page.
                if (pageNumber < cachedArticleThrd.StartPageNumber
                    || pageNumber > cachedArticleThrd.EndPageNumber)
                {
                    pageNumberToLoad = cachedArticleThrd.StartPageNumber;
                }

                // The null check matters: comparing null to a number is false, so the first load
                // always proceeds.
                if (CachedArticleCurPageNumber == pageNumberToLoad &&
                    CachedArticleCurPageNumber != null)
                {
                    // No need to reload again. It's for the same
                    return;
                }

                string contentInHtml = cachedArticleThrd.LoadContent(pageNumberToLoad);
                string curLink = cachedArticleThrd.GetPageLink(pageNumberToLoad);

                this.callBack = callBack;
                ArticleParser parser = new ArticleParser(cachedArticleThrd.BrowsingMode, curLink);
                parser.Parse(contentInHtml);

                LoadParsedArticles(parser, curLink);
                cachedArticleThrd.CurReadingPage = pageNumberToLoad;
                CachedArticleCurPageNumber = pageNumberToLoad;
                this.OfflineModeIconVisibility = System.Windows.Visibility.Visible;
                NotifyPropertyChanged("OfflineModeIconVisibility");

            }
            catch (Exception) {
                this.SetLoadingStatus(false, false);
                if (this.ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "未知错误导致加载文章失败", "确认");
                }
            }
        }



        /// <summary>
        /// Start loading a url
        /// </summary>
        /// <param name="link">The url to load</param>
        /// <param name="callBack">The method to notify UI with page navigation links</param>
        public void LoadData(string link, bool forceRefresh, LoadDataUICallback callBack)
        {
            endPointType = ConnectionManager.ServerEndPoint;
            // An empty link reloads the thread's own link.
            string newUrl = (string.IsNullOrEmpty(link)) ? ArticleThrd.Link : link;

            // Try to see if there's an entry of the current article in the recent read/favlist
            // if so, we can display the article from the page user last read.
            if (!newUrl.Contains("&p=") && !forceRefresh)
            {
                AbstractArticleThreadInfo recentRead = WelriTia.Braterix.Models.FavoriateArticleManager.SharedInstance.TryGetArticleThread(this.ArticleThrd.Title, newUrl);
                if (recentRead == null)
                {
                    recentRead = WelriTia.Braterix.Models.HistoricalArticleManager.SharedInstance.TryGetArticleThread(this.ArticleThrd.Title, newUrl);
                }

                if (recentRead != null)
                {
                    newUrl = recentRead.CurrentPageLink;
                }
            }


            // If the link to load is the same as is current one, don't load it again.
            if (LoadingStatus.IsDataLoaded && !forceRefresh && CurLink == newUrl)
            {
                return;
            }

            this.callBack = callBack;
            this.SetLoadingStatus(false, true);

            if (forceRefresh)
            {
                // A forced refresh makes the URL unique so a cached response is not reused.
                newUrl = Utilities.UniqueUrl(newUrl);
            }

            if (!string.IsNullOrEmpty(newUrl))
            {
                ArticleThrd.ClearArticleListInUIThread();

                // Prepare the net runnable request
                var newRequest = new HttpRequestData(newUrl);
                newRequest.AllowRedirect = true;
                if (this.RequestHelper != null)
                {
                    // Cancels the previous request, including a running prefetch, so only the
                    // newest page arrives.
                    WebRequestManager.Instance.CancelRequest(this.RequestHelper);
                }

                // Download the article
                WebRequestHelper newHelper = WebRequestManager.Instance.QueueRequest(Callback,
                    newRequest, WebRequestPriority.High);
                RequestHelper = newHelper;
                this.ShowNetworkError = true;

                this.OfflineModeIconVisibility = System.Windows.Visibility.Collapsed;
                NotifyPropertyChanged("OfflineModeIconVisibility");
            }
        }

        #endregion

        #region Callbacks to UI threads
        private void SetLoadingStatus(bool isLoaded, bool isLoading)
        {
            // Status and panel visibility are bound to the UI, so they change on the dispatcher
            // thread.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                 {
                     LoadingStatus.IsDataLoaded = isLoaded;
                     LoadingStatus.IsLoading = isLoading;
                     this.HelpPanelVisibility = (isLoading) ? Visibility.Visible : Visibility.Collapsed;
                     NotifyPropertyChanged("HelpPanelVisibility");
                 });
        }

        private void Callback(WebRequestHelper request)
        {
            try
            {
                // Check if the request timed out, or if there is an empty response
                if (request.ResponseData.Response == null)
                {
                    this.SetLoadingStatus(false, false);
                    if (this.ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载文章失败", "确认");
                    }
                    return;
                }

                // Parse the loaded xml string, and convert into BrateRix data model
                byte[] data = request.ResponseData.Response.ToArray();
                string html = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                // The parser gets the final URI after redirects so relative links resolve against
                // it.
                ArticleParser parser = new ArticleParser(ArticleBrowseMode.FullThread, request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                parser.Parse(html);

                // The request might be redirected, so using the original requested url might be incorrect.
                string url = Utilities.RemoveDummyParametersFromUrl(request.RequestData.Url);
                LoadParsedArticles(parser, url);
            }
            catch (Exception)
            {
                this.SetLoadingStatus(false, false);

                if (this.ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "未知错误导致加载文章失败", "确认");
                }
            }
        }


        /// <summary>
        /// Returns false when applying the page failed; loading is then ended.
        /// </summary>
        private bool LoadParsedArticles(ArticleParser parser, string curUrl)
        {
            bool loadSuccess = true;

            try
            {
                ArticleThread at = parser.ArticleThread;
                this.CurLink = curUrl;
                // Later image and content requests send this page as the referer.
                ArticleContentViewer.Referer = this.CurLink;      // Set it to interception handling

                // Loading the author-only link while logged out returns a login page, so tell the
                // user why.
                if (at.BrowsingMode == ArticleBrowseMode.FullThread && this.CurLink == this.ArticleThrd.LinkToReadOriginalAuthorOnly
                    && parser.OriginalContent.Contains("您还没有登录或登录已经过期，请重新登录")
                    )
                {
                    WelriTia.Utility.Utilities.ShowMessage("提示", "必须登录后才能使用只看楼主功能，您还没有登录或登录已经过期，请重新登录", "确认");
                }

                if (at.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly)
                {
                    if (at.ArticleList == null || at.ArticleList.Count == 0)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(() => App.SharedInstance.NotificationControl.Display("", "提示：当前页没有楼主的回复，请翻到下一页或选择查看所有", null));
                    }
                }


                // An empty page with these markers means a login wall or a deleted thread; tell
                // the user which.
                if (at.ArticleList == null || at.ArticleList.Count == 0)
                {
                    if (parser.OriginalContent.Contains("请登录后继续浏览回帖内容"))
                    {
                        WelriTia.Utility.Utilities.ShowMessage(" ", "提示：匿名浏览只能查看前两页回帖，请登录后继续浏览回帖内容", "确认");
                    }
                }

                if (at.ArticleList == null || at.ArticleList.Count == 0)
                {
                    if (parser.OriginalContent.Contains("该贴不存在"))
                    {
                        WelriTia.Utility.Utilities.ShowMessage(" ", "提示：该贴不存在", "确认");
                    }
                }

                // Add the loaded article to the UI. in one go, all UI objects will be created at once
                // Then, the actual rendering of images and some long paragrah may take longer time.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                     {
                         ArticleThrd.Update(at);
                         ArticleThrd.Link = CurLink;
                     });


                this.SetLoadingStatus(true, false);

                // Save the first/prev/next/last page link. Later, they will be used by the AppBar.
                NavigationLinks navLinks = new NavigationLinks();
                navLinks.FirstPage = at.FirstPageLink;
                navLinks.PrevPage = at.PrevPageLink;
                navLinks.NextPage = at.NextPageLink;
                navLinks.LastPage = at.LastPageLink;
                this.NavLinks = navLinks;



                if (at.ArticleList != null && at.ArticleList.Count > 0)
                {
                    // Use another thread to update the recent history reading list.
                    ThreadStart startOfAnotherThread = () =>
                    {
                        // History and favourites are keyed by the first page link; a thread opened
                        // from favourites keeps the link it was saved under.
                        string url = string.IsNullOrEmpty(at.FirstPageLink) ? this.CurLink : at.FirstPageLink;
                        if (this.IsFromFavoriateView && !string.IsNullOrEmpty(this.ArticleFirstPageLink))
                        {
                            url = this.ArticleFirstPageLink;
                        }

                        Models.HistoricalArticleManager.SharedInstance.AddArticleToRecentList(ArticleThrd.Title, url, this.CurLink);
                        Models.FavoriateArticleManager.SharedInstance.UpdateArticle(this.ArticleThrd.Title, url, this.CurLink, false);
                    };

                    ThreadUtilty.AsynStartDelegate("update recent article list", startOfAnotherThread);

                }

                if (callBack != null)
                {
                    LoadDataUICallback callback = callBack;
                    callBack = null;        // Prevent duplicated call
                    callback(navLinks);
                }

                
                // Cleared so NextPage no longer sees this request as in flight.
                this.RequestHelper = null;


                // Check to see if there's a "next page" link available
                if (navLinks != null && !string.IsNullOrEmpty(navLinks.NextPage) && WelriTia.Braterix.Utility.SettingManager.PreLoadNextPage)
                {
                    this.PreLoadUrl(navLinks.NextPage);
                }
            }
            catch (Exception)
            {
                loadSuccess = false;
                this.SetLoadingStatus(false, false);
            }

            return loadSuccess;
        }
        #endregion

        #region Implementation

        #region Private methods
        private void PreLoadUrl(string url)
        {
            this.preloadedUrl = url;
            this.preloadedArticleParser = null;
            SubmitPreLoadWebRequest(url);
        }

        private void SubmitPreLoadWebRequest(string url)
        {
            // Prepare the net runnable request
            var newRequest = new HttpRequestData(url);
            newRequest.AllowRedirect = true;

            // Prefetch shares RequestHelper with normal loads, so it cancels whatever request was
            // pending.
            if (this.RequestHelper != null)
            {
                WebRequestManager.Instance.CancelRequest(this.RequestHelper);
            }

            // Download the article
            this.RequestHelper = WebRequestManager.Instance.QueueRequest(PreDownloadingArticlesCallback,
                newRequest, WebRequestPriority.High);

            preloadingStatus.SetStatus(false, true, false);
        }

        private void PreDownloadingArticlesCallback(WebRequestHelper request)
        {
            string url = null;

            try
            {
                url = request.RequestData.Url;
                // Ignore responses from requests that have been replaced since.
                if (RequestHelper == null || RequestHelper.RequestData == null || url != RequestHelper.RequestData.Url)
                {
                    return;
                }
                // Check if the request timed out, or if there is an empty response
                if (request.ResponseData.Response == null)
                {
                    preloadingStatus.SetStatus(false, false, false);
                    return;
                }

                // Parse the loaded xml string, and convert into BrateRix data model
                byte[] data = request.ResponseData.Response.ToArray();
                string html = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                ArticleParser parser = new ArticleParser(ArticleBrowseMode.FullThread, request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                parser.Parse(html);

                this.preloadedArticleParser = parser;

                // The request might be redirected, so using the original requested url might be incorrect.
                this.preloadedUrl = Utilities.RemoveDummyParametersFromUrl(request.RequestData.Url);

                bool shouldLoadImmediately = false;
                lock (locker)
                {
                    // If we continue to dive into next page without waiting the whole page to complete loading
                    // without settings this flag, there will be two parallel LoadParsedArticles() to thread and
                    // eventually cause crash
                    preloadingStatus.SetStatus(true, false, false);
                    shouldLoadImmediately = (this.callBack != null);
                }

                // If the callback function has been set by user pressing next page, we will immediately load the content here.
                // This is because that we can not assume the data coming back during the user-initiated call to NextPage()
                if (shouldLoadImmediately)
                {
                    // A user pressed next while this was loading, so show the page at once and
                    // discard the prefetch.
                    this.LoadParsedArticles(preloadedArticleParser, this.preloadedUrl);

                    lock (locker)
                    {
                        preloadingStatus.IsDataLoaded = false;
                        preloadingStatus.IsLoading = false;
                        preloadedArticleParser = null;
                    }

                }
            }
            catch (Exception)
            {
                preloadingStatus.SetStatus(false, false, false);
            }
        }


        #endregion

        #region Private methods


        private void BookMarkCallback(WebRequestHelper request)
        {
            try
            {
                // Check if the request timed out, or if there is an empty response
                if (request.ResponseData.Response == null)
                {
                    this.SetLoadingStatus(false, false);
                    if (this.ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "在线收藏文章失败", "确认");
                    }

                    return;
                }

                byte[] data = request.ResponseData.Response.ToArray();
                string html = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                // Success is judged only by this text in the reply; anything else stays silent.
                if (html.Contains("收藏成功"))
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                       {
                           App.SharedInstance.NotificationControl.Display("提示", "成功将本文添加到在线收藏夹.", null);
                       });
                }
            }
            catch (Exception)
            {
                this.SetLoadingStatus(false, false);
            }
        }
        #endregion

        #endregion
    }
}
