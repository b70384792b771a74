/*
 * Holds the main page's five focus-category article lists and their loading flags, and fills them
 * from the BrateRix site. LoadData skips a category that is already loaded unless forced;
 * otherwise it clears that category's list, and GetPageContent picks either a 3G URL that a stored
 * setting can override or a fixed WAP URL, according to ConnectionManager.ServerEndPoint.
 * GetPageContent then marks the category as loading and queues a request tagged with the category.
 * Callback reads that tag back, parses the UTF-8 body with the 3G or WAP parser chosen from the
 * endPointType field, and replaces the matching list's groups. List changes and most status
 * updates are posted to the UI dispatcher, so they take effect after the calling method returns.
 */
using System;
using System.Linq;
using System.Text;
using WelriTia.Utility;
using WelriTia.Braterix.Parsers;
using System.Windows;
using WelriTia.Braterix.Models;
using System.Windows.Threading;
using WelriTia.Braterix.Utility;

namespace WelriTia.Braterix.ViewModels
{
    public class MainPageViewModel : PageViewModelBase
    {
        // URLs
        #region URLs
        private const string UrlKey_Main = "FocusUrl_Main";
        private const string UrlKey_Social = "FocusUrl_Social";
        private const string UrlKey_Finance = "FocusUrl_Finance";
        private const string UrlKey_Entertainment = "FocusUrl_Entertainment";
        private const string UrlKey_Emotion = "FocusUrl_Emotion";
        /// <summary>
        /// Default 3G page addresses, passed to TryGetSetting as the fallback for the matching key.
        /// </summary>
        private const string Url_Main = "http://3g.braterix.cn/index.jsp?idwriter=0&key=0&chk=";
        private const string Url_Social = "http://3g.braterix.cn/focus/news.jsp?idwriter=0&key=0&chk=&o=1";
        private const string Url_Finance = "http://3g.braterix.cn/focus/biz.jsp?idwriter=0&key=0&chk=&o=1";
        private const string Url_Entertainment = "http://3g.braterix.cn/focus/ent.jsp?idwriter=0&key=0&chk=&o=1";
        private const string Url_Emotion = "http://3g.braterix.cn/focus/emo.jsp?idwriter=0&key=0&chk=&o=1";
        /// <summary>
        /// WAP page addresses, used as they stand; no setting is read for them.
        /// </summary>
        private const string Url_Main_WAP = "http://wap.braterix.cn";
        private const string Url_Social_WAP = "http://wap.braterix.cn/bbs/news.asp?idwriter=0&key=0";
        private const string Url_Finance_WAP = "http://wap.braterix.cn/bbs/biz.asp?idwriter=0&key=0&chk=";
        private const string Url_Entertainment_WAP = "http://wap.braterix.cn/bbs/ent.asp?idwriter=0&key=0";
        private const string Url_Emotion_WAP = "http://wap.braterix.cn/bbs/emo.asp?idwriter=0&key=0";

        #endregion
        /// <summary>
        /// EndPoint of the link to parse.
        /// </summary>
        private BrateRixEndPoint endPointType;
        /// <summary>
        /// Shared instance in a plain static field; nothing in this class assigns it, so it holds
        /// whatever a caller last set through Instance.
        /// </summary>
        private static MainPageViewModel instance;

        public static MainPageViewModel Instance
        {
            get
            {
                return instance;
            }
            set
            {
                instance = value;
            }
        }

        /// <summary>
        /// Creates every list and status object up front, so the category switches elsewhere can
        /// use them directly.
        /// </summary>
        public MainPageViewModel()
        {
            ArticleList = new MainPageArticleListByCategory();
            ArticleList_Social = new MainPageArticleListByCategory();
            ArticleList_Entertainment = new MainPageArticleListByCategory();
            ArticleList_Emotion = new MainPageArticleListByCategory();
            ArticleList_Finance = new MainPageArticleListByCategory();

            LoadingStatus_Main = new LoadingStatus();
            LoadingStatus_Social = new LoadingStatus();
            LoadingStatus_Entertainment = new LoadingStatus();
            LoadingStatus_Emotion = new LoadingStatus();
            LoadingStatus_Finance = new LoadingStatus();
        }

