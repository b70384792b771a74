/*
 * Loads two ranking lists of posts, most reviewed and most forwarded, from fixed pages on the 3g
 * host, giving each its own observable collection, loading status, backing list and navigation
 * links. LoadData picks that state for the requested type, then either queues a web request or
 * refills the collection from the snapshot that CacheData saved. Callback decodes the UTF-8
 * response, parses it, posts each document into the matching collection, copies the parser's links
 * and notifies UICallBack. Changes to the collections and loading flags are all posted to the
 * dispatcher, so they run on the UI thread in posting order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using WelriTia.Braterix.Utility;
using WelriTia.Braterix.WeiBo;
using WelriTia.Braterix.Control;
using System.Text;
using System.Windows.Threading;
using System.Windows;

using ImageTools;
using ImageTools.IO.Gif;
using ImageTools.IO;
using WelriTia.Utility;
using WelriTia.Braterix.Models;

namespace WelriTia.Braterix.ViewModels
{
    public class WeiboPaihangViewModel : PageViewModelBase
    {
        #region Constant
            
        private const string URL_MOSTREVIEWED = @"http://3g.braterix.cn/tw/hot_rp.jsp";
        private const string URL_MOSTForwarded = @"http://3g.braterix.cn/tw/hot_tr.jsp";
        #endregion

        #region State Variables

        ObservableCollection<WeiBoDocument> _mostForwardedDocuments;
        ObservableCollection<WeiBoDocument> _mostReviewedDocuments;

        /// <summary>
        /// Snapshots filled by CacheData, which let LoadData restore the collections without a
        /// network request.
        /// </summary>
        List<WeiBoDocument> _mostForwardedDocumentsList;
        List<WeiBoDocument> _mostReviewedDocumentsList;

        /// <summary>
        /// Called on the UI thread with the parsed navigation links after each successful load; it
        /// may stay null.
        /// </summary>
        public LoadDataUICallback UICallBack;
        

        public ObservableCollection<WeiBoDocument> MostForwardedDocuments
        {
            get
            {
                return _mostForwardedDocuments;
            }
            set
            {
                _mostForwardedDocuments = value;
            }
        }

        public ObservableCollection<WeiBoDocument> MostReviewedDocuments
        {
            get
            {
                return _mostReviewedDocuments;
            }
            set
            {
                _mostReviewedDocuments = value;
            }
        }


        public LoadingStatus LoadingStatus_MostForwardedDocuments { get; set; }

        public LoadingStatus LoadingStatus_MostReviewedDocuments { get; set; }

        public NavigationLinks NavLinks_MostForwarded { get; set; }

        public NavigationLinks NavLinks_MostReviewed { get; set; }

        #endregion


        #region Constructor

        public WeiboPaihangViewModel()
        {
            _mostForwardedDocuments = new ObservableCollection<WeiBoDocument>();
            _mostReviewedDocuments = new ObservableCollection<WeiBoDocument>();
            
            LoadingStatus_MostForwardedDocuments = new LoadingStatus();
            LoadingStatus_MostReviewedDocuments = new LoadingStatus();

            _mostForwardedDocumentsList = new List<WeiBoDocument>();
            _mostReviewedDocumentsList = new List<WeiBoDocument>();

            NavLinks_MostForwarded = new NavigationLinks();
            NavLinks_MostReviewed = new NavigationLinks();
        }

        #endregion




        #region Data Methods


        /// <summary>
        /// The snapshots are copied synchronously before the clearing is posted, so they still hold
        /// every item; both statuses go back to not loaded and not loading so the next LoadData
        /// does not return early.
        /// </summary>
        public void CacheData( )
        {
            try
            {
                this._mostReviewedDocumentsList.Clear();
                this._mostReviewedDocumentsList.AddRange(this.MostReviewedDocuments);

                this._mostForwardedDocumentsList.Clear();
                this._mostForwardedDocumentsList.AddRange(this.MostForwardedDocuments);
                Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {

                        MostReviewedDocuments.Clear();
                        MostForwardedDocuments.Clear();
                    });
                this.SetLoadingStatus(LoadingStatus_MostForwardedDocuments, false, false);
                this.SetLoadingStatus(LoadingStatus_MostReviewedDocuments, false, false);

            }
            catch (Exception)
            {

            }
        }


        internal void LoadData(string link ,WeiboPaiHangType paihangType, bool forceRefresh)
        {
            try
            {
                
                // Each lookup uses the most-forwarded state for any type other than MostReviewed.
                LoadingStatus _loadingStatus = paihangType == WeiboPaiHangType.MostReviewed ? LoadingStatus_MostReviewedDocuments : LoadingStatus_MostForwardedDocuments;

                List<WeiBoDocument> _documents = paihangType == WeiboPaiHangType.MostReviewed ? _mostReviewedDocumentsList : _mostForwardedDocumentsList;

                ObservableCollection<WeiBoDocument> _observableDocs = paihangType == WeiboPaiHangType.MostReviewed ? MostReviewedDocuments : MostForwardedDocuments;

                NavigationLinks _NavLinks = paihangType == WeiboPaiHangType.MostReviewed ? NavLinks_MostReviewed : NavLinks_MostForwarded;
                
                String url = link;
                // An explicit link always wins. Without one, a forced refresh reloads the page
                // stored in CurPage, and otherwise the ranking's first page is used; for example,
                // a null link with forceRefresh and CurPage set to a second page reloads that
                // second page.
                if (url == null)
                {
                    if (forceRefresh && _NavLinks != null && _NavLinks.CurPage != null)
                    {
                        url = _NavLinks.CurPage;

                    }
                    else
                    {
                        url = paihangType == WeiboPaiHangType.MostReviewed ? URL_MOSTREVIEWED : URL_MOSTForwarded;
                    }
   
                }
                
                
                // Returns early when data is shown or loading and no refresh is asked for.
                if ((_loadingStatus.IsLoading || (_loadingStatus.IsDataLoaded && _observableDocs.Count > 0)) && forceRefresh == false)
                {
                    return;
                }

                // The network path runs when no snapshot exists or a refresh is forced; a forced
                // refresh ignores any snapshot, which then stays in its list.
                if (_documents == null || _documents.Count == 0 || forceRefresh)
                {
                    // The clear is posted before the request is queued, so on the UI thread it
                    // runs ahead of the adds that Callback posts later.
                    Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            _observableDocs.Clear();
                        }
                        );

                    if (forceRefresh)
                    {
                        // The unique URL is also what gets stored as CurPage below.
                        url = Utilities.UniqueUrl(url);
                    }

                    HttpRequestData requestData = new HttpRequestData(url);
                    requestData.AllowRedirect = true;
                    // The Tag carries the ranking type so the shared Callback knows which state
                    // the response belongs to.
                    requestData.Tag = paihangType;

                    WebRequestManager.Instance.QueueRequest(new WebRequestCallback(Callback), requestData, WebRequestPriority.High);

                    // With this flag on, Callback shows a message if the request fails.
                    ShowNetworkError = true;

                    SetLoadingStatus(_loadingStatus, false, true);
                    // CurPage is recorded when the request is queued, before any response arrives,
                    // so a later forced refresh without a link repeats this URL.
                    _NavLinks.CurPage = url;
                    
                }
                else
                {
                   
                    if (_documents != null && _documents.Count > 0)
                    {
                        // The adds are posted from inside this action, so they run after it ends:
                        // the loaded status is set and the snapshot cleared first, which is fine
                        // because each add captured its own document.
                        Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            _observableDocs.Clear();
                            foreach (WeiBoDocument doc in _documents)
                            {
                                WeiBoDocument tmpDoc = doc; ;

                                Deployment.Current.Dispatcher.BeginInvoke(
                                    (() =>
                                    {
                                        _observableDocs.Add(tmpDoc);

                                    })
                                    );
                            }
                            SetLoadingStatus(_loadingStatus, true, false);
                            _documents.Clear();
                        });

                                                
                    }

                }
            }
            catch (Exception)
            {
                
            }

        }
        #endregion

        /// <summary>
        /// Only posts the flag change, so callers see the new values after the dispatcher runs it,
        /// not when this returns.
        /// </summary>
        private void SetLoadingStatus(LoadingStatus loadingStatus, bool loaded, bool loading)
        {
           
            Deployment.Current.Dispatcher.BeginInvoke(
                () =>
                {
                    loadingStatus.IsDataLoaded = loaded;
                    loadingStatus.IsLoading = loading;
                });
        }

        private void Callback(WebRequestHelper request)
        {
            // Starts as the most-reviewed status so the catch block has a status to reset even if
            // reading the Tag fails.
            LoadingStatus loadingStatus = LoadingStatus_MostReviewedDocuments;
            try
            {
                WeiboPaiHangType wpType = (WeiboPaiHangType)request.RequestData.Tag;
                
                loadingStatus = wpType == WeiboPaiHangType.MostReviewed ? LoadingStatus_MostReviewedDocuments : LoadingStatus_MostForwardedDocuments;
                
                // A null response is treated as a network failure: the status is reset and, if
                // enabled, a message is shown.
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(loadingStatus, false, false);
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }
                var returnedBytes = request.ResponseData.Response.ToArray();
                var result = Encoding.UTF8.GetString(returnedBytes, 0, returnedBytes.Length);
                // The parser and the Referer get the final response URI, which can differ from the
                // requested URL because redirects are allowed.
                WeiBoPaihangParser parser = new WeiBoPaihangParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                WeiboContentViewer.Referer = request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri;

                parser.Parse(result);

                if (parser.WeiBoDocumentList != null)
                {
    
                    foreach (WeiBoDocument doc in parser.WeiBoDocumentList)
                    {
                        // Copying to a local gives each posted action its own document; under
                        // older C# foreach capture rules every action could otherwise see the last
                        // item.
                        WeiBoDocument documentTemp = doc; 

                        Deployment.Current.Dispatcher.BeginInvoke(
                            (() =>
                                {
                                    // This mirrors LoadData in reverse: any type other than
                                    // MostForwarded goes to the most-reviewed collection.
                                    if(wpType == WeiboPaiHangType.MostForwarded)
                                    {
                                        MostForwardedDocuments.Add(documentTemp);
                                    }
                                    else
                                    {
                                        MostReviewedDocuments.Add(documentTemp);
                                    }
                                }
                            ));
                    }
                }


                if (wpType == WeiboPaiHangType.MostForwarded)
                {
                    // The links are copied into the same NavigationLinks object whose CurPage
                    // LoadData reads and sets.
                    NavLinks_MostForwarded.Copy(parser.NavLinks);
                }
                else
                {
                    NavLinks_MostReviewed.Copy(parser.NavLinks);
                }
                
                

                if (this.UICallBack != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(
                        (() =>
                        {
                            UICallBack(parser.NavLinks);
                        }
                     ));
                }
                // Loaded is posted after all the adds, so on the UI thread the flag changes only
                // once the items are in the collection.
                SetLoadingStatus(loadingStatus, true, false);

            }
            catch (Exception ex)
            {
                // A parse or cast failure resets the chosen status and, if enabled, shows a retry
                // message; documents posted before the failure are still added.
                Logger.Log(ex.ToString());
                SetLoadingStatus(loadingStatus, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
                }
            }
        }
    }



}
