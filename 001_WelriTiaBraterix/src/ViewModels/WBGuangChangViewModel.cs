/*
 * Loads the public microblog feed page for display. Results go into Documents, an
 * ObservableCollection bound to the UI, and loaded/loading flags go into LoadingStatus_Documents.
 * LoadData either requests the page through WebRequestManager, or restores documents previously
 * stashed by CacheData without any network call. On the network path, Callback parses the HTML
 * with WeiBoGuangChangParser and adds each document. CacheData moves the visible documents into a
 * private list and clears the view, so a page can release its items and show them again later.
 * Every change to Documents and to the status flags is queued onto the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using WelriTia.Braterix.WeiBo;
using WelriTia.Braterix.Control;
using System.Windows.Threading;
using System.Windows;
using WelriTia.Utility;
using System.Xml.Serialization;

namespace WelriTia.Braterix.ViewModels
{
    public class WBGuangChangViewModel : PageViewModelBase
    {

        /// <summary>
        /// Backing field for Instance; the getter creates it on first read and the setter can
        /// replace it.
        /// </summary>
        private static WBGuangChangViewModel _instance;
        public static WBGuangChangViewModel Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WBGuangChangViewModel();
                }
                return _instance;
            }

            set
            {
                _instance = value;
            }
        }

        public ObservableCollection<WeiBoDocument> Documents { get; set; }
        public LoadingStatus LoadingStatus_Documents { get; set; }

        /// <summary>
        /// Holds documents stashed by CacheData. LoadData empties it after restoring them, so each
        /// cache is used only once.
        /// </summary>
        private List<WeiBoDocument> _documents;

        public WBGuangChangViewModel()
        {
            Documents = new ObservableCollection<WeiBoDocument>();
            LoadingStatus_Documents = new LoadingStatus();
            _documents = new List<WeiBoDocument>();
        }

        /// <summary>
        /// 缓存数据
        /// </summary>
        public void CacheData()
        {
            try
            {
                // Copies the current view now, because the Clear queued below runs later on the
                // dispatcher.
                _documents.Clear();
                _documents.AddRange(this.Documents);
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    Documents.Clear();
                    // Resets both flags so the next LoadData call is not stopped by the
                    // already-loaded check.
                    SetLoadingStatus(false, false);
                });
            }
            catch (System.Exception ex)
            {
            }
        }

        public void LoadData(bool forceRefresh)
        {
            try
            {
                // Without forceRefresh, a call made while data is already loaded or a request is
                // in flight does nothing.
                if (this.LoadingStatus_Documents.IsDataLoaded || this.LoadingStatus_Documents.IsLoading)
                {
                    if (!forceRefresh)
                    {
                        return;
                    }
                }
                // Takes the network path when nothing is cached or a refresh is forced; a forced
                // refresh leaves any cached documents in the private list untouched.
                if (_documents == null || _documents.Count == 0 || forceRefresh)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        Documents.Clear();
                    });
                    string url = "http://3g.braterix.cn/tw/index.jsp";
                    if (forceRefresh)
                    {
                        // Only a forced refresh passes the URL through Utilities.UniqueUrl.
                        url = Utilities.UniqueUrl(url);
                    }
                    HttpRequestData data = new HttpRequestData(url);
                    data.AllowRedirect = true;
                    WebRequestManager.Instance.QueueRequest(this.Callback, data, WebRequestPriority.Normal);
                    // Callback checks this flag before showing a failure message to the user.
                    this.ShowNetworkError = true;
                    // Marks the request as in flight, so repeat calls without forceRefresh return
                    // early until Callback sets the final state.
                    SetLoadingStatus(false, true);
                }
                else if (_documents != null && _documents.Count > 0)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        Documents.Clear();
                    });
                    foreach (var doc in _documents)
                    {
                        // A local copy, so each queued lambda adds its own document.
                        WeiBoDocument tmpDoc = doc;
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            Documents.Add(tmpDoc);
                        });
                    }
                    // Queued after the adds, and the dispatcher runs BeginInvoke work in order, so
                    // the loaded flag is set only after the restored items appear.
                    SetLoadingStatus(true, false);
                    _documents.Clear();
                }
            }
            catch (System.Exception ex)
            {
            }
        }

        private void SetLoadingStatus(bool loaded, bool loading)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.LoadingStatus_Documents.IsDataLoaded = loaded;
                this.LoadingStatus_Documents.IsLoading = loading;
            });
        }

        private void Callback(WebRequestHelper request)
        {
            try
            {
                // A null response means the request failed. The status returns to idle so a later
                // LoadData call can retry.
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(false, false);
                    if (this.ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }
                byte[] bytes = request.ResponseData.Response.ToArray();
                string html = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                WeiBoGuangChangParser p = new WeiBoGuangChangParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                // Uses the final URL after any redirect, both as the parser's base address and as
                // the Referer stored on WeiboContentViewer.
                WeiboContentViewer.Referer = request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri;
                p.Parse(html);

                // Documents are appended here; the Clear queued earlier in LoadData has already
                // emptied the view.
                if (p.WeiBoDocumentList != null)
                {
                    foreach (WeiBoDocument doc in p.WeiBoDocumentList)
                    {
                        WeiBoDocument tmpDoc = doc;
                        Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            Documents.Add(tmpDoc);
                        });
                    }
                }
                SetLoadingStatus(true, false);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                // A parsing error resets the status the same way a missing response does, which
                // allows a retry.
                SetLoadingStatus(false, false);
                if (this.ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
                }
            }

        }
    }
}
