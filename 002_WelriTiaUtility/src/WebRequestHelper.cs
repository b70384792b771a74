/*
 * Runs one HTTP request asynchronously with HttpWebRequest's Begin/End pattern and reports the
 * outcome through callbacks. StartAsyncRequest builds the request from a private copy of
 * HttpRequestData; a POST first writes its body in PostRequestReady. WebResponseReady then takes
 * the response, and for status 200 ResponseStreamDataReady reads the body in 4096-byte chunks
 * until a read returns zero. Success, after gunzipping when needed, and every failure both end in
 * NotifyResults, which marks completion and calls the callbacks. Cancel can run on any thread, so
 * each step rechecks isCancelled under the static LockObject.
 */
namespace WelriTia.Utility
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// Receives the helper itself; the result is read from its ResponseData.
    /// </summary>
    public delegate void WebRequestCallback(WebRequestHelper request);

    public class WebRequestHelper
    {
        /// <summary>
        /// Static and shared by every helper, so the state changes of all requests are serialized
        /// on one object; callbacks are invoked outside it.
        /// </summary>
        public static Object LockObject = new Object();
        /// <summary>
        /// When set, it is attached to every request created afterwards, so all helpers send and
        /// store cookies through one container.
        /// </summary>
        private static CookieContainer _cookieContainer = null;

        private const int READ_BUFFER_SIZE = 4096;

        private WebRequestCallback webRequestCallback;
        private HttpRequestData httpRequestsData;
        private HttpResponseData httpResponsesData;
        /// <summary>
        /// Reused for every read of this request; each chunk is appended to the response before the
        /// next BeginRead can overwrite it.
        /// </summary>
        private byte[] readBuffer = new byte[READ_BUFFER_SIZE];
        /// <summary>
        /// The attempt in flight; replaced on each start and set to null by Cancel and
        /// NotifyResults.
        /// </summary>
        private WebRequestState currentRequestState;
        private bool isCancelled;
        private bool webRequestsCompleted;
        /// <summary>
        /// Set from the response headers in WebResponseReady and read in
        /// ProcessCurrentRequestComplete.
        /// </summary>
        private bool gzipEncoding;

        /// <summary>
        /// Groups the request, response and response stream of the current attempt so Cancel and
        /// NotifyResults can release them together.
        /// </summary>
        private class WebRequestState
        {
            public HttpWebRequest Request
            {
                get;
                set;
            }

            public HttpWebResponse Response
            {
                get;
                set;
            }

            public Stream ResponseStream
            {
                get;
                set;
            }

            /// <summary>
            /// Only the stream is closed; the response stays readable. Errors are swallowed because this
            /// may run after Abort has already torn the connection down.
            /// </summary>
            public void Cleanup()
            {
                try
                {
                    if (this.ResponseStream != null)
                    {
                        this.ResponseStream.Close();
                        this.ResponseStream = null;
                    }

                    if (this.Response != null)
                    {
                        // Not closed: callbacks read OriginalResponse.ResponseUri and Headers after
                        // this, which a closed response refuses on .NET; the stream above frees it.
                        this.Response = null;
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// SetRequestData copies the request data, so later changes to the caller's object, apart
        /// from the shared headers and body, do not affect this request. It throws
        /// ArgumentException for a null request or an empty URL.
        /// </summary>
        public WebRequestHelper(WebRequestCallback webRequestCallback, HttpRequestData httpRequestsData, WebRequestPriority priority)
        {
            this.webRequestCallback = webRequestCallback;
            this.SetRequestData(httpRequestsData);
            this.Priority = priority;
        }

        /// <summary>
        /// RequestData must be set before StartAsyncRequest; otherwise the null dereference in
        /// StartWebRequest is caught and reported as a failure.
        /// </summary>
        public WebRequestHelper()
        {
            this.httpRequestsData = null;
            this.httpResponsesData = null;
        }

        public WebRequestPriority Priority
        {
            get;
            set;
        }

        /// <summary>
        /// False from construction; NotifyResults sets it true after success, failure or
        /// cancellation.
        /// </summary>
        public bool WebRequestsCompleted
        {
            get
            {
                return this.webRequestsCompleted;
            }
        }

        public HttpRequestData RequestData
        {
            get
            {
                return this.httpRequestsData;
            }

            // Unlike the constructor, this assigns the object directly without copying it or
            // checking the URL.
            set
            {
                this.httpRequestsData = value;
            }
        }

        public static CookieContainer CookieContainer
        {
            get
            {
                return _cookieContainer;
            }

            set
            {
                _cookieContainer = value;
            }
        }

        #region Request Manager

        /// <summary>
        /// Called after the per-request callback, and even after Cancel, so an owner can release
        /// the request's slot.
        /// </summary>
        public WebRequestCallback WebRequestManagerCallback
        {
            get;
            set;
        }

        #endregion

        public HttpResponseData ResponseData
        {
            get
            {
                // Null until NotifyResults has run, then the response object whether the request
                // succeeded or failed; callers tell the two apart by StatusCode and Response.
                return Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                {
                    if (this.webRequestsCompleted)
                    {
                        return this.httpResponsesData;
                    }

                    return null;
                });
            }
        }

        public void StartAsyncRequest()
        {
            Logger.Log("Starting http request...");
            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                // A helper cancelled before starting is reported through a thread-pool item, so
                // NotifyResults and its callbacks run outside this lock. Because isCancelled is
                // set, only the manager callback fires there.
                if (!this.isCancelled)
                {
                    // Start the http request
                    this.StartWebRequest();
                }
                else
                {
                    // Cancelled while queued: report it, or it would hold its queue slot.
                    ThreadPool.QueueUserWorkItem(state => this.ProcessCurrentRequestFailure());
                }
            });
        }

        public void Cancel()
        {
            HttpWebRequest request = null;
            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                // Runs once. Clearing webRequestCallback and setting isCancelled means
                // NotifyResults will call only WebRequestManagerCallback for this helper.
                if (!this.isCancelled)
                {
                    if (this.currentRequestState != null)
                    {
                        request = this.currentRequestState.Request;
                        this.currentRequestState.Cleanup();
                        this.currentRequestState = null;
                    }

                    this.webRequestCallback = null;
                    this.isCancelled = true;
                }
            });

            // Abort runs after leaving the lock. Any pending Begin operation then completes, and
            // its callback, finding isCancelled set or the stream gone, reports a failure.
            if (request != null)
            {
                request.Abort();
            }
        }

        private void SetRequestData(HttpRequestData requestData)
        {
            // Reset the response data.
            this.httpResponsesData = null;

            if (requestData == null || string.IsNullOrEmpty(requestData.Url))
            {
                throw new ArgumentException("httpRequestsData has null URL");
            }

            this.httpRequestsData = new HttpRequestData(requestData);
        }

        /// <summary>
        /// Returns true only for a started non-POST request; a started POST returns false. An
        /// exception is logged and reported as a failure.
        /// </summary>
        private bool StartWebRequest()
        {
            bool requestStarted = false;

            try
            {
                string requestUrl = null;

                // Cleanup and create new web request states
                Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                {
                    // When cancelled, requestUrl stays null and no request is created.
                    if (!this.isCancelled)
                    {
                        if (this.currentRequestState != null)
                        {
                            this.currentRequestState.Cleanup();
                        }

                        // A fresh HttpResponseData starts with StatusCode -1 and a null Response,
                        // so nothing carries over from an earlier attempt.
                        this.currentRequestState = new WebRequestState();
                        this.httpResponsesData = new HttpResponseData();
                        requestUrl = this.httpRequestsData.Url;
                    }
                });

                HttpWebRequest request = null;
                if (requestUrl != null)
                {
                    Logger.Log("Connecting to:" + requestUrl);
                    request = (HttpWebRequest)WebRequest.Create(requestUrl);

                    // Set http header values
                    if (this.httpRequestsData.Headers != null && this.httpRequestsData.Headers.Count > 0)
                    {
                        foreach (KeyValuePair<string, string> headerPair in this.httpRequestsData.Headers)
                        {
                            // The indexer adds or replaces each header by name.
                            request.Headers[headerPair.Key] = headerPair.Value;
                        }
                    }

                    if (!string.IsNullOrEmpty(this.httpRequestsData.Referer))
                    {
                        request.Headers["Referer"] = this.httpRequestsData.Referer;
                    }

                    request.AllowAutoRedirect = this.httpRequestsData.AllowRedirect;
                    request.ContentType = this.httpRequestsData.ContentType;
                    request.UserAgent = this.httpRequestsData.UserAgent;
                    if (CookieContainer != null)
                    {
                        request.CookieContainer = CookieContainer;
                    }

                    request.Method = this.httpRequestsData.RequestMethod;

                    // Make sure it's not cancelled before setting the request
                    Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                    {
                        // Checked again because Cancel may have run since the first lock and
                        // nulled currentRequestState; the request is then dropped without
                        // starting.
                        if (!this.isCancelled)
                        {
                            this.currentRequestState.Request = request;
                        }
                        else
                        {
                            request = null;
                        }
                    });

                    // Start the web request
                    if (request != null)
                    {
                        // Case-insensitive, so "POST" and "post" both send a body first.
                        if (request.Method.ToLower().Equals("post"))
                        {
                            request.BeginGetRequestStream(this.PostRequestReady, request);
                        }
                        else
                        {
                            // No state object is passed; WebResponseReady takes the request from
                            // currentRequestState so that a cancel can withhold it.
                            request.BeginGetResponse(this.WebResponseReady, null);
                            requestStarted = true;
                            this.webRequestsCompleted = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
                // A request that cannot start (e.g. a relative URL) fails like a network error
                // instead of holding its queue slot for ever.
                ThreadPool.QueueUserWorkItem(state => this.ProcessCurrentRequestFailure());
            }

            return requestStarted;
        }

        /// <summary>
        /// A request stream that fails (a network error, an abort) is reported as a failure; the
        /// string constructors always set PostData, even if only to an empty array.
        /// </summary>
        private void PostRequestReady(IAsyncResult asyncResult)
        {
            try
            {
                HttpWebRequest request = asyncResult.AsyncState as HttpWebRequest;
                Stream requestStream = request.EndGetRequestStream(asyncResult);

                // Write to the request stream.
                requestStream.Write(this.httpRequestsData.PostData, 0, this.httpRequestsData.PostData.Length);
                // Flush and Close finish the body before BeginGetResponse, which continues in
                // WebResponseReady.
                requestStream.Flush();
                requestStream.Close();

                // Continue reading response.
                request.BeginGetResponse(this.WebResponseReady, null);
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
                this.ProcessCurrentRequestFailure();
            }
        }

        private void WebResponseReady(IAsyncResult result)
        {
            bool requestFailed = true;
            HttpWebRequest request = null;
            HttpWebResponse response = null;
            Stream responseStream = null;

            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                // A cancel leaves request null, so requestFailed stays true and a failure is
                // reported, which after Cancel reaches only the manager callback.
                if (!isCancelled)
                {
                    request = this.currentRequestState.Request;
                }
            });

            try
            {
                if (request != null)
                {
                    try
                    {
                        response = (HttpWebResponse)request.EndGetResponse(result);
                        // Set before the status check so callbacks can read headers and
                        // ResponseUri for any status returned without an exception.
                        httpResponsesData.OriginalResponse = response;
                        if (response != null && response.StatusCode == HttpStatusCode.OK)
                        {
                            // Reset for each response. Any header whose name starts with
                            // content-encoding (case-insensitive) and whose value contains gzip
                            // turns it on, e.g. "Content-Encoding: gzip".
                            this.gzipEncoding = false;
                            foreach (string header in response.Headers)
                            {
                                if (header.ToLower().StartsWith("content-encoding"))
                                {
                                    this.gzipEncoding = response.Headers[header].ToLower().Contains("gzip");
                                }
                            }
                            // The body stream is opened only for 200 OK.
                            responseStream = response.GetResponseStream();
                        }
                    }
                    catch (WebException wex)
                    {
                        Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                        {
                            switch (wex.Status)
                            {
                                // A protocol error such as a 404 still carries the server's
                                // response, whose status and content type are recorded below.
                                case WebExceptionStatus.ProtocolError:
                                    response = (HttpWebResponse)wex.Response;
                                    break;
                                // A timeout has no response, so 408 is recorded; other statuses
                                // leave the -1 set by HttpResponseData().
                                case WebExceptionStatus.Timeout:
                                    this.httpResponsesData.StatusCode = HttpStatusCode.RequestTimeout;
                                    break;
                                default:
                                    break;
                            }
                        });
                    }

                    Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                    {
                        if (!this.isCancelled)
                        {
                            // Status and content type are recorded for any response, but only 200
                            // keeps the stream and clears requestFailed. So e.g. a 404 ends in a
                            // failure carrying StatusCode 404.
                            if (response != null)
                            {
                                this.currentRequestState.Response = response;
                                this.httpResponsesData.StatusCode = this.currentRequestState.Response.StatusCode;
                                this.httpResponsesData.ContentType = this.currentRequestState.Response.ContentType;

                                if (this.httpResponsesData.StatusCode == HttpStatusCode.OK)
                                {
                                    this.currentRequestState.ResponseStream = responseStream;
                                    requestFailed = false;
                                }
                            }
                        }
                    });

                    // Start reading
                    if (responseStream != null && !requestFailed)
                    {
                        // Started outside the lock; ResponseStreamDataReady continues the read
                        // loop.
                        responseStream.BeginRead(this.readBuffer, 0, READ_BUFFER_SIZE, this.ResponseStreamDataReady, null);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is kept on the response for the callbacks to inspect.
                this.httpResponsesData.InnerExpception = e;
            }

            if (requestFailed)
            {
                // Failed
                this.ProcessCurrentRequestFailure();
            }
        }

        private void ResponseStreamDataReady(IAsyncResult result)
        {
            bool requestFailed = true;
            try
            {
                Stream responseStreamEndRead = null;
                Stream responseStreamBeginRead = null;
                int readCount = 0;

                Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                {
                    if (!isCancelled)
                    {
                        // Null when cancelled; readCount then stays 0 and the check below fails,
                        // so requestFailed stays true.
                        responseStreamEndRead = currentRequestState.ResponseStream;
                    }
                });

                if (responseStreamEndRead != null)
                {
                    readCount = responseStreamEndRead.EndRead(result);
                }

                Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                {
                    if (!this.isCancelled && responseStreamEndRead != null)
                    {
                        // A zero read marks the end of the body and is the only path to success.
                        // E.g. a 10000-byte body might arrive as reads of 4096, 4096 and 1808
                        // bytes, then 0.
                        if (readCount > 0)
                        {
                            // Created with the first chunk's size, so an empty body leaves
                            // Response null even on success.
                            if (this.httpResponsesData.Response == null)
                            {
                                this.httpResponsesData.Response = new List<byte>(readCount);
                            }

                            // Hard coded for readCount == READ_BUFFER_SIZE to produce max performance
                            if (readCount == READ_BUFFER_SIZE)
                            {
                                this.httpResponsesData.Response.AddRange(readBuffer);
                            }
                            else
                            {
                                // A short read is copied into an exact-size array so that bytes
                                // left over from an earlier read are not appended.
                                byte[] response = new byte[readCount];
                                System.Array.Copy(this.readBuffer, 0, response, 0, readCount);
                                this.httpResponsesData.Response.AddRange(response);
                            }

                            // Taken while still under the lock, so the next read is issued only if
                            // no cancel has intervened.
                            responseStreamBeginRead = this.currentRequestState.ResponseStream;
                        }
                        else
                        {
                            requestFailed = false;
                        }
                    }
                });

                if (responseStreamBeginRead != null)
                {
                    // Continue to read.
                    responseStreamBeginRead.BeginRead(this.readBuffer, 0, READ_BUFFER_SIZE, this.ResponseStreamDataReady, null);
                    // Completion is reported by the callback for the final zero-length read, not
                    // here.
                    return;
                }
            }
            catch (Exception e)
            {
                httpResponsesData.InnerExpception = e;
            }

            try
            {
                if (requestFailed)
                {
                    // Failed
                    this.ProcessCurrentRequestFailure();
                }
                else
                {
                    // Succeeded
                    this.ProcessCurrentRequestComplete();
                }
            }
            catch (Exception e)
            {
                // Should not reach here.
            }
        }

        /// <summary>
        /// Failure and success share NotifyResults; callbacks tell them apart by StatusCode,
        /// Response and InnerExpception.
        /// </summary>
        private void ProcessCurrentRequestFailure()
        {
            this.NotifyResults();
        }

        private void NotifyResults()
        {
            WebRequestCallback webRequestCallbackTemp = null;
            Lock.Try(WebRequestHelper.LockObject, 1000, () =>
                {
                    // The per-request callback is read only when not cancelled; Cancel has already
                    // nulled it, so either way it is skipped after a cancel.
                    if (!this.isCancelled)
                    {
                        webRequestCallbackTemp = this.webRequestCallback;
                    }

                    if (this.currentRequestState != null)
                    {
                        this.currentRequestState.Cleanup();
                        this.currentRequestState = null;
                    }

                    // Set before the callbacks run, so ResponseData is non-null inside them.
                    this.webRequestsCompleted = true;
                }
            );

            // Both callbacks are invoked outside the lock, the per-request one first.
            if (webRequestCallbackTemp != null)
            {
                webRequestCallbackTemp(this);
            }

            if (WebRequestManagerCallback != null)
            {
                WebRequestManagerCallback(this);
            }
        }

        private void ProcessCurrentRequestComplete()
        {
            // Decompression runs before notifying so callbacks see the inflated bytes; the logs
            // show the seconds and milliseconds of the time of day.
            if (this.gzipEncoding)
            {
                DateTime time = DateTime.Now;
                Logger.Log(string.Format("{0}:{1}, decoding", time.Second, time.Millisecond));
                this.httpResponsesData.DecompressData();
                time = DateTime.Now;
                Logger.Log(string.Format("{0}:{1}, decoding done", time.Second, time.Millisecond));
            }

            this.NotifyResults();
        }
    }
}
