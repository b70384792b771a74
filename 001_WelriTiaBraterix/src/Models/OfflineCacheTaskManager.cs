/*
 * Downloads article pages at low priority, keeping at most three requests in flight and holding
 * the rest in a first-in, first-out waiting list. Each URL is both the key of its task and the
 * request Tag, so the shared callback can find which task finished. When a download completes, its
 * slot is freed and the head of the waiting list is started. The task's callback then receives the
 * decoded UTF-8 text, byte size, page number and final URL, or nulls and zero on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WelriTia.Utility;

namespace WelriTia.Braterix.Models
{
    public class OfflineCacheTaskManager
    {
        static OfflineCacheTaskManager instance = null;
        public static OfflineCacheTaskManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new OfflineCacheTaskManager();
                }
                return instance;
            }
        }

        class DownloadTask
        {
             public int PageNumber{get; set;}
             public ArticlePageDownloadedCallback Callback { get; set; }

             public DownloadTask(int pageNumber, ArticlePageDownloadedCallback callback)
             {
                 PageNumber = pageNumber;
                 Callback = callback;
             }
        }

        public OfflineCacheTaskManager()
        {
            this.QueueToDownload = new List<KeyValuePair<string, DownloadTask>>();
            this.QueueInDownloading = new Dictionary<string, DownloadTask>();
        }

        /// <summary>
        /// With five pages requested at once, three are sent and two wait; each completion then
        /// starts one waiting page.
        /// </summary>
        private const int MaxRequestInQueue = 3;

        List<KeyValuePair<string, DownloadTask>> QueueToDownload;
        Dictionary<string, DownloadTask> QueueInDownloading;

        public void CachePage(string url, ArticlePageDownloadedCallback callBack, int pageNumber)
        {
            DownloadTask task = new DownloadTask(pageNumber, callBack);
            if (QueueInDownloading.Count < MaxRequestInQueue)
            {
                SendRequest(url);
                // The URL is the dictionary key, so the same URL cannot be in flight twice; Add
                // throws on a duplicate.
                QueueInDownloading.Add(url, task);
            }
            else
            {
                KeyValuePair<string, DownloadTask> kvp = new KeyValuePair<string, DownloadTask>(url, task);
                QueueToDownload.Add(kvp);
            }
        }

        public void SendRequest(string url)
        {
            HttpRequestData reqdata =  new HttpRequestData(url);

            // The Tag carries the URL back to Callback, which uses it to find the task.
            reqdata.Tag = url;
            reqdata.AllowRedirect = true;
            
            WebRequestManager.Instance.QueueRequest(Callback, reqdata, WebRequestPriority.Low);
        }

        private void Callback(WebRequestHelper request)
        {
            try
            {
                string url = request.RequestData.Tag as string;

                if (QueueInDownloading.ContainsKey(url))
                {
                    DownloadTask task = QueueInDownloading[url];
                    
                    ArticlePageDownloadedCallback callback = task.Callback;
                    // The slot is freed before the next page is started, so the CachePage call
                    // below sees a free slot and sends at once instead of re-queuing at the back.
                    QueueInDownloading.Remove(url);
                    
                    // start next download
                    if (QueueToDownload.Count > 0)
                    {
                        KeyValuePair<string, DownloadTask> kvp = QueueToDownload[0];
                        QueueToDownload.RemoveAt(0);
                        // Calling CachePage for the head of the waiting list hands it to
                        // SendRequest, which moves it into the in-flight set.
                        CachePage(kvp.Key, kvp.Value.Callback, kvp.Value.PageNumber);
                    }

                    // A failed page gives its slot up like the others and is handed on without content.
                    if (request.ResponseData.Response == null)
                    {
                        callback(null, 0, task.PageNumber, null);
                        return;
                    }

                    byte[] pageContent = request.ResponseData.Response.ToArray();
                    string allPageContent = System.Text.Encoding.UTF8.GetString(pageContent, 0, pageContent.Length);
                    long pageSize = pageContent.Length;
                    
                    // The last argument is the URL after any redirect, which may differ from the
                    // requested one.
                    callback(allPageContent, pageSize,  task.PageNumber, request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
