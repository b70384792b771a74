/*
 * Loads the signed-in user's bookmarked articles and private message lists from the site and
 * exposes them as observable collections for binding. Each load queues an HTTP request and records
 * the page address and a LoadingStatus. Its callback decodes the HTML as UTF-8 and parses it with
 * MyBrateRixParser. It then adds the items on the UI thread, stores the parser's navigation links
 * and calls the page's callback once. Deleting a bookmark requests the delete link and treats the
 * reply as the new bookmark list. Message pages that load are pushed onto a stack of addresses,
 * which GoBack walks back through.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;
using Microsoft.Phone.Controls;
using System;
using HtmlAgilityPack;



namespace WelriTia.Braterix.ViewModels
{
    public class MyBraterixViewModel : PageViewModelBase
    {
        /// <summary>
        /// Default page for the bookmark list, used when no link is given.
        /// </summary>
        const string Url_Bookmarks = "http://3g.braterix.cn/my/clt_more.jsp?idwriter=0&key=0&chk=0";

        const string Url_Posted_Public = "http://3g.braterix.cn/my/art_more.jsp?type=public&idwriter=0&key=0&chk=0";
        const string Url_Posted_Tech = "http://3g.braterix.cn/my/art_more.jsp?type=tech&idwriter=0&key=0&chk=0";
        const string Url_Posted_City = "http://3g.braterix.cn/my/art_more.jsp?type=city&idwriter=0&key=0&chk=0";

        const string Url_Replied_Public = "http://3g.braterix.cn/my/rep_more.jsp?type=public&idwriter=0&key=0&chk=0";
        const string Url_Replied_Tech = "http://3g.braterix.cn/my/rep_more.jsp?type=tech&idwriter=0&key=0&chk=0";
        const string Url_Replied_City = "http://3g.braterix.cn/my/rep_more.jsp?type=city&idwriter=0&key=0&chk=0";

        const string Url_Messages = "http://3g.braterix.cn/my/msg.jsp?idwriter=0&key=0&chk=0";
        /// <summary>
        /// Default pages for the two message boxes; MessageBoxName picks between them.
        /// </summary>
        const string Url_Messages_Received = "http://3g.braterix.cn/my/msg_list.jsp?flag=2&idwriter=0&key=0&chk=0";
        const string Url_Messages_Sent = "http://3g.braterix.cn/my/msg_list.jsp?flag=1&idwriter=0&key=0&chk=0";
        const string Url_Messages_New = "http://3g.braterix.cn/my/msg_send.jsp?idwriter=0&key=0&chk=0";
        


        public ObservableCollection<OnlineBookMarkedArticle> BookmarkedArticles { get; set; }
        public ObservableCollection<BraterixMessage> Messages { get; set; }

        /// <summary>
        /// Either received or sent. It picks the default message page and flips in
        /// SwitchMessageBox.
        /// </summary>
        public string MessageBoxName { get; set; }
        

        /// <summary>
        /// UI callback for bookmark results, shared by LoadBookmarkedArticles and DeleteBookmark.
        /// It is called once on the UI thread and then cleared.
        /// </summary>
        private LoadDataUICallback callBack;
        /// <summary>
        /// UI callback for the next message page, called once and cleared in the same way.
        /// </summary>
        private LoadDataUICallback messageBoxCallBack;
        /// <summary>
        /// Address of the last bookmark page requested, with dummy parameters removed. It is used
        /// to skip repeat loads and as the target of a forced refresh.
        /// </summary>
        private string curBookMarkUrl;
        private string curMessageBoxUrl;
        /// <summary>
        /// Addresses of the message pages loaded so far, oldest first. The last entry is the page
        /// currently on screen.
        /// </summary>
        List<string> MsgNavStack { get; set; }

        /// <summary>
        /// Navigation links parsed from the last bookmark page; MessageNavLinks holds those of the
        /// last message page.
        /// </summary>
        public NavigationLinks NavLinks { get; set; }
        
        public NavigationLinks MessageNavLinks { get; set; }

        public LoadingStatus LoadingStatus_BookmarkedArticles { get; set; }
        public LoadingStatus LoadingStatus_Messages { get; set; }
        /// <summary>
        /// Tracks a delete in flight separately from the bookmark list load.
        /// </summary>
        public LoadingStatus LoadingStatus_DeleteBookmark { get; set; }
        
        public MyBraterixViewModel()
        {
            BookmarkedArticles = new ObservableCollection<OnlineBookMarkedArticle>();
            Messages = new ObservableCollection<BraterixMessage>();
          
            LoadingStatus_BookmarkedArticles = new LoadingStatus();
            LoadingStatus_Messages = new LoadingStatus();
            LoadingStatus_DeleteBookmark = new LoadingStatus();

            // The message box starts on received.
            MessageBoxName = "received";

            MsgNavStack = new List<string>();
        }        

        public void DeleteBookmark(string url, LoadDataUICallback callBack)
        {
            // An empty link sends nothing and leaves the statuses as they were.
            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            // The reply is a bookmark list, so this uses the same callback field as a list load.
            this.callBack = callBack;
            HttpRequestData requestData = new HttpRequestData(url);
            requestData.AllowRedirect = true;

            WebRequestManager.Instance.QueueRequest(DeleteBookmarkCallback, requestData, WebRequestPriority.High);

            // ShowNetworkError is turned on so the callback reports a failed delete.
            ShowNetworkError = true;

            LoadingStatus_DeleteBookmark.IsLoading = true;
            LoadingStatus_DeleteBookmark.IsDataLoaded = false;


           
        }

        public void LoadBookmarkedArticles(string link, bool forceRefresh, LoadDataUICallback callBack)
        {
            // Without force, a call with no link is skipped while a list is loaded or loading.
            // Example: coming back to the page with link null after a load sends nothing.
            if ((LoadingStatus_BookmarkedArticles.IsDataLoaded || LoadingStatus_BookmarkedArticles.IsLoading) && !forceRefresh && link == null)
            {
                return;
            }
            // A link that Utilities.IsSameUrl matches to the current page is skipped in the same
            // way.
            if ((LoadingStatus_BookmarkedArticles.IsDataLoaded || LoadingStatus_BookmarkedArticles.IsLoading) && !forceRefresh && Utilities.IsSameUrl(curBookMarkUrl, link))
            {
                return;
            }

                   
            // The clear is queued before the request, so the dispatcher runs it ahead of the Add
            // calls the callback queues later.
            Deployment.Current.Dispatcher.BeginInvoke(delegate { BookmarkedArticles.Clear(); });            
            this.callBack = callBack;

            string url = string.IsNullOrEmpty(link)? Url_Bookmarks: link;
            // A forced refresh reloads the current page whenever one is known, ignoring link, and
            // passes the address through Utilities.UniqueUrl.
            if (forceRefresh)
            {
                if (curBookMarkUrl != null)
                {
                    url = curBookMarkUrl;
                }
                url = Utilities.UniqueUrl(url);
                
            }            

            // The address kept for comparisons and refreshes is stored with dummy parameters
            // removed.
            curBookMarkUrl = Utilities.RemoveDummyParametersFromUrl(url);

            HttpRequestData requestData = new HttpRequestData(url);
            requestData.AllowRedirect = true;

            WebRequestManager.Instance.QueueRequest(BookmarkCallback, requestData, WebRequestPriority.High);

            ShowNetworkError = true;

            // The statuses are set here on the calling thread; the callback changes them through
            // the dispatcher.
            LoadingStatus_BookmarkedArticles.IsLoading = true;
            LoadingStatus_BookmarkedArticles.IsDataLoaded = false;
        }

        /// <summary>
        /// Callback method for loading the bookmarked articles.
        /// </summary>
        /// <param name="request">The request object.</param>
        private void BookmarkCallback(WebRequestHelper request)
        {
            try
            {
                // With no response, the list is marked neither loaded nor loading, and a message
                // is shown if ShowNetworkError is set.
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(LoadingStatus_BookmarkedArticles, false, false);
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    }
                }
                else
                {
                    byte[] data = request.ResponseData.Response.ToArray();
                    string html = Encoding.UTF8.GetString(data, 0, data.Length);

                    // If the page contains the fixed notice text, that text is shown in a message
                    // box, but parsing still goes on with the page.
                    if (html.Contains("您还没有登录或登录已经过期，请重新登录"))
                    {
                        Utilities.ShowMessage("提示","您还没有登录或登录已经过期，请重新登录", "确认");
                    }

                    // The parser gets the address of the final response, which can differ from the
                    // request because redirects are allowed.
                    MyBrateRixParser parser = new MyBrateRixParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                    parser.ParseBookMarkedArticles(html);

                    foreach (OnlineBookMarkedArticle article in parser.BookMarkedArticles)
                    {
                        // Each item is copied to a local so that every queued delegate adds its
                        // own article instead of sharing the loop variable.
                        OnlineBookMarkedArticle a = article;
                        Deployment.Current.Dispatcher.BeginInvoke(delegate { BookmarkedArticles.Add(a); });   
                    }
                    // NavLinks is set on the callback's thread, while the list fills later on the
                    // UI thread.
                    this.NavLinks = parser.NavLinks;

                    // SetLoadingStatus is queued after the Add calls, so the status reads loaded
                    // only once every item is in the list.
                    SetLoadingStatus(LoadingStatus_BookmarkedArticles, true, false);
                    if (callBack != null)
                    {
                        // The callback is run and cleared on the UI thread, so it runs once per
                        // load.
                        Deployment.Current.Dispatcher.BeginInvoke(delegate { callBack(parser.NavLinks); callBack = null; });
                    }
                }
            }
            catch (Exception exc)
            {
                // Any parse failure logs the exception and marks the load as failed.
                Logger.Log(exc.ToString());
                SetLoadingStatus(LoadingStatus_BookmarkedArticles, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
                }
            }
        }
        

        /// <summary>
        /// Callback method for deleting a bookmark; reloads the bookmark list from the response.
        /// </summary>
        /// <param name="request">The request object.</param>
        private void DeleteBookmarkCallback(WebRequestHelper request)
        {
            try
            {
                // A failed delete marks both the list and the delete as neither loaded nor
                // loading.
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(LoadingStatus_BookmarkedArticles, false, false);
                    SetLoadingStatus(LoadingStatus_DeleteBookmark, false, false);
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "删除收藏失败, 请检查网络连接是否正常", "确认");
                    }
                }
                else
                {
                    byte[] data = request.ResponseData.Response.ToArray();
                    string html = Encoding.UTF8.GetString(data, 0, data.Length);

                    if (html.Contains("您还没有登录或登录已经过期，请重新登录"))
                    {
                        Utilities.ShowMessage("提示", "您还没有登录或登录已经过期，请重新登录", "确认");
                    }

                    MyBrateRixParser parser = new MyBrateRixParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                    parser.ParseBookMarkedArticles(html);

                    // DeleteBookmark queues no clear of its own, so the old list is cleared here,
                    // ahead of the Add calls queued below.
                    Deployment.Current.Dispatcher.BeginInvoke(delegate { BookmarkedArticles.Clear(); });   
                    foreach (OnlineBookMarkedArticle article in parser.BookMarkedArticles)
                    {
                        OnlineBookMarkedArticle a = article;
                        Deployment.Current.Dispatcher.BeginInvoke(delegate { BookmarkedArticles.Add(a); });   
                    }
                    this.NavLinks = parser.NavLinks;

                    // Both statuses turn to loaded, since the reply has replaced the list.
                    SetLoadingStatus(LoadingStatus_BookmarkedArticles, true, false);
                    SetLoadingStatus(LoadingStatus_DeleteBookmark, true, false);
                    if (callBack != null)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(delegate { callBack(parser.NavLinks); callBack = null; });
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Log(exc.ToString());
                SetLoadingStatus(LoadingStatus_BookmarkedArticles, false, false);
                SetLoadingStatus(LoadingStatus_DeleteBookmark, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
                }
            }
        }




        public void SwitchMessageBox(LoadDataUICallback callBack)
        {
            // Flips the box and loads its first page. The link is not null, so only the
            // same-address check can skip the load.
            if (MessageBoxName == "received")
            {
                MessageBoxName = "sent";
                LoadMessages(Url_Messages_Sent, false, callBack);
            }
            else
            {
                MessageBoxName = "received";
                LoadMessages(Url_Messages_Received, false, callBack);
            }
        }

        public void GoBack(LoadDataUICallback callBack)
        {
            // Needs at least two entries: the page on screen and the one before it. Example: with
            // a stack of A, B, C, this loads B and drops B and C, leaving A. When B loads, its
            // callback pushes B, giving A, B.
            if (MsgNavStack != null && MsgNavStack.Count >= 2)
            {      
                
                string prevUrl = MsgNavStack[MsgNavStack.Count - 2];
                LoadMessages(prevUrl, false, callBack);  
                MsgNavStack.RemoveRange(MsgNavStack.Count - 2, 2);
            }
        }

        public void LoadMessages(string link, bool forceRefresh, LoadDataUICallback callBack)
        {
            // Same skip rules as the bookmark list: no link, or the same address, while loaded or
            // loading and not forced.
            if ((LoadingStatus_Messages.IsDataLoaded || LoadingStatus_Messages.IsLoading) && !forceRefresh && link == null)
            {
                return;
            }
            if ((LoadingStatus_Messages.IsDataLoaded || LoadingStatus_Messages.IsLoading) && !forceRefresh && Utilities.IsSameUrl(curMessageBoxUrl, link))
            {
                return;
            }


            Deployment.Current.Dispatcher.BeginInvoke(delegate { Messages.Clear(); });            
            messageBoxCallBack = callBack;

            // Without a link, the box named in MessageBoxName is loaded.
            string messageBoxUrl = MessageBoxName == "received" ? Url_Messages_Received : Url_Messages_Sent;
            string url = string.IsNullOrEmpty(link) ? messageBoxUrl : link;
            // A forced refresh reloads the current message page under the address returned by
            // UniqueUrl.
            if (forceRefresh)
            {
                if (curMessageBoxUrl != null)
                {
                    url = curMessageBoxUrl;
                }
                url = Utilities.UniqueUrl(url);                
            }

            curMessageBoxUrl = Utilities.RemoveDummyParametersFromUrl(url);

            HttpRequestData requestData = new HttpRequestData(url);
            requestData.AllowRedirect = true;

            WebRequestManager.Instance.QueueRequest(MessageBoxCallback, requestData, WebRequestPriority.High);

            ShowNetworkError = true;

            LoadingStatus_Messages.IsLoading = true;
            LoadingStatus_Messages.IsDataLoaded = false;
        }

        /// <summary>
        /// Callback method for loading the messages of a message box.
        /// </summary>
        /// <param name="request">The request object.</param>
        private void MessageBoxCallback(WebRequestHelper request)
        {
            try
            {
                // A failed load returns before the stack update, so the stack holds only pages
                // that loaded.
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(LoadingStatus_Messages, false, false);
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }
                else
                {
                    byte[] data = request.ResponseData.Response.ToArray();
                    string html = Encoding.UTF8.GetString(data, 0, data.Length);
                    if (html.Contains("您还没有登录或登录已经过期，请重新登录"))
                    {
                        Utilities.ShowMessage("提示", "您还没有登录或登录已经过期，请重新登录", "确认");
                    }

                    MyBrateRixParser parser = new MyBrateRixParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                    parser.ParseMessages(html);

                    foreach (BraterixMessage message in parser.Messages)
                    {
                        BraterixMessage m1 = message;
                        Deployment.Current.Dispatcher.BeginInvoke(delegate { Messages.Add(m1); });
                    }
                    this.MessageNavLinks = parser.NavLinks;

                    SetLoadingStatus(LoadingStatus_Messages, true, false);
                    if (messageBoxCallBack != null)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(delegate { messageBoxCallBack(parser.NavLinks); messageBoxCallBack = null; });
                    }
                }
                //Add Breadcrum Url to msgBoxNavStack
                //Used for back button navigation
                // A refresh of the page on top is not pushed again, so back still goes to the page before.
                if (MsgNavStack.Count == 0 || Utilities.RemoveDummyParametersFromUrl(MsgNavStack[MsgNavStack.Count - 1]) != Utilities.RemoveDummyParametersFromUrl(request.RequestData.Url))
                {
                    // The address pushed is the one requested, not the final address after
                    // redirects.
                    MsgNavStack.Add(request.RequestData.Url);
                }
            }
            catch (Exception exc)
            {
                // A parse failure leaves the stack unchanged, because the push comes after
                // parsing.
                Logger.Log(exc.ToString());
                SetLoadingStatus(LoadingStatus_Messages, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
                }
            }
        }

        
        /// <summary>
        /// Status changes are queued on the dispatcher, so they apply on the UI thread after
        /// anything queued before them.
        /// </summary>
        private void SetLoadingStatus(LoadingStatus status, bool isLoaded, bool isLoading)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                status.IsDataLoaded = isLoaded;
                status.IsLoading = isLoading;
            });
        }
    }
}
