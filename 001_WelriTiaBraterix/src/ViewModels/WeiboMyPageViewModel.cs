/*
 * Drives two signed-in feed views, the account's home timeline and the account's own posts. A page
 * is fetched by queuing a web request, the callback parses the response into documents, and the
 * documents are pushed into observable collections on the UI dispatcher. LoadMyWeiboHome and
 * LoadMyPostedWeibo check login and loading state, pick a URL, and hand off to LoadData. LoadData
 * either requests the page or replays a private cached list that CacheData filled. The home
 * timeline also keeps a stack of visited pages, so its back link is served from memory without a
 * request. Collection changes and LoadingStatus flags are applied through Dispatcher.BeginInvoke,
 * so they take effect later, on the UI thread.
 */
using WelriTia.Braterix.WeiBo;
using WelriTia.Braterix.Control;
using WelriTia.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;


namespace WelriTia.Braterix.ViewModels
{
    public class WeiboMyPageViewModel : PageViewModelBase
    {
        //Cached document list
        List<WeiBoDocument> _homePageDocuments;
        /// <summary>
        /// Private snapshots filled by CacheData. When one is non-empty and no refresh is forced,
        /// LoadData shows it instead of requesting, then empties it so the next load goes to the
        /// network.
        /// </summary>
        List<WeiBoDocument> _myPostedDocuments;

        /// <summary>
        /// Bound collections; this class changes them only through Dispatcher.BeginInvoke.
        /// </summary>
        public ObservableCollection<WeiBoDocument> HomePageDocuments
        { get; set; }

        public ObservableCollection<WeiBoDocument> MyPostedDocuments
        { get; set; }

        /// <summary>
        /// Stack of visited home-timeline pages, each holding its documents and paging links.
        /// Callback pushes or replaces the top and LoadMyHomeWeiboFromStack pops; it is cleared
        /// when a load falls back to the start URL.
        /// </summary>
        private List<NavPage> HomePageNavHistory
        { get; set; }

        /// <summary>
        /// Invoked with null after a page's documents have been queued for display, by both request
        /// callbacks and by a stack pop.
        /// </summary>
        public LoadDataUICallback UICallBack;

        /// <summary>
        /// IsDataLoaded and IsLoading make the Load methods return early unless forceRefresh is
        /// set.
        /// </summary>
        public LoadingStatus LoadingStatus_HomePage
        { get; set; }

        public LoadingStatus LoadingStatus_MyPosted
        { get; set; }


        /// <summary>
        /// Paging links of the home page now shown; CurPage is the target of a forced refresh that
        /// passes no link.
        /// </summary>
        public NavigationLinks MyHomePageLinks
        { get; set; }


        public NavigationLinks MyPostsLinks
        { get; set; }

        

        /// <summary>
        /// Start pages, used when no link is given and no current page applies.
        /// </summary>
        const string URL_MyHome = "http://3g.braterix.cn/tw/my_home.jsp";
        const string URL_MyPosted = "http://3g.braterix.cn/tw/my_tw.jsp";

        

        public WeiboMyPageViewModel() :base()
        {
            HomePageDocuments = new ObservableCollection<WeiBoDocument>();
            MyPostedDocuments = new ObservableCollection<WeiBoDocument>();


            LoadingStatus_HomePage = new LoadingStatus();
            LoadingStatus_MyPosted = new LoadingStatus();


            _homePageDocuments = new List<WeiBoDocument>();
            _myPostedDocuments = new List<WeiBoDocument>();


            MyPostsLinks = new NavigationLinks();
            MyHomePageLinks = new NavigationLinks();
            HomePageNavHistory = new List<NavPage>();
        }


        /// <summary>
        /// Takes a snapshot of the shown documents into the private lists, then clears the bound
        /// collections and flags, so a later non-forced load redisplays from memory. The AddRange
        /// copies run synchronously while the clears are only queued, so the snapshot still holds
        /// the items.
        /// </summary>
        public void CacheData()
        {
            try
            {
                _homePageDocuments.Clear();
                _homePageDocuments.AddRange(HomePageDocuments);



                _myPostedDocuments.Clear();
                _myPostedDocuments.AddRange(MyPostedDocuments);



                
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    HomePageDocuments.Clear();
                    MyPostedDocuments.Clear();

                });


