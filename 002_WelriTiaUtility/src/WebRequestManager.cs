/*
 * Schedules WebRequestHelper requests. Highest-priority requests start at once. Other requests
 * wait in a list sorted by priority and start one at a time as running non-Highest requests
 * finish. Each request reports completion through WebRequestManagerCallback, which is set to
 * WebRequestCompleted. That method removes the request from the running list and starts the next
 * queued one. Every list change goes through Lock.Try on WebRequestHelper.LockObject with a
 * one-second wait, so a step that cannot get the lock in time is skipped. Priorities at or above
 * Max are not queued or started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
namespace WelriTia.Utility
{
    public class WebRequestManager
    {
        #region Constants and Fields

        /// <summary>
        /// Limits how many running requests may be non-Highest at the same time. Highest requests
        /// are not counted.
        /// </summary>
        private const int MaxMediumLowRequests = 1;

        /// <summary>
        /// Created the first time Instance is read.
        /// </summary>
        private static WebRequestManager _instance;

        /// <summary>
        /// Sorted from highest to lowest priority, with equal priorities kept in arrival order.
        /// ProcessRequest always takes entry 0.
        /// </summary>
        private List<WebRequestHelper> WebRequestQueue;

        private List<WebRequestHelper> RunningWebRequest;

        #endregion

        #region Public Methods

        public static WebRequestManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WebRequestManager();
                }

                return _instance;
            }
        }

        #endregion

        #region Constructors and Destructors

        public WebRequestManager()
        {
            this.WebRequestQueue = new List<WebRequestHelper>(10);
            this.RunningWebRequest = new List<WebRequestHelper>(10);
        }

        #endregion

        public WebRequestHelper QueueRequest(WebRequestCallback webRequestCallback, HttpRequestData httpRequestsData,
                                             WebRequestPriority priority)
        {
            WebRequestHelper request = new WebRequestHelper(webRequestCallback, httpRequestsData, priority);
            this.QueueRequest(request);

            return request;
        }

        public void QueueRequest(WebRequestHelper request)
        {
            Logger.Log("Queuing http request");
            // Set before the request starts, so that its completion can reach WebRequestCompleted.
            request.WebRequestManagerCallback = this.WebRequestCompleted;
            // Highest priority bypasses the queue and starts immediately, without counting against
            // the one-at-a-time limit for queued requests. It is listed before it starts, so a quick
            // completion finds it to remove.
            if (request.Priority == WebRequestPriority.Highest)
            {
                Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                {
                    this.RunningWebRequest.Add(request);
                });
                // Started after the lock is released, without going through ProcessRequest or the
                // queue.
                request.StartAsyncRequest();
            }
            else if (request.Priority < WebRequestPriority.Max)
            {
                Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                {

                    int index;
                    // Finds the first entry with a strictly lower priority. With queued priorities
                    // A, B, B where A > B, a new B matches nothing and goes to the end. A new A
                    // stops at index 1 and goes right after the existing A.
                    for (index = 0; index < this.WebRequestQueue.Count; index++)
                    {
                        if (request.Priority > this.WebRequestQueue[index].Priority)
                        {
                            break;
                        }
                    }

                    this.WebRequestQueue.Insert(index, request);
                });

                // Starts the new request right away if no other non-Highest request is running.
                this.ProcessRequest();
            }
        }

        public void CancelRequest(WebRequestHelper request)
        {
            if (request == null)
            {
                return;
            }

            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                request.Cancel();

                // Clearing the callback keeps a late completion of a cancelled request from
                // reaching WebRequestCompleted.
                request.WebRequestManagerCallback = null;

                // Freeing a running slot here does not start a queued request. That happens on the
                // next QueueRequest or completion.
                if (this.RunningWebRequest.Contains(request))
                {
                    this.RunningWebRequest.Remove(request);
                }
                else if (this.WebRequestQueue.Contains(request))
                {
                    this.WebRequestQueue.Remove(request);
                }
            });
        }

        public void CancelAllRunningRequests()
        {
            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                // Iterates over a copy because removing items from a List inside a foreach over
                // that same list throws.
                foreach (WebRequestHelper request in this.RunningWebRequest.ToList())
                {
                    this.RunningWebRequest.Remove(request);
                    request.Cancel();
                    request.WebRequestManagerCallback = null;
                }
            });
        }

        public void CancelAllRequests()
        {
            // Running requests are cancelled first, then queued ones, under two separate
            // acquisitions of the lock.
            this.CancelAllRunningRequests();
            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                foreach (WebRequestHelper request in this.WebRequestQueue.ToList())
                {
                    this.WebRequestQueue.Remove(request);
                    request.Cancel();
                    request.WebRequestManagerCallback = null;
                }
            });
        }

        private void ProcessRequest()
        {
            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                // With MaxMediumLowRequests at 1, a call starts at most one queued request, and
                // only when no non-Highest request is running.
                while (this.RunningWebRequest.Count(r => r.Priority != WebRequestPriority.Highest) < MaxMediumLowRequests
                        && this.WebRequestQueue.Count > 0)
                {
                    WebRequestHelper request = this.WebRequestQueue[0];
                    this.WebRequestQueue.RemoveAt(0);
                    request.StartAsyncRequest();
                    this.RunningWebRequest.Add(request);
                }
            });
        }

        /// <summary>
        /// Runs when a request completes. ProcessRequest is called after this lock is released, to
        /// start the next queued request if the freed slot allows it.
        /// </summary>
        private void WebRequestCompleted(WebRequestHelper request)
        {
            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                request.WebRequestManagerCallback = null;
                this.RunningWebRequest.Remove(request);
            });
            this.ProcessRequest();
        }
    }
}
