/*
 * Probes whether a fixed test image can be fetched and picks the server endpoint from the result.
 * The endpoint starts as Mobile_3G and falls back to Mobile_Wap if the probe's response is empty,
 * or if no reply has arrived when a deferred check runs. CheckNetworkAvailability queues the
 * request and schedules that check, and Callback records the reply; the two share
 * hasTestRequestResponded and _request.
 */
using System;
using System.Linq;
using WelriTia.Utility;

namespace WelriTia.Braterix.Utility
{
    public class ConnectionManager
    {
        public static BrateRixEndPoint ServerEndPoint { get; set; }
        /// <summary>
        /// Set by Callback on any reply, good or bad. Once it is true, CheckNetworkAvailability
        /// returns at once and the deferred check leaves the endpoint alone.
        /// </summary>
        bool hasTestRequestResponded = false;
        WebRequestHelper _request;
        /// <summary>
        /// Created lazily by Instance, but the constructor is public. Each construction resets the
        /// static ServerEndPoint to Mobile_3G.
        /// </summary>
        static ConnectionManager _instance;
        public static ConnectionManager Instance { 
            get{ 
                if(_instance==null){ _instance=new ConnectionManager();} 
                return _instance; 
            }
        }
        public ConnectionManager()
        {
            ServerEndPoint = BrateRixEndPoint.Mobile_3G;
        }
        public void CheckNetworkAvailability()
        {
            if (hasTestRequestResponded)
            {
                return;
            }
            string url = "http://3g.braterix.cn/images/icon_arrowd.gif";
            HttpRequestData requestData = new HttpRequestData(url);
            requestData.AllowRedirect = true;
            _request=WebRequestManager.Instance.QueueRequest(Callback, requestData, WebRequestPriority.High);
            // The deferred check runs under the name "CheckNetwork" with 20000 passed as its delay
            // argument. If Callback has not run by then, it switches to Wap and cancels the
            // pending request.
            ThreadUtilty.AsyncStartDelegateDeferred("CheckNetwork", () =>
            {
                if (!hasTestRequestResponded)
                {
                    ServerEndPoint = BrateRixEndPoint.Mobile_Wap;
                    if (_request != null)
                    {
                        _request.Cancel();
                        _request = null;
                    }
                }
            }, 20000);
        }
        private void Callback(WebRequestHelper request)
        {
            try
            {
                // Set before the response is inspected, so a later deferred check neither cancels
                // nor switches endpoint once any reply arrived.
                hasTestRequestResponded = true;
                _request = null;
                if (request.ResponseData.Response == null)
                {
                    Logger.Log("failed to get arrow icon from http://3g.braterix.cn");
                    ServerEndPoint = BrateRixEndPoint.Mobile_Wap;
                    return;
                }
            }
            catch (Exception)
            {
                Logger.Log("Failed to detect network avilaibility");
            }
        }
    }
}
