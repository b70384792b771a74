/*
 * Drives the compose page for both replying to an article and starting a new one, chosen by
 * NewArticleType. GetReplyPage or GetNewArticlePage first fetches the site's form page, and
 * GetReplyPageCallback parses it into ReplyArticleForm or NewArticleForm and fills the body or the
 * sub-category list. Submit then posts the user's text with that form's hidden fields to the
 * form's action link, as multipart data for a reply or as URL-encoded fields for a new article.
 * SubmitCallback judges the outcome from text in the returned page. BeforeSerialization and
 * AfterSerialization switch Title and ArticleBody to and from Base64, guarded by the encoded flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using WelriTia.Utility;
using WelriTia.Braterix.Parsers;
using System.Windows.Threading;
using System.Windows;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;

namespace WelriTia.Braterix.ViewModels
{
    public class PostArticleViewModel : PageViewModelBase
    {
        #region Properties
        /// <summary>
        /// Parsed from the fetched reply page; its HiddenInputDict and ActionLink feed
        /// PostReplyArticleRequest.
        /// </summary>
        public ReplyArticleForm ReplyArticleForm { get; set; }
        /// <summary>
        /// Parsed from the fetched new-article page; its HiddenInputDict, ActionLink and
        /// SubCategories feed PostNewArticleRequest and the category picker.
        /// </summary>
        public NewArticleForm NewArticleForm { get; set; }

        public string ComposeNewArticleLink { get; set; }
        private string articleBody;
        /// <summary>
        /// Raises a change notification on every set, including the empty value assigned by the
        /// constructor.
        /// </summary>
        public string ArticleBody
        {
            get
            {
                return articleBody;
            }

            set
            {
                articleBody = value;
                NotifyPropertyChanged("ArticleBody");
            }
        }

        /// <summary>
        /// Filled from the parsed new-article form on the UI thread and cleared first, so loading
        /// the page again does not duplicate entries.
        /// </summary>
        public ObservableCollection<string> SubCategories { get; set; }
        /// <summary>
        /// Set to a placeholder entry after the page loads; PostNewArticleRequest sends an empty
        /// subitem while it still holds that placeholder.
        /// </summary>
        public string SelectedSubCategory { get; set; }

        private string title;
        public string Title
        {
            get
            {

                return title;
            }
            set
            {
                title = value;
                NotifyPropertyChanged("Title");
            }
        }

        /// <summary>
        /// False while a page is loading and true after it has been parsed; the setter raises no
        /// notification, so the code that changes it calls NotifyPropertyChanged itself.
        /// </summary>
        public bool ArticleBodyEnabled { get; set; }

        #endregion

        /// <summary>
        /// IsDataLoaded here also stops GetReplyPage and GetNewArticlePage from fetching the page a
        /// second time.
        /// </summary>
        public LoadingStatus LoadingStatus { get; set; }

        public NewArticleType NewArticleType { get; set; }

        /// <summary>
        /// A callback once the request has been completed successfully
        /// </summary>
        private LoadDataUICallback callBack;

        /// <summary>
        /// Starts with an empty body rather than null, so the line-break normalisation in the post
        /// methods always has a string to work on.
        /// </summary>
        public PostArticleViewModel()
        {
            ArticleBody = "";
            LoadingStatus = new LoadingStatus();
            SubCategories = new ObservableCollection<string>();
        }

        /// <summary>
        /// The type decides which page-fetch method does any work and which body format Submit
        /// builds.
        /// </summary>
        public PostArticleViewModel(NewArticleType type)
            : this()
        {
            NewArticleType = type;
        }

        /// <summary>
        /// True while Title and ArticleBody hold Base64 text; it keeps the encode and decode steps
        /// from running twice in a row.
        /// </summary>
        private bool encoded;

        /// <summary>
        /// Encodes only once; a second call before AfterSerialization leaves the Base64 text
        /// unchanged.
        /// </summary>
        public void BeforeSerialization()
        {
            if (!encoded)
            {
                Title = StringUtilities.EncodeTo64(Title);
                ArticleBody = StringUtilities.EncodeTo64(ArticleBody);
                encoded = true;
            }
        }

        /// <summary>
        /// Reverses BeforeSerialization only when the flag shows the text is encoded, so calling it
        /// on plain text does nothing.
        /// </summary>
        public void AfterSerialization()
        {
            if (encoded)
            {
                Title = StringUtilities.DecodeFrom64(Title);
                ArticleBody = StringUtilities.DecodeFrom64(ArticleBody);
                encoded = false;
            }
        }

        #region Reply and Compose new Article
        /// <summary>
        /// Fetches the reply form only for a ReplyArticle view model whose page is not loaded yet
        /// and only when a link is given; otherwise it returns without a request. Exceptions are
        /// logged, not thrown.
        /// </summary>
        public void GetReplyPage(string linkToReply)
        {
            try
            {
                // Only do this for ReplyArticle
                if (NewArticleType != NewArticleType.ReplyArticle
                    || LoadingStatus.IsDataLoaded
                    || string.IsNullOrEmpty(linkToReply))
                {
                    return;
                }

                LoadPage(linkToReply);


            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// Same guard as GetReplyPage but for ComposeNew; both share LoadPage and
        /// GetReplyPageCallback.
        /// </summary>
        public void GetNewArticlePage(string linkToComposeNewArticle)
        {
            try
            {
                // Only do this for ComposeNew
                if (NewArticleType != NewArticleType.ComposeNew
                    || LoadingStatus.IsDataLoaded
                    || string.IsNullOrEmpty(linkToComposeNewArticle))
                {
                    return;
                }

                LoadPage(linkToComposeNewArticle);


            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        /// <summary>
        /// Marks the page as loading and disables the body editor before queueing the request;
        /// GetReplyPageCallback re-enables the editor only on success.
        /// </summary>
        private void LoadPage(string link)
        {
            try
            {
                SetLoadingStatus(false, true);

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ArticleBodyEnabled = false;
                        NotifyPropertyChanged("ArticleBodyEnabled");
                    });

                // Start to retrive the page
                HttpRequestData request = new HttpRequestData(link);
                request.AllowRedirect = true;
                // One callback serves both form types and uses NewArticleType to decide which form
                // to read.
                WebRequestManager.Instance.QueueRequest(GetReplyPageCallback, request, WebRequestPriority.Medium);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        #endregion region

        #region Submit
        /// <summary>
        /// Stores the callback for SubmitCallback to call after a successful post, then builds the
        /// request for the view model's type; any type other than ReplyArticle is posted as a new
        /// article.
        /// </summary>
        public void Submit(LoadDataUICallback callBack)
        {
            try
            {
                this.callBack = callBack;
                SetLoadingStatus(false, true);

                if (NewArticleType == NewArticleType.ReplyArticle)
                {
                    PostReplyArticleRequest();
                }
                else
                {
                    PostNewArticleRequest();
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
                SetLoadingStatus(false, false);
            }
        }

        /// <summary>
        /// Builds the multipart body by hand: one part per hidden input of the reply form, then the
        /// content part, then an empty file part named pic. Each part opens with the boundary line,
        /// and the closing line adds two trailing dashes, matching the boundary named in
        /// ContentType.
        /// </summary>
        private void PostReplyArticleRequest()
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                // Hidden values are written as they are, without encoding, because multipart parts
                // carry raw text.
                foreach (KeyValuePair<string, string> kvp in this.ReplyArticleForm.HiddenInputDict)
                {
                    sb.AppendLine("------WebKitFormBoundaryPecDbym498Re7si2");
                    sb.AppendLine(String.Format("Content-Disposition: form-data; name=\"{0}\"", kvp.Key));
                    sb.AppendLine();
                    sb.AppendLine(kvp.Value);
                }
                sb.AppendLine("------WebKitFormBoundaryPecDbym498Re7si2");
                sb.AppendLine("Content-Disposition: form-data; name=\"content\"");
                sb.AppendLine();
                // Normalises every line break to CRLF. Turning "\r\n" and "\n" into "\r" first makes
                // "\r\n", "\n" and "\r" all end up as "\r\n", so "a\r\nb" becomes "a\rb" and then
                // "a\r\nb".
                string encodedContent = this.ArticleBody.Replace("\r\n", "\r").Replace("\n", "\r");
                encodedContent = encodedContent.Replace("\r", "\r\n");
                sb.Append(encodedContent);
                sb.AppendLine();

                sb.AppendLine("------WebKitFormBoundaryPecDbym498Re7si2");
                // An empty file part is sent for the attachment field, with an empty filename and
                // no data.
                sb.AppendLine("Content-Disposition: form-data; name=\"pic\"; filename=\"\"");
                sb.AppendLine("Content-Type: application/octet-stream");
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine("------WebKitFormBoundaryPecDbym498Re7si2--");
                HttpRequestData httpRequestData = new HttpRequestData(this.ReplyArticleForm.ActionLink, sb.ToString(), "POST");
                // The boundary here lacks the two extra leading dashes that each delimiter line in
                // the body adds, as the multipart format requires.
                httpRequestData.ContentType = "multipart/form-data; boundary=----WebKitFormBoundaryPecDbym498Re7si2";
                // Both post types send this same fixed mobile browser user agent.
                httpRequestData.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.5; Trident/3.1; IEMobile/7.0)";
                httpRequestData.AllowRedirect = true;
                WebRequestManager.Instance.QueueRequest(SubmitCallback, httpRequestData, WebRequestPriority.Medium);
            }
            catch (Exception ex)
            {
                // Any failure while building or queueing clears the loading flag and shows a
                // message asking the user to sign in again and retry.
                Logger.Log(ex.ToString());
                SetLoadingStatus(false, false);

                Utilities.ShowMessage(" ", "回复文章失败，请重新登录后重试", "确认");
            }
        }

        /// <summary>
        /// Posts an application/x-www-form-urlencoded body made of the hidden inputs, kind=0, the
        /// chosen subitem, the title and the content; each value is URL-encoded and each pair, the
        /// last one included, is followed by '&amp;'.
        /// </summary>
        private void PostNewArticleRequest()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Building up the fields
                foreach (KeyValuePair<string, string> kvp in this.NewArticleForm.HiddenInputDict)
                {
                    sb.AppendFormat("{0}={1}&", kvp.Key, System.Net.HttpUtility.UrlEncode(kvp.Value));
                }
                sb.AppendFormat("kind=0&");
                // The placeholder set after loading means no sub-category was picked, so an empty
                // value is sent.
                string subcategory = (SelectedSubCategory == "类别选择") ? "" : SelectedSubCategory;
                sb.AppendFormat("subitem={0}&", System.Net.HttpUtility.UrlEncode(subcategory));
                sb.AppendFormat("title={0}&", System.Net.HttpUtility.UrlEncode(Title));

                string encodedContent = this.ArticleBody.Replace("\r\n", "\r").Replace("\n", "\r");
                encodedContent = encodedContent.Replace("\r", "\r\n");
                // Applies the same CRLF normalisation as the reply path, then appends one extra
                // CRLF to the content before URL-encoding it.
                sb.AppendFormat("content={0}&", System.Net.HttpUtility.UrlEncode(encodedContent + "\r\n"));
                HttpRequestData httpRequestData = new HttpRequestData(this.NewArticleForm.ActionLink, sb.ToString(), "POST");
                httpRequestData.ContentType = "application/x-www-form-urlencoded";
                httpRequestData.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows Phone OS 7.5; Trident/3.1; IEMobile/7.0)";
                httpRequestData.AllowRedirect = true;
                WebRequestManager.Instance.QueueRequest(SubmitCallback, httpRequestData, WebRequestPriority.Medium);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
                SetLoadingStatus(false, false);

                Utilities.ShowMessage(" ", "回复文章失败，请重新登录后重试", "确认");
            }
        }
        #endregion

        /// <summary>
        /// Posts both flags to the UI dispatcher in one delegate, so they change on the UI thread
        /// after the caller returns.
        /// </summary>
        private void SetLoadingStatus(bool isLoaded, bool isLoading)
        {
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                LoadingStatus.IsDataLoaded = isLoaded;
                LoadingStatus.IsLoading = isLoading;
            });

        }

        #region Callback Methods
        /// <summary>
        /// Handles the fetched compose page. No response, or an expired login, resets the status
        /// and shows a message. Otherwise the parsed form is stored, its content or sub-categories
        /// are moved into the bound properties on the UI thread, the status becomes loaded and the
        /// body editor is enabled.
        /// </summary>
        private void GetReplyPageCallback(WebRequestHelper request)
        {
            try
            {
                if (request.ResponseData.Response == null)
                {
                    // No response, possibly because of network error
                    SetLoadingStatus(false, false);

                    Utilities.ShowMessage(" ", "加载回复文章页面失败, 请检查网络连接是否正常", "确认");

                    return;
                }

                byte[] responseData = request.ResponseData.Response.ToArray();
                string content = Encoding.UTF8.GetString(responseData, 0, responseData.Length);

                // The parser gets the view model's type and the final URL after redirects.
                ComposeArticlePageParser parser = new ComposeArticlePageParser(
                    this.NewArticleType, request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                parser.Parse(content);


                // Checked before either form is read, so an expired login leaves the forms as they
                // were and the editor disabled.
                if (parser.LogInExpired)
                {
                    SetLoadingStatus(false, false);

                    Utilities.ShowMessage(" ", "您还没有登录或登录已经过期，请重新登录", "确认");

                    return;
                }

                if (NewArticleType == NewArticleType.ReplyArticle)
                {
                    // The form is assigned on the callback thread; only ArticleBody, a bound
                    // property, is set through the dispatcher.
                    ReplyArticleForm = parser.ReplyArticleForm;
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            try
                            {
                                // Fills the editor with the content the reply page provides; an
                                // exception here, such as one from a null form, is swallowed so
                                // the later steps still run.
                                ArticleBody = ReplyArticleForm.Content;
                            }
                            catch (Exception)
                            { }
                        });
                }
                else
                {
                    NewArticleForm = parser.NewArticleForm;

                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // A page without the form (e.g. the board is gone) leaves no categories to show.
                        if (NewArticleForm == null) return;
                        SubCategories.Clear();
                        for (int i = 0; i < NewArticleForm.SubCategories.Count; i++)
                        {
                            string cat = NewArticleForm.SubCategories[i];
                            SubCategories.Add(cat);

                        }

                        // Selects the placeholder entry, which PostNewArticleRequest treats as no
                        // choice.
                        SelectedSubCategory = "类别选择";
                        NotifyPropertyChanged("SelectedSubCategory");
                    });
                }

                // Posted before the editor is enabled, so on the UI thread the status changes
                // first and the editor is enabled after it.
                SetLoadingStatus(true, false);

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    ArticleBodyEnabled = true;
                    NotifyPropertyChanged("ArticleBodyEnabled");
                });


            }
            catch (Exception)
            {
                SetLoadingStatus(false, false);

                Utilities.ShowMessage(" ", "加载回复文章页面失败", "确认");
            }
        }

        /// <summary>
        /// Judges the post only by text in the returned page. A reply-success or post-success
        /// marker shows a message and marks the post as done, a rapid-posting marker shows a
        /// message asking the user to wait, and anything else shows a generic failure.
        /// </summary>
        private void SubmitCallback(WebRequestHelper request)
        {
            try
            {
                if (request.ResponseData.Response == null)
                {
                    // No response, possibly because of network error
                    SetLoadingStatus(false, false);

                    Utilities.ShowMessage(" ", "回复文章失败, 请检查网络连接是否正常", "确认");

                    return;
                }

                byte[] responseData = request.ResponseData.Response.ToArray();
                string content = Encoding.UTF8.GetString(responseData, 0, responseData.Length);

                bool viewArticle = false;
                if (content.Contains("已成功回复"))
                {
                    Utilities.ShowMessage(" ", "已成功回复, 请返回帖子浏览页面", "确认");
                    viewArticle = true;
                }
                else if (content.Contains("已成功发帖"))
                {
                    Utilities.ShowMessage(" ", "已成功发帖, 请返回讨论区浏览页面", "确认");
                    viewArticle = true;
                }
                else if (content.Contains("连续发新帖"))
                {
                    Utilities.ShowMessage(" ", "系统怀疑你短时间内连续发新帖，请您过5分钟后再发!", "确认");
                }
                else
                {
                    Utilities.ShowMessage(" ", "发帖失败", "确认");
                }


                // The stored callback runs only after a success, on the UI thread, and receives
                // null.
                if (viewArticle && callBack != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                        {
                            callBack(null);
                        });
                }
                
                // Sets the status to loaded after any readable response, success or not, which
                // also clears IsLoading.
                SetLoadingStatus(true, false);

            }
            catch (Exception)
            {
                // An exception while reading the result clears both flags and asks the user to
                // sign in again and retry.
                SetLoadingStatus(false, false);

                Utilities.ShowMessage(" ", "回复文章失败，请重新登录后重试", "确认");
            }
        }
        #endregion
    }

}