        public string Link_Focus_Social { get; set; }
        public string Link_Focus_Entertainment { get; set; }

        public string Link_Focus_Emotion { get; set; }

        public string Link_Focus_Finance { get; set; }

        public string Link_Forum { get; set; }
        public string Link_HotArticles { get; set; }

        /// <summary>
        /// One grouped list per category; LoadData and Callback clear and refill the existing
        /// object rather than assigning a new one, so views bound to it see the changes.
        /// </summary>
        public MainPageArticleListByCategory ArticleList { get; set; }
        public MainPageArticleListByCategory ArticleList_Social { get; set; }
        public MainPageArticleListByCategory ArticleList_Entertainment { get; set; }
        public MainPageArticleListByCategory ArticleList_Emotion { get; set; }
        public MainPageArticleListByCategory ArticleList_Finance { get; set; }


        /// <summary>
        /// Per-category flags: IsLoading is set while a request is pending, IsDataLoaded once a
        /// response has been parsed, and IsDataLoaded decides whether LoadData fetches again.
        /// </summary>
        public LoadingStatus LoadingStatus_Main { get; set; }
        public LoadingStatus LoadingStatus_Social { get; set; }
        public LoadingStatus LoadingStatus_Entertainment { get; set; }
        public LoadingStatus LoadingStatus_Emotion { get; set; }
        public LoadingStatus LoadingStatus_Finance { get; set; }

        /// <summary>
        /// Resets the Key of each group in all five lists to the Category of that group's first
        /// article.
        /// </summary>
        public void RepopulateCategoryKeys()
        {
            RepopulateCategoryKeys(ArticleList);
            RepopulateCategoryKeys(ArticleList_Social);
            RepopulateCategoryKeys(ArticleList_Entertainment);
            RepopulateCategoryKeys(ArticleList_Emotion);
            RepopulateCategoryKeys(ArticleList_Finance);
        }

        /// <summary>
        /// A null list is skipped and a group with no articles keeps its current Key; a group whose
        /// first article has Category "X" gets Key "X" whatever it held before.
        /// </summary>
        private void RepopulateCategoryKeys(MainPageArticleListByCategory articleListByCategory)
        {
            if (articleListByCategory != null)
            {
                foreach (MainPageArticleListInCategory listByCategory in articleListByCategory)
                {
                    if (listByCategory.Count > 0)
                    {
                        listByCategory.Key = listByCategory[0].Category;
                    }
                }
            }
        }

        #region Get Page
        /// <summary>
        /// With forceRefresh false, a category whose IsDataLoaded is already true is left as it is;
        /// otherwise its list is cleared and a new request is queued. The clear is only posted, so
        /// it runs on the UI thread after this call returns.
        /// </summary>
        public void LoadData(FocusCategory category, bool forceRefresh)
        {
            if (IsDataLoaded(category) && !forceRefresh)
            {
				return;
            }

			ResetArticleList(category);
            GetPageContent(category);
        }

        /// <summary>
        /// Determines whether the data is loaded.
        /// </summary>
        /// <returns>
        /// Returns true if it is loaded, otherwise false
        /// </returns>
        private bool IsDataLoaded(FocusCategory category)
        {
            // Categories outside the five handled below report false.
            bool isLoaded = false;

            switch (category)
            {
                case FocusCategory.Main:
                    isLoaded = LoadingStatus_Main.IsDataLoaded;
                    break;

                case FocusCategory.Emotion:
                    isLoaded = LoadingStatus_Emotion.IsDataLoaded;
                    break;

                case FocusCategory.Social:
                    isLoaded = LoadingStatus_Social.IsDataLoaded;
                    break;

                case FocusCategory.Finance:
                    isLoaded = LoadingStatus_Finance.IsDataLoaded;
                    break;

                case FocusCategory.Entertainment:
                    isLoaded = LoadingStatus_Entertainment.IsDataLoaded;
                    break;

                default:
                    break;
            }

            return isLoaded;
        }

