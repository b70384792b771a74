/*
 * Sends a private message: Submit builds a URL-encoded POST with the recipient and body and queues
 * it at low priority. SubmitCallback decides success by looking for a success phrase in the
 * response text. LoadingStatus is updated through the UI dispatcher as the send moves from loading
 * to loaded or failed. The caller's callback is stored for one send and invoked on the UI thread
 * only after a successful reply.
 */
using System;
using System.Linq;
using System.Text;
using WelriTia.Utility;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;
using System.Windows;
using System.Windows.Controls;

namespace WelriTia.Braterix.ViewModels
{
    public class SendMessageViewModel : PageViewModelBase
    {
        /// <summary>
        /// Holds the callback of the most recent Submit; a second Submit before the first reply
        /// replaces it.
        /// </summary>
        LoadDataUICallback callBack = null;

        const string Url_SendMessages_FormAction = "http://3g.braterix.cn/my/msg_send.jsp?act=1&idwriter=0&key=0&chk=0";
        
        public SendMessageViewModel()
        {
            LoadingStatus = new LoadingStatus();
            this.MessageBody = "";
            this.SendToId = "";
        }

        #region properties

        /// <summary>
        /// Setting this lowercase property directly raises no change notification; only SendToId
        /// notifies.
        /// </summary>
        public string sendToId { get; set; }
        public string SendToId
        {
            get
            {
                return sendToId;
            }
            set
            {
                sendToId = value;
                NotifyPropertyChanged("SendToId");
            }
        }

        public string messageBody { get; set; }
        public string MessageBody
        {
            get
            {
                return this.messageBody;
            }
            set
            {
                this.messageBody = value;
                NotifyPropertyChanged("MessageBody");
            }
        }
        /// <summary>
        /// Gets or sets LoadingStatus.
        /// </summary>
        public LoadingStatus LoadingStatus { get; set; }

        #endregion

        #region Methods

        public void Submit(LoadDataUICallback callBack)
        {
            try
            {
                // Stored before the request is queued, because SubmitCallback reads it when the
                // reply arrives.
                this.callBack = callBack;
                // Marks the send as in progress; SetLoadingStatus applies the values later on the
                // UI thread.
                SetLoadingStatus(false, true);
                
                // Line breaks are normalized in two steps: every '\n' becomes '\r', then every
                // '\r' becomes "\r\n". For example, "a\nb" becomes "a\r\nb". A null body throws
                // here and lands in the catch, which resets the status.
                string content = messageBody.Replace('\n', '\r');

                content = content.Replace("\r", "\r\n");

                // Submit to server
                string postBody = string.Format("user_name={0}&content={1}", System.Net.HttpUtility.UrlEncode(this.sendToId), System.Net.HttpUtility.UrlEncode(content));
                // Passing a body together with "POST" makes this a form post to the send action.
                HttpRequestData hrd = new HttpRequestData(Url_SendMessages_FormAction, postBody, "POST");
                hrd.ContentType = "application/x-www-form-urlencoded";
                hrd.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.5; Trident/3.1; IEMobile/7.0)";
                hrd.AllowRedirect = true;

                WebRequestManager.Instance.QueueRequest(SubmitCallback, hrd, WebRequestPriority.Low);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                SetLoadingStatus(false, false);
            }
        }

        private void SubmitCallback(WebRequestHelper request)
        {
            try
            {
                // No response means the request failed, so the status is reset and a network error
                // message is shown.
                if (request.ResponseData.Response == null)
                {
                    this.SetLoadingStatus(false, false);
                    Utilities.ShowMessage(" ", "发送消息失败, 请检查网络连接是否正常", "确认");
                    return;
                }

                byte[] sendingReply = request.ResponseData.Response.ToArray();
                string sendingReplyStr = System.Text.Encoding.UTF8.GetString(sendingReply, 0, sendingReply.Length);

                bool success = false;
                // Parse returning result
                if (sendingReplyStr.Contains("发送消息成功"))
                {
                    // Success is judged only by the presence of this phrase in the decoded UTF-8
                    // reply.
                    Utilities.ShowMessage(" ", "发送消息成功", "确认");
                    success = true;
                }

                if (success && callBack != null)
                {
                    // The callback runs on the UI thread with a null argument, and only when
                    // success was detected.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        callBack(null);
                    });
                }

                // IsDataLoaded becomes true whenever a reply arrives, whether or not it held the
                // success phrase.
                this.SetLoadingStatus(true, false);
            }
            catch (Exception)
            {
                SetLoadingStatus(false, false);
                // Any exception while reading the reply is reported as a failure that asks the
                // user to log in again.
                Utilities.ShowMessage(" ", "发送消息失败，请重新登录后重试", "确认");
            }
        }

        private void SetLoadingStatus(bool isLoaded, bool isLoading)
        {
            // Marshals the update to the UI thread, so calls from request callbacks can change
            // bound properties; the values land asynchronously, in call order.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.LoadingStatus.IsDataLoaded = isLoaded;
                this.LoadingStatus.IsLoading = isLoading;
            });
        }

        #endregion
    }
}
