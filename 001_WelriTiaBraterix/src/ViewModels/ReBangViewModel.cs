/*
 * Loads four top-ranked lists: main board, sub board and city board articles, plus the top boards.
 * Each list has its own observable collection and its own loading status. LoadData decides whether
 * to fetch, and GetPageContent resolves the URL through LinkManager and queues an HTTP request
 * tagged with the category. Callback then parses the reply with ReBangParser, saves any newer
 * links and fills the matching collection. Collection changes and status flags coming from
 * Callback are posted to the UI dispatcher, and they apply in the order they were posted.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Ink;

using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;

using HtmlAgilityPack;

namespace WelriTia.Braterix.ViewModels
{
    #region Various enums
    
    /// <summary>
    /// Selects which link key, fallback URL, collection and loading status the methods below work
    /// on.
    /// </summary>
    public enum TopRankPageCategory
    {
        MainBoard,
        SubBoard,
        CityBoard,
        TopBoards
    }
    #endregion // Various enums

    public class ReBangViewModel : PageViewModelBase
    {
        /// <summary>
        /// Created lazily on the first read. The setter can swap in another instance, and setting
        /// null makes the next read build a fresh one. The constructor is also public, so other
        /// instances can exist alongside this one.
        /// </summary>
        public static ReBangViewModel Instance
        {
            get
            {
                if (_instance == null) { _instance = new ReBangViewModel(); }
                return ReBangViewModel._instance;
            }
            set { ReBangViewModel._instance = value; }
        }

        /// <summary>
        /// Keys under which LinkManager stores the current link for each list; UpdateLink writes
        /// them and GetPageContent reads them.
        /// </summary>
        private const string UrlKey_TopRankPage = "TopRank_Page";
        private const string UrlKey_TopRankedArticle_MainBoard = "TopRank_MainBoard";
        private const string UrlKey_TopRankedArticle_SubBoard = "TopRank_SubBoard";
        private const string UrlKey_TopRankedArticle_CityBoard = "TopRank_CityBoard";
        private const string UrlKey_TopRankedBoards = "TopRank_TopBoards";

        /// <summary>
        /// Fallback URLs handed to TryGetLink for use when no link has been saved under the
        /// matching key.
        /// </summary>
        private const string Url_ReBang_MainBoardArticle
            = "http://3g.braterix.cn/rank/art.jsp?idwriter=0&key=0&chk=";
        private const string Url_ReBang_SubBoardArticle
            = "http://3g.braterix.cn/rank/art.jsp?mod=m01A&idwriter=0&key=0&chk=";
        private const string Url_ReBang_CityBoardArticle
            = "http://3g.braterix.cn/rank/art.jsp?mod=m01B&idwriter=0&key=0&chk=";
        private const string Url_ReBang_TopBoardArticle
            = "http://3g.braterix.cn/rank/item.jsp?idwriter=0&key=0&chk=";

        private static ReBangViewModel _instance;

        /// <summary>
        /// Cleared by ResetArticleList and filled from Callback through the dispatcher; article
        /// rows carry only a title and a link.
        /// </summary>
        public ObservableCollection<ArticleThreadInfo> MainBoardTopArticles { get; set; }
        public ObservableCollection<ArticleThreadInfo> SubBoardTopArticles { get; set; }
        public ObservableCollection<ArticleThreadInfo> CityBoardTopArticles { get; set; }
        public ObservableCollection<DiscussionBoard> TopBoards { get; set; }

        /// <summary>
        /// One status object per list, so loading one category never changes the flags shown for
        /// another.
        /// </summary>
        public LoadingStatus LoadingStatus_MainBoard { get; set; }
        public LoadingStatus LoadingStatus_SubBoard { get; set; }
        public LoadingStatus LoadingStatus_CityBoard { get; set; }
        public LoadingStatus LoadingStatus_TopBoards { get; set; }

        #region Constructor
        public ReBangViewModel()
        {
            MainBoardTopArticles = new ObservableCollection<ArticleThreadInfo>();
            SubBoardTopArticles = new ObservableCollection<ArticleThreadInfo>();
            CityBoardTopArticles = new ObservableCollection<ArticleThreadInfo>();
            TopBoards = new ObservableCollection<DiscussionBoard>();

            LoadingStatus_MainBoard = new LoadingStatus();
            LoadingStatus_SubBoard = new LoadingStatus();
            LoadingStatus_CityBoard = new LoadingStatus();
            LoadingStatus_TopBoards = new LoadingStatus();
        }
        #endregion // Constructor

        #region Route entry to load data

        /// <summary>
        /// Returns early when the category has already loaded and no refresh is forced. Otherwise
        /// it queues a clear of the list and starts the request. Example: LoadData(MainBoard,
        /// false) after a successful load does nothing, while LoadData(MainBoard, true) clears the
        /// list and fetches again.
        /// </summary>
        public void LoadData(TopRankPageCategory category, bool forceRefresh)
        {
            if (IsDataLoaded(category) && !forceRefresh)
            {
                return;
            }
            ResetArticleList(category);
            GetPageContent(category, forceRefresh);
        }
        #endregion // Route entry to load data

        #region Utillity functions
        /// <summary>
        /// Returns false for any value outside the four cases, so such a category is never treated
        /// as already loaded.
        /// </summary>
        private bool IsDataLoaded(TopRankPageCategory category)
        {
            bool ret = false;
            switch (category)
            {
                case TopRankPageCategory.MainBoard:
                    ret = LoadingStatus_MainBoard.IsDataLoaded;
                    break;

                case TopRankPageCategory.SubBoard:
                    ret = LoadingStatus_SubBoard.IsDataLoaded;
                    break;

                case TopRankPageCategory.CityBoard:
                    ret = LoadingStatus_CityBoard.IsDataLoaded;
                    break;

                case TopRankPageCategory.TopBoards:
                    ret = LoadingStatus_TopBoards.IsDataLoaded;
                    break;

                default:
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Flags are written on the UI thread through BeginInvoke, which keeps them in order behind
        /// any list updates Callback posted earlier.
        /// </summary>
        private void SetLoadingStatus(TopRankPageCategory category, bool isLoaded, bool isLoading)
        {
            LoadingStatus ls = null;
            switch (category)
            {
                case TopRankPageCategory.MainBoard:
                    ls = LoadingStatus_MainBoard;
                    break;

                case TopRankPageCategory.SubBoard:
                    ls = LoadingStatus_SubBoard;
                    break;

                case TopRankPageCategory.CityBoard:
                    ls = LoadingStatus_CityBoard;
                    break;

                case TopRankPageCategory.TopBoards:
                    ls = LoadingStatus_TopBoards;
                    break;

                default:
                    break;
            }

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                ls.IsDataLoaded = isLoaded;
                ls.IsLoading = isLoading;
            });
        }

        /// <summary>
        /// The clear is queued, not run immediately. Because the dispatcher runs posted work in
        /// order, anything posted afterwards, such as Callback's adds, lands after it.
        /// </summary>
        private void ResetArticleList(TopRankPageCategory category)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                switch (category)
                {
                    case TopRankPageCategory.MainBoard:
                        MainBoardTopArticles.Clear();
                        break;

                    case TopRankPageCategory.SubBoard:
                        SubBoardTopArticles.Clear();
                        break;

                    case TopRankPageCategory.CityBoard:
                        CityBoardTopArticles.Clear();
                        break;

                    case TopRankPageCategory.TopBoards:
                        TopBoards.Clear();
                        break;

                    default:
                        break;
                }
            });
        }
        #endregion // utility functions

        #region Obtain web content start routine
        /// <summary>
        /// Uses the link saved for the category when LinkManager has one, else the built-in URL.
        /// Unlike SetLoadingStatus, this method sets the flags directly on the calling thread.
        /// </summary>
        private void GetPageContent(TopRankPageCategory category, bool forceRefresh)
        {
            string url = "";
            switch (category)
            {
                case TopRankPageCategory.MainBoard:
                    url = LinkManager.SharedInstance.TryGetLink(
                        UrlKey_TopRankedArticle_MainBoard, Url_ReBang_MainBoardArticle);
                    LoadingStatus_MainBoard.IsLoading = true;
                    LoadingStatus_MainBoard.IsDataLoaded = false;
                    break;

                case TopRankPageCategory.SubBoard:
                    url = LinkManager.SharedInstance.TryGetLink(
                        UrlKey_TopRankedArticle_SubBoard, Url_ReBang_SubBoardArticle);
                    LoadingStatus_SubBoard.IsLoading = true;
                    LoadingStatus_SubBoard.IsDataLoaded = false;
                    break;

                case TopRankPageCategory.CityBoard:
                    url = LinkManager.SharedInstance.TryGetLink(
                        UrlKey_TopRankedArticle_CityBoard, Url_ReBang_CityBoardArticle);
                    LoadingStatus_CityBoard.IsLoading = true;
                    LoadingStatus_CityBoard.IsDataLoaded = false;
                    break;

                case TopRankPageCategory.TopBoards:
                    url = LinkManager.SharedInstance.TryGetLink(
                        UrlKey_TopRankedBoards, Url_ReBang_TopBoardArticle);
                    LoadingStatus_TopBoards.IsLoading = true;
                    LoadingStatus_TopBoards.IsDataLoaded = false;
                    break;

                default:
                    break;
            }

            // Only forced refreshes pass the URL through Utilities.UniqueUrl; plain loads send it
            // exactly as resolved.
            if (forceRefresh)
            {
                url = Utilities.UniqueUrl(url);
            }

            HttpRequestData requestData = new HttpRequestData(url);
            // The category travels on the request as its Tag, which is how the single Callback
            // knows which list a reply belongs to.
            requestData.Tag = category;
            // Redirects are followed, and Callback builds the parser from the final response URI,
            // not the requested one.
            requestData.AllowRedirect = true;
            WebRequestManager.Instance.QueueRequest(Callback, requestData, WebRequestPriority.High);
            // Callback checks this flag before showing either of its failure messages.
            ShowNetworkError = true;
        }
        #endregion // Obtain web content start routine

        #region Callback
        /// <summary>
        /// Runs when the queued request finishes. A missing response or any caught exception leaves
        /// the category neither loaded nor loading. In either case, if ShowNetworkError is set, a
        /// message is shown: the first asks the user to check the network connection, the second to
        /// retry later.
        /// </summary>
        private void Callback(WebRequestHelper request)
        {
            TopRankPageCategory category = (TopRankPageCategory)request.RequestData.Tag;

            try
            {
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(category, false, false);

                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ",
                            "加载页面失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }

                // Got the content, proceed to parse
                byte[] bytes = request.ResponseData.Response.ToArray();
                // The body is always decoded as UTF-8.
                string strWeb = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                ReBangParser parser = new ReBangParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                parser.Parse(strWeb);

                #region Update link
                // Links are saved before the lists are filled, so the next GetPageContent for any
                // category can use links found on this page.
                UpdateLink(parser);
                #endregion // Update link

                // TopBoards has no case here, so articleList stays null for it and the board
                // branch below handles that category instead.
                ObservableCollection<ArticleThreadInfo> articleList = null;
                switch (category)
                {
                    case TopRankPageCategory.MainBoard:
                        articleList = MainBoardTopArticles;
                        break;

                    case TopRankPageCategory.SubBoard:
                        articleList = SubBoardTopArticles;
                        break;

                    case TopRankPageCategory.CityBoard:
                        articleList = CityBoardTopArticles;
                        break;

                    default:
                        break;
                }

                // Each response replaces the rows, so a second load still pending adds none twice.
                ResetArticleList(category);
                // Article rows are added only when the parser did not flag the page as a board
                // list. If the page kind and the category disagree, nothing is added, yet the
                // category is still marked loaded.
                if (articleList != null && !parser.IsTopRankedBoardList)
                {
                    foreach (ArticleThreadInfo article in parser.ArticleList)
                    {
                        // Copies only the title and link into a fresh row, with the remaining
                        // arguments fixed at null and zero. Declaring the copy inside the loop
                        // gives each posted lambda its own row.
                        ArticleThreadInfo a = new ArticleThreadInfo(article.Title, article.Link, null, 0, 0);
                        Deployment.Current.Dispatcher.BeginInvoke(() => 
                            { articleList.Add(a); });
                    }
                }
                else if (category == TopRankPageCategory.TopBoards && parser.IsTopRankedBoardList)
                {
                    foreach (ArticleThreadInfo article in parser.ArticleList)
                    {
                        // Each ranked entry's title and link become a DiscussionBoard, posted one
                        // at a time like the article rows.
                        DiscussionBoard board = new DiscussionBoard(article.Title, article.Link);

                        Deployment.Current.Dispatcher.BeginInvoke(() => 
                            { TopBoards.Add(board); });
                    }
                }

                // Queued after every add, so the loaded flag turns true only once the rows are in
                // place on the UI thread.
                SetLoadingStatus(category, true, false);
            }
            catch (Exception ex)
            {
                // Exceptions raised here, for example from parsing or link saving, are logged in
                // full and end the load without rethrowing.
                Logger.Log(ex.ToString());

                SetLoadingStatus(category, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ",
                        "加载页面失败, 请稍候重试", "确认");
                }
            }
        }

        /// <summary>
        /// Saves each link the parser found under its key. A null link keeps whatever was saved
        /// before, so a page missing one link does not erase it.
        /// </summary>
        private void UpdateLink(ReBangParser parser)
        {
            if (parser.Link_Rebang_ArticleRank_MainBoard!=null)
            {
                LinkManager.SharedInstance.SaveLink(UrlKey_TopRankedArticle_MainBoard, parser.Link_Rebang_ArticleRank_MainBoard);
            }
            
            if (parser.Link_Rebang_ArticleRank_SubBoard != null)
            {
                LinkManager.SharedInstance.SaveLink(UrlKey_TopRankedArticle_SubBoard, parser.Link_Rebang_ArticleRank_SubBoard);
            }

            if (parser.Link_Rebang_ArticleRank_CityBoard != null)
            {
                LinkManager.SharedInstance.SaveLink(UrlKey_TopRankedArticle_CityBoard, parser.Link_Rebang_ArticleRank_CityBoard);
            }

            if (parser.Link_Rebang_BoardRank != null)
            {
                LinkManager.SharedInstance.SaveLink(UrlKey_TopRankedBoards, parser.Link_Rebang_BoardRank);
            }
        }
        #endregion // Callback
    }
}