        /// <summary>
        /// Looks up the category's status object on the calling thread, then posts both assignments
        /// in one delegate so the two flags change together on the UI thread.
        /// </summary>
        private void SetLoadingStatus(FocusCategory category, bool isLoaded, bool isLoading)
        {
            LoadingStatus ls = null;
            switch (category)
            {
                case FocusCategory.Main:
                    ls = LoadingStatus_Main;
                    break;

                case FocusCategory.Emotion:
                    ls = LoadingStatus_Emotion;
                    break;

                case FocusCategory.Social:
                    ls = LoadingStatus_Social;
                    break;

                case FocusCategory.Finance:
                    ls = LoadingStatus_Finance;
                    break;

                case FocusCategory.Entertainment:
                    ls = LoadingStatus_Entertainment;
                    break;

                default:
                    break;
            }
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                ls.IsDataLoaded = isLoaded;
                ls.IsLoading = isLoading;
            });

        }

        /// <summary>
        /// Clears only the named category's list, on the UI thread; the posted clear runs after any
        /// work already queued on the dispatcher, including group additions posted earlier.
        /// </summary>
        private void ResetArticleList(FocusCategory category)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                switch (category)
                {
                    case FocusCategory.Main:
                        ArticleList.Clear();
                        break;

                    case FocusCategory.Emotion:
                        ArticleList_Emotion.Clear();
                        break;

                    case FocusCategory.Social:
                        ArticleList_Social.Clear();
                        break;

                    case FocusCategory.Finance:
                        ArticleList_Finance.Clear();
                        break;

                    case FocusCategory.Entertainment:
                        ArticleList_Entertainment.Clear();
                        break;
                    default:
                        break;
                }
            });
        }

        /// <summary>
        /// Chooses the page address, marks the category as loading and queues the request; the
        /// address depends on the endpoint current at the time of this call.
        /// </summary>
        private void GetPageContent(FocusCategory category)
        {
            string url = "";

            
            // Kept in a field rather than a local because Callback runs later and uses it to
            // choose between the 3G and WAP parser; each call overwrites it, whatever the
            // category.
            endPointType = ConnectionManager.ServerEndPoint;

            switch (category)
            {
                case FocusCategory.Main:
                    if (endPointType == BrateRixEndPoint.Mobile_3G)
                    {
                        // A stored FocusUrl_Main setting can replace the default 3G address;
                        // Url_Main is passed as the fallback value.
                        url = SettingManager.TryGetSetting(UrlKey_Main, Url_Main);
                    }
                    else
                    {
                        url = Url_Main_WAP;
                    }
					
                    // These flags are set directly on the calling thread, unlike SetLoadingStatus,
                    // which posts its changes to the dispatcher.
                    LoadingStatus_Main.IsLoading = true;
                    NotifyPropertyChanged("LoadingStatus_Main");
                    LoadingStatus_Main.IsDataLoaded = false;
                    break;

                case FocusCategory.Emotion:
                    if (endPointType == BrateRixEndPoint.Mobile_3G)
                    {
                        url = SettingManager.TryGetSetting(UrlKey_Emotion, Url_Emotion);
                    }
                    else
                    {
                        url = Url_Emotion_WAP;
                    }
					LoadingStatus_Emotion.IsLoading = true;
                    LoadingStatus_Emotion.IsDataLoaded = false;
                    break;

                case FocusCategory.Social:
                    if (endPointType == BrateRixEndPoint.Mobile_3G)
                    {
                        url = SettingManager.TryGetSetting(UrlKey_Social, Url_Social);
                    }
                    else
                    {
                        url = Url_Social_WAP;
                    }
                    
                    LoadingStatus_Social.IsLoading = true;
                    LoadingStatus_Social.IsDataLoaded = false;
                    break;

                case FocusCategory.Finance:
                    if (endPointType == BrateRixEndPoint.Mobile_3G)
                    {
                        url = SettingManager.TryGetSetting(UrlKey_Finance, Url_Finance);
                    }
                    else
                    {
                        url = Url_Finance_WAP;
                    }
					
                    LoadingStatus_Finance.IsLoading = true;
                    LoadingStatus_Finance.IsDataLoaded = false;
                    break;

                case FocusCategory.Entertainment:
                    // The same choice between a 3G setting and a fixed WAP address as in the other
                    // cases, written as one conditional.
                    url = (endPointType == BrateRixEndPoint.Mobile_3G) ? SettingManager.TryGetSetting(UrlKey_Entertainment, Url_Entertainment) : Url_Entertainment_WAP;
                    LoadingStatus_Entertainment.IsLoading = true;
                    LoadingStatus_Entertainment.IsDataLoaded = false;

                    break;
            }

            // The category goes in Tag because one Callback serves every category and needs it to
            // find the right list and status.
            HttpRequestData httpRequestData = new HttpRequestData(url);
            httpRequestData.Tag = category;
            // Redirects are followed, so Callback gets the final address from ResponseUri rather
            // than the requested URL.
            httpRequestData.AllowRedirect = true;
            WebRequestManager.Instance.QueueRequest(Callback, httpRequestData, WebRequestPriority.Medium);
            // ShowNetworkError decides whether Callback shows a message box when a load fails.
            ShowNetworkError = true;
        }

        /// <summary>
        /// Runs when a queued request completes. A null Response counts as a failed load; otherwise
        /// the body is decoded and parsed, the category's groups are replaced and the status is set
        /// to loaded. Any exception marks the category as not loaded and, if ShowNetworkError is
        /// true, shows a retry message.
        /// </summary>
        private void Callback(WebRequestHelper request)
        {
            // Reads back the category that GetPageContent stored; every request queued by this
            // class carries a FocusCategory tag.
            FocusCategory category = (FocusCategory)request.RequestData.Tag;

            try
            {
                if (request.ResponseData.Response == null)
                {
                    // No response, possibly because of network error
                    SetLoadingStatus(category, false, false);

                    // The failure message appears only while ShowNetworkError is true; the status
                    // is reset either way.
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    }

                    return;
                }

                // Decodes the whole body as UTF-8; no charset from the response headers is
                // consulted here.
                byte[] responseData = request.ResponseData.Response.ToArray();
                string content = Encoding.UTF8.GetString(responseData, 0, responseData.Length);
                MainPageParser parser = null;
                if (endPointType == BrateRixEndPoint.Mobile_3G)
                {
                    // The parser receives the final URL after redirects, taken from the original
                    // response's ResponseUri.
                    parser = new MainPage3GParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                    (parser as MainPage3GParser).Parse(content, category);
                }
                else
                {
                    parser = new MainPageWAPParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                    (parser as MainPageWAPParser).Parse(content, category);
                }

                // Maps the tagged category to its list, mirroring the switch in ResetArticleList.
                MainPageArticleListByCategory listByCategory = null;
                switch (category)
                {
                    case FocusCategory.Main:
                        listByCategory = ArticleList;
                        break;

                    case FocusCategory.Emotion:
                        listByCategory = ArticleList_Emotion;
                        break;

                    case FocusCategory.Social:
                        listByCategory = ArticleList_Social;
                        break;

                    case FocusCategory.Finance:
                        listByCategory = ArticleList_Finance;
                        break;

                    case FocusCategory.Entertainment:
                        listByCategory = ArticleList_Entertainment;
                        break;

                    default:
                        break;
                }

                // Each response replaces the groups, so a second load of the category while the
                // first was pending does not add them twice.
                ResetArticleList(category);
                // Each group is added in its own dispatcher call, queued after the clear posted
                // just above, so the list is empty when the first group arrives.
                foreach (MainPageArticleListInCategory listInCat in parser.ArticleListByCategory)
                {
                    // Copies the loop variable into a local so that each posted delegate captures
                    // its own group; in older C# versions a foreach variable is shared across
                    // iterations, and every delegate could then add the last group.
                    MainPageArticleListInCategory listInCategory = listInCat;
                    Deployment.Current.Dispatcher.BeginInvoke(delegate
                    {
                        Logger.Log("ListByCategory Count = " + listByCategory.Count + ", adding " + listInCategory.Key);

                        listByCategory.Add(listInCategory);
                    });
                }

                // Posted after all the group additions, so on the UI thread IsDataLoaded becomes
                // true only once every group is in the list.
                SetLoadingStatus(category, true, false);
            }
            catch (Exception ex)
            {
                // A parse or dispatch failure is logged and leaves the category not loaded, so the
                // next LoadData call fetches it again even without forceRefresh.
                Logger.Log(ex.ToString());
                SetLoadingStatus(category, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍后重试", "确认");
                }
            }
        }
        #endregion
    }
}
