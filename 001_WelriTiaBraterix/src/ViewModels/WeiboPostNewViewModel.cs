/*
 * Loads a compose page for a new post, forward or review, then posts the user's text back through
 * that page's form. LoadData queues the page request; Callback parses the reply into Documents,
 * NavLinks and postForm, then calls UICallBack with the links. SubmitWeibo fills in the form and
 * posts it, and SubmitCallback reports success or failure from the response. Every change to
 * PageLoadingStatus and to Documents is posted to the UI dispatcher.
 */
namespace WelriTia.Braterix.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using WelriTia.Braterix;
    using WelriTia.Braterix.Models;
    using WelriTia.Utility;
    using WelriTia.Utility.Control;
    using WelriTia.Braterix.WeiBo;

    public class WeiboPostNewViewModel : PageViewModelBase
    {
        private const string URL_MOSTREVIEWED = "http://3g.braterix.cn/tw/hot_rp.jsp";
        private const string URL_MOSTForwarded = "http://3g.braterix.cn/tw/hot_tr.jsp";

        /// <summary>
        /// Replaced by each parse in Callback or by SubmitNewWeibo; SubmitWeibo does nothing while
        /// it is null or has no action link.
        /// </summary>
        WelriTia.Braterix.Models.PostForm postForm;
        /// <summary>
        /// Called on the dispatcher with the parsed links after each successful page load.
        /// </summary>
        public LoadDataUICallback UICallBack;
        public WeiboComposeType composeType { get; set; }
        public ObservableCollection<WeiBoDocument> Documents { get; set; }
        public LoadingStatus PageLoadingStatus { get; set; }
        public NavigationLinks NavLinks { get; set; }
        public string Content { get; set; }
        public bool ForwardToMyWeibo { get; set; }

        public WeiboPostNewViewModel()
        {
            this.Documents = new ObservableCollection<WeiBoDocument>();
            this.PageLoadingStatus = new LoadingStatus();
            this.NavLinks = new NavigationLinks();
        }

        /// <summary>
        /// composeType is stored even when link is null and nothing loads.
        /// </summary>
        internal void LoadData(string link, WeiboComposeType composeType, bool forceRefresh)
        {
            try
            {
                this.composeType = composeType;
                if (link == null)
                {
                    return;
                }
                // A load already finished or running is skipped unless forceRefresh is set, e.g. a
                // second LoadData(link, type, false) returns here.
                if (this.PageLoadingStatus.IsDataLoaded || this.PageLoadingStatus.IsLoading)
                {
                    if (!forceRefresh)
                    {
                        return;
                    }
                }

                string curLink = link;
                if (forceRefresh)
                {
                    curLink = Utilities.UniqueUrl(curLink);
                }

                // The clear is posted before the request is queued, so it runs on the dispatcher
                // ahead of the adds that Callback posts later.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.Documents.Clear();
                    });

                HttpRequestData reqData = new HttpRequestData(curLink);
                reqData.AllowRedirect = true;
                WebRequestManager.Instance.QueueRequest(Callback, reqData, WebRequestPriority.High);
                ShowNetworkError = true;
                SetLoadingStatus(this.PageLoadingStatus, false, true);
                // CurPage records the link actually requested, including the UniqueUrl form on a
                // forced refresh.
                this.NavLinks.CurPage = curLink;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Replaces any form parsed from a page with a new one that carries only the action link
        /// set here.
        /// </summary>
        internal void SubmitNewWeibo(string actionLink)
        {
            this.postForm = new PostForm();
            this.postForm.ActionLink = actionLink;
            this.SubmitWeibo();
        }

        internal void SubmitWeibo()
        {
            try
            {
                if (this.postForm == null || string.IsNullOrEmpty(this.postForm.ActionLink))
                {
                    return;
                }

                // 0 不转发我的微博站
                // 1 转发我的微博站
                if (this.postForm.InputKeyValues.ContainsKey("tw")
                    && this.composeType == WeiboComposeType.Review)
                {
                    this.postForm.InputKeyValues["tw"] = this.ForwardToMyWeibo ? "1" : "0";
                }

                // XXX \r -> \r\n 目的是为了能获取到结果，且发表内容为空行能被保存!!
                string curContent = this.Content.Replace("\r\n", "\r").Replace("\n", "\r");
                curContent = curContent.Replace("\r", "\r\n") + "\r\n";
                this.postForm.InputKeyValues["content"] = curContent;
                
                StringBuilder encodedFormData = new StringBuilder();
                foreach (var item in this.postForm.InputKeyValues)
                {
                    // Values are URL-encoded and keys are used as they stand; each pair ends with
                    // "&".
                    encodedFormData.AppendFormat("{0}={1}&", item.Key, HttpUtility.UrlEncode(item.Value));
                }

                HttpRequestData reqData = new HttpRequestData(this.postForm.ActionLink, encodedFormData.ToString(), "POST");
                reqData.ContentType = "application/x-www-form-urlencoded";
                reqData.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.5; Trident/3.1; IEMobile/7.0)";
                reqData.AllowRedirect = true;
                WebRequestManager.Instance.QueueRequest(SubmitCallback, reqData, WebRequestPriority.High);
                ShowNetworkError = true;
                SetLoadingStatus(this.PageLoadingStatus, false, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The flags change only when the dispatcher runs the posted action, not when this method
        /// returns.
        /// </summary>
        private void SetLoadingStatus(LoadingStatus loadingStatus, bool loaded, bool loading)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    loadingStatus.IsDataLoaded = loaded;
                    loadingStatus.IsLoading = loading;
                });
        }

        private void Callback(WebRequestHelper request)
        {
            try
            {
                // No response clears both flags, and the message appears only while
                // ShowNetworkError is set.
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(PageLoadingStatus, false, false);
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }

                byte[] dat = request.ResponseData.Response.ToArray();
                string utfStr = Encoding.UTF8.GetString(dat, 0, dat.Length);

                // The parser gets the final response URI, which may differ from the requested link
                // because redirects are allowed.
                var parser = new WeiboPostNewParser(request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                parser.Parse(utfStr);

                if (parser.WeiBoDocumentList != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        foreach (var doc in parser.WeiBoDocumentList)
                        {
                            this.Documents.Add(doc);
                        }
                    });
                }
                this.NavLinks.Copy(parser.NavLinks);
                // The form for the next SubmitWeibo comes from this parse, whatever the parser
                // returns.
                this.postForm = parser.SubmitWeiboPostForm;

                //XXX 提供查到的链接数据, 已决定是否显示nav菜单
                if (this.UICallBack != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            this.UICallBack(parser.NavLinks);
                        });
                }
                SetLoadingStatus(this.PageLoadingStatus, true, false);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                SetLoadingStatus(this.PageLoadingStatus, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
                }
            }
        }

        /// <summary>
        /// Success is taken from a Location header or a final URI containing my_home.jsp, and the
        /// message is chosen by composeType.
        /// </summary>
        private void SubmitCallback(WebRequestHelper request)
        {
            try
            {
                if (request.ResponseData.Response == null)
                {
                    SetLoadingStatus(PageLoadingStatus, false, false);
                    if (ShowNetworkError)
                    {
                        Utilities.ShowMessage(" ", "加载页面失败, 请检查网络连接是否正常", "确认");
                    }
                    return;
                }

                byte[] dat = request.ResponseData.Response.ToArray();
                string utfStr = Encoding.UTF8.GetString(dat, 0, dat.Length);
                if (request.ResponseData.OriginalResponse.Headers["Location"] != null
                    || request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri.Contains("my_home.jsp"))
                {
                    string message = "成功发表微博";
                    if (this.composeType == WeiboComposeType.Forward)
                    {
                        message = "转发成功";
                    }
                    else if (this.composeType == WeiboComposeType.Review)
                    {
                        message = "成功发表评论";
                    }
                    Utilities.ShowMessage("提示", message, "确认");
                }
                else
                {
                    Utilities.ShowMessage("提示", "操作失败", "确认");
                }
                // Marked loaded after a handled reply, including an operation reported as failed;
                // only a missing response or an exception clears both flags.
                SetLoadingStatus(this.PageLoadingStatus, true, false);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                SetLoadingStatus(this.PageLoadingStatus, false, false);
                if (ShowNetworkError)
                {
                    Utilities.ShowMessage(" ", "加载页面失败, 请稍候重试", "确认");
                }
            }
        }
    }
}
