/*
 * Loads the list of discussion boards from a navigator page and exposes it for binding. LoadData
 * picks a URL, clears the list and queues a web request. Callback decodes the response, runs it
 * through BrateRixNavigatorParser and adds each board to BoardList. Changes to BoardList go
 * through the UI dispatcher, as do the loading-flag updates made in the callback.
 */
using System;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Models;
using System.Collections.ObjectModel;
using System.Windows;

namespace WelriTia.Braterix.ViewModels
{
    public class BrateRixNavigatorViewModel : PageViewModelBase
    {
        const string UrlKey_Navigator = "BrateRixNavigator";
        const string Url_Navigator = "http://3g.braterix.cn/nav/index.jsp?idwriter=0&key=0&chk=";

        static BrateRixNavigatorViewModel _instance;
        /// <summary>
        /// Creates a shared instance on first access; the setter lets callers replace it.
        /// </summary>
        public static BrateRixNavigatorViewModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BrateRixNavigatorViewModel();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        public ObservableCollection<DiscussionBoard> BoardList { get; set; }
        public LoadingStatus LoadingStatus_BoardList { get; set; }

        public BrateRixNavigatorViewModel()
        {
            BoardList = new ObservableCollection<DiscussionBoard>();
            LoadingStatus_BoardList = new LoadingStatus();
        }

        ////////////// Load Data //////////////////
        public void LoadData(bool forceRefresh)
        {
            LoadData(null, forceRefresh);
        }

        public void LoadData(string url, bool forceRefresh)
        {
            // A finished load is reused unless forceRefresh is set.
            if (LoadingStatus_BoardList.IsDataLoaded && !forceRefresh)
            {
                return;
            }

            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    BoardList.Clear();
                });

            // A null url falls back to the link that LinkManager holds under BrateRixNavigator,
            // with the built-in navigator address as the default.
            var targetUrl = url ?? LinkManager.SharedInstance.TryGetLink(UrlKey_Navigator, Url_Navigator);
            if (forceRefresh)
            {
                targetUrl = Utilities.UniqueUrl(targetUrl);
            }

            LoadingStatus_BoardList.IsLoading = true;
            LoadingStatus_BoardList.IsDataLoaded = false;

            var request = new HttpRequestData(targetUrl);
            request.AllowRedirect = true;
            WebRequestManager.Instance.QueueRequest(Callback, request, WebRequestPriority.Normal);

            // Set after queuing; Callback reads it to decide whether to show error dialogs.
            this.ShowNetworkError = true;
        }

        #region private methods

        void SetLoadingStatus(bool isLoaded, bool isLoading)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                LoadingStatus_BoardList.IsDataLoaded = isLoaded;
                LoadingStatus_BoardList.IsLoading = isLoading;
            });
        }

        void Callback(WebRequestHelper request)
        {
            try
            {
                // A null response counts as a network failure: the list stays cleared, the flags
                // return to not loaded, and a connection message is shown.
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(false, false);
                    if (this.ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }

                byte[] data = request.ResponseData.Response.ToArray();
                // The body is always decoded as UTF-8, whatever charset the response declares.
                string html = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

                // The parser gets the final response URI rather than targetUrl, which can differ
                // because redirects are allowed.
                BrateRixNavigatorParser parser = new BrateRixNavigatorParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                parser.Parse(html);

                foreach(var board in parser.BoardList)
                {
                    // b is declared inside the loop, so each queued delegate adds its own board.
                    // These additions are queued after the earlier Clear, so they land in the
                    // emptied list.
                    DiscussionBoard b = new DiscussionBoard(board.Name, board.Link);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        BoardList.Add(b);
                    });
                }

                // Queued after all the additions, so IsDataLoaded becomes true only once the
                // boards are in the list.
                SetLoadingStatus(true, false);
            }
            catch (Exception x)
            {
                Logger.Log(x.ToString());
                SetLoadingStatus(false, false);
                if (this.ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
                }
            }
        }
        #endregion
    }

}