                // Both flags false lets the next Load call pass its early-return check and reach
                // LoadData's cache branch.
                SetLoadingStatus(LoadingStatus_HomePage, false, false);
                SetLoadingStatus(LoadingStatus_MyPosted, false, false);
            }
            catch (Exception)
            {
            }
        }




        /// <summary>
        /// Loads a home-timeline page. A null link means refresh the current page (with
        /// forceRefresh) or start over at the home URL; a history-back link pops the local stack;
        /// any other link is requested as given.
        /// </summary>
        internal void LoadMyWeiboHome(string link, bool forceRefresh)
        {
            try
            {
                if (AccountManagerViewModel.SharedInstance.HasLoggedIn() == false)
                {
                    Utilities.ShowMessage("提示", "您还没有登录或登录已过期，请重新登录", "确认");
                    return;
                }

                // Example: IsDataLoaded true and forceRefresh false returns here; with
                // forceRefresh true it falls through, even while a request is in flight.
                if (this.LoadingStatus_HomePage.IsDataLoaded == true || this.LoadingStatus_HomePage.IsLoading == true)
                {
                    if (forceRefresh == false)
                        return;
                }
                // The back link is a script rather than a URL, so it is served from
                // HomePageNavHistory instead of being requested.
                if (link != null && link.Contains("javascript:history.back"))
                {
                    LoadMyHomeWeiboFromStack();
                    return;
                }

                string requestLink = link;
                if (link == null)
                {
                    if (forceRefresh && this.MyHomePageLinks != null && this.MyHomePageLinks.CurPage != null)
                    {
                        requestLink = this.MyHomePageLinks.CurPage;
                    }
                    else
                    {
                        requestLink = URL_MyHome;
                        // Starting over at the home URL discards history, so this page becomes the
                        // bottom of the stack.
                        this.HomePageNavHistory.Clear();
                    }

                }

                LoadData(requestLink, this._homePageDocuments, this.HomePageDocuments, 
                    this.LoadingStatus_HomePage, Callback, forceRefresh);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pops the top page and redisplays the one below from its stored documents, with no
        /// request. It needs at least two entries; with one, that entry is the current page and
        /// nothing happens. Example: a stack of A, B, C becomes A, B and shows B.
        /// </summary>
        private void LoadMyHomeWeiboFromStack()
        {
            try
            {
                //Stack pop
                if (this.HomePageNavHistory != null && HomePageNavHistory.Count > 1)
                {
                    // The clear is queued before the adds below, so the old page is removed first.
                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.HomePageDocuments.Clear();
                    });


                    SetLoadingStatus(this.LoadingStatus_HomePage, false, true);

                    HomePageNavHistory.RemoveAt(HomePageNavHistory.Count - 1);
                    var docs = HomePageNavHistory[HomePageNavHistory.Count - 1].WeiboDocs;


                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        foreach (var doc in docs)
                        {
                            var tmpDoc = doc;
                            // These adds are queued from inside the outer dispatched action, so
                            // they run after it returns, which is after UICallBack has been
                            // invoked.
                            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                this.HomePageDocuments.Add(tmpDoc);
                            });

                        }

                        if (this.UICallBack != null)
                        {
                            this.UICallBack(null);
                        }
                    });


                    // Links are copied from the popped-to entry, so later refreshes and paging
                    // start from that page and the entry keeps its own links.
                    this.MyHomePageLinks.Copy(HomePageNavHistory[HomePageNavHistory.Count - 1].NavLinks);

                    // Marking the page loaded makes later non-forced calls return early.
                    SetLoadingStatus(this.LoadingStatus_HomePage, true, false);
                }
            }
            catch (Exception)
            {
            }
        }




        /// <summary>
        /// Uses the same gating and URL choice as LoadMyWeiboHome, but has no back-link handling or
        /// history. A null link without forceRefresh always goes to the start page.
        /// </summary>
        internal void LoadMyPostedWeibo(string link, bool forceRefresh)
        {
            try
            {
                if (AccountManagerViewModel.SharedInstance.HasLoggedIn() == false)
                {
                    Utilities.ShowMessage("提示", "您还没有登录或登录已过期，请重新登录", "确认");
                    return;
                }

                if (this.LoadingStatus_MyPosted.IsDataLoaded == true || this.LoadingStatus_MyPosted.IsLoading == true)
                {
                    if (forceRefresh == false)
                        return;
                }

                string requestLink = link;
                if (link == null)
                {
                    if (forceRefresh && this.MyPostsLinks != null && this.MyPostsLinks.CurPage != null)
                    {
                        requestLink = this.MyPostsLinks.CurPage;
                    }
                    else
                    {
                        requestLink = URL_MyPosted;

                    }
                }

                LoadData(requestLink, this._myPostedDocuments, this.MyPostedDocuments, 
                    this.LoadingStatus_MyPosted, MyPostCallback, forceRefresh);
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Either queues a low-priority request whose callback fills observableDocuments, or, when
        /// cacheDocuments has items and no refresh is forced, replays them. Example: after
        /// CacheData kept 20 home documents, a non-forced load shows those 20 and empties the
        /// cache, while a forced load clears the view and requests again.
        /// </summary>
        private void LoadData(string url, List<WeiBoDocument> cacheDocuments,  ObservableCollection<WeiBoDocument> observableDocuments, LoadingStatus loadingStatus, 
            WebRequestCallback callBack, bool forceRefresh)
        {
            //***if no cache data, or forcing refresh, we need to send the request
            if (cacheDocuments == null || cacheDocuments.Count == 0 || forceRefresh == true)
            {
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    observableDocuments.Clear();
                });



                // Only a forced refresh passes the URL through Utilities.UniqueUrl. Callback
                // compares history entries by the response URL after
                // Utilities.RemoveDummyParametersFromUrl.
                var requestLink = (forceRefresh == true) ? Utilities.UniqueUrl(url) : url;
                HttpRequestData requestData = new HttpRequestData(requestLink);
                requestData.AllowRedirect = true;


                WebRequestManager.Instance.QueueRequest(callBack, requestData, WebRequestPriority.Low);
                // ShowNetworkError set to true makes the callbacks show a message when the
                // response is empty or a step throws.
                ShowNetworkError = true;

                // IsLoading stays true until the callback writes the final state.
                SetLoadingStatus(loadingStatus, false, true);
            }

            //***if there are cache data, display them
            else if (cacheDocuments.Count > 0)
            {
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    observableDocuments.Clear();
                    foreach (var doc in cacheDocuments)
                    {
                        var tmpDoc = doc;
                        System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            observableDocuments.Add(tmpDoc);
                        });

                    }
                    SetLoadingStatus(loadingStatus, true, false);
                    // Cleared inside the dispatched action after the adds have captured their
                    // items, so each cached snapshot is shown once.
                    cacheDocuments.Clear();
                });
            }
        }

        /// <summary>
        /// The flags are written on the dispatcher, so a check made right after this call can still
        /// see the old values.
        /// </summary>
        private void SetLoadingStatus(LoadingStatus loadingStatus, bool loaded, bool loading)
        {
            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                loadingStatus.IsDataLoaded = loaded;
                loadingStatus.IsLoading = loading;
            });

        }




        /// <summary>
        /// Completion handler for home-timeline requests. It decodes the body as UTF-8, parses it
        /// with WeiboMyPageParser using the final response URL as base, and queues each document
        /// for display. It then records the page in HomePageNavHistory and copies its paging links.
        /// A null response or any exception resets both flags and shows a message when
        /// ShowNetworkError is set.
        /// </summary>
        private void Callback(WebRequestHelper request)
        {
            LoadingStatus loadingStatus = LoadingStatus_HomePage;

            try
            {
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(loadingStatus, false, false);
                    if (this.ShowNetworkError == true)
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    return;
                }

                var dataArray = request.ResponseData.Response.ToArray();
                string content = System.Text.Encoding.UTF8.GetString(dataArray, 0, dataArray.Length);
                // This is the URL the response came from after redirects. It is the parser base
                // and becomes the referer for content viewing.
                var respondedUrl = request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri;


                var parser = new WeiboMyPageParser(respondedUrl);
                WeiboContentViewer.Referer = respondedUrl;
                parser.Parse(content);

                if (parser.WeiBoDocumentList != null)
                {
                    //add all weibo documents into the list
                    foreach (var doc in parser.WeiBoDocumentList)
                    {
                        WeiBoDocument tmp = doc;
                        System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            this.HomePageDocuments.Add(tmp);
                        });

                    }

                    //navigation history
                    var navHistoryCount = HomePageNavHistory.Count;
                    var curUrlWithoutDummyParameters = Utilities.RemoveDummyParametersFromUrl(respondedUrl);
                    NavPage curPage = new NavPage();
                    curPage.WeiboDocs = parser.WeiBoDocumentList;
                    curPage.NavLinks = parser.NavLinks;
                    // CurPage is set on the parser's own NavLinks object, so the Copy below
                    // carries it into MyHomePageLinks as well.
                    curPage.NavLinks.CurPage = curUrlWithoutDummyParameters;

                    // A page equal to the stack top, such as a forced refresh of it, replaces that
                    // entry instead of pushing a duplicate. Example: with home and page 2 on the
                    // stack, refreshing page 2 keeps two entries.
                    if (navHistoryCount > 0 && HomePageNavHistory[navHistoryCount - 1].NavLinks.CurPage == curUrlWithoutDummyParameters)
                    {
                        HomePageNavHistory[navHistoryCount - 1] = curPage;
                    }
                    else
                    {
                        HomePageNavHistory.Add(curPage);
                    }

                }

                // Runs whether or not documents were parsed, so the paging links follow the latest
                // response.
                this.MyHomePageLinks.Copy(parser.NavLinks);

                SetLoadingStatus(loadingStatus, true, false);
                
                //tell UI to update content
                if (this.UICallBack != null)
                {
                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.UICallBack(null);
                    });
                }
                


                
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                SetLoadingStatus(loadingStatus, false, false);
                if (this.ShowNetworkError == true)
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
            }
        }

        /// <summary>
        /// Follows the same flow as Callback for the posted-documents view, but keeps no navigation
        /// history and leaves NavLinks.CurPage as the parser set it.
        /// </summary>
        private void MyPostCallback(WebRequestHelper request)
        {
            LoadingStatus loadingStatus = LoadingStatus_MyPosted;

            try
            {
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(loadingStatus, false, false);
                    if (this.ShowNetworkError == true)
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    return;
                }

                var dataArray = request.ResponseData.Response.ToArray();
                string content = System.Text.Encoding.UTF8.GetString(dataArray, 0, dataArray.Length);



                var parser = new WeiboMyPageParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                WeiboContentViewer.Referer = request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri;
                parser.Parse(content);

                if (parser.WeiBoDocumentList != null)
                {
                    //add all weibo documents into the list
                    foreach (var doc in parser.WeiBoDocumentList)
                    {
                        WeiBoDocument tmp = doc;
                        System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            this.MyPostedDocuments.Add(tmp);
                        });
                    }
                }



                this.MyPostsLinks.Copy(parser.NavLinks);

                SetLoadingStatus(loadingStatus, true, false);


                //tell UI to update content
                if (this.UICallBack != null)
                {
                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.UICallBack(null);
                    });
                }
                
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                SetLoadingStatus(loadingStatus, false, false);
                if (this.ShowNetworkError == true)
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
            }
        }

        /// <summary>
        /// One history entry; NavLinks.CurPage holds the response URL without dummy parameters and
        /// is the key for the replace-or-push check in Callback.
        /// </summary>
        private class NavPage
        {
            public NavigationLinks NavLinks
            { get; set; }

            public List<WeiBoDocument> WeiboDocs
            { get; set; }
        }
    }
}
