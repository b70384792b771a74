using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ImageTools.IO.Bmp;
using ImageTools.IO.Gif;
using ImageTools.IO.Jpeg;
using ImageTools.IO.Png;
using WelriTia.Utility;

namespace WelriTia.Braterix.Utility
{
    public class BrateRixUtility
    {
        /// <summary>
        /// URLs are equal when the part before "?" matches exactly and the query pairs match after
        /// dropping the comma-separated ignoredKeys. Pair order does not matter.
        /// </summary>
        public static bool IsSameUrl(string url1, string url2, string ignoredKeys)
        {
            // Two nulls, or the same reference, count as equal before the null check.
            if (url1 == url2) return true;

            if (url1 == null || url2 == null) return false;

            // Remove query part and compare the base part
            string base1 = RemoveQueryString(url1);
            string base2 = RemoveQueryString(url2);

            if (!base1.Equals(base2)) return false;

            // Compare query part
            Dictionary<string, string> query1 = GetQueryKeyValuesFromurl(url1);
            Dictionary<string, string> query2 = GetQueryKeyValuesFromurl(url2);

            if (ignoredKeys != null)
            {
                string[] ignored = ignoredKeys.Split(new char[] { ',' });
                foreach (string key in ignored)
                {
                    if (query1.ContainsKey(key))
                    {
                        query1.Remove(key);
                    }
                    if (query2.ContainsKey(key))
                    {
                        query2.Remove(key);
                    }
                }
            }

            // Both directions are checked, so a key present in only one URL makes them differ.
            foreach (KeyValuePair<string, string> kvp in query1)
            {
                if (!query2.ContainsKey(kvp.Key) || query2[kvp.Key] != kvp.Value)
                {
                    return false;
                }
            }

            foreach (KeyValuePair<string, string> kvp in query2)
            {
                if (!query1.ContainsKey(kvp.Key) || query1[kvp.Key] != kvp.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only "key=value" pieces are kept. Bare keys such as "ignore" and values containing "="
        /// are dropped. A repeated key makes Add throw; the exception is logged and the pairs
        /// gathered so far are returned. A null url also ends up logged, giving an empty result.
        /// </summary>
        public static Dictionary<string, string> GetQueryKeyValuesFromurl(string url)
        {
            Dictionary<string, string> queryKeyValues = new Dictionary<string, string>();

            try
            {
                string queryString = "";
                int pos = url.IndexOf("?");
                // A "?" at index 0 is not treated as the start of a query.
                if (pos > 0)
                {
                    queryString = url.Substring(pos + 1, url.Length - pos - 1);

                    string[] queryArray = queryString.Split(new char[] { '&' });

                    if (queryArray != null && queryArray.Length > 0)
                    {
                        foreach (string s in queryArray)
                        {
                            string[] keyValue = s.Split(new char[] { '=' });
                            if (keyValue != null && keyValue.Length == 2)
                            {
                                queryKeyValues.Add(keyValue[0], keyValue[1]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }


            return queryKeyValues;
        }

        private static string RemoveQueryString(string url)
        {
            string baseUrl = url;

            int pos = url.IndexOf("?");
            if (pos > 0)
            {
                baseUrl = url.Substring(0, pos);
            }

            return baseUrl;
        }

        private static string GetQueryString(string url)
        {
            string queryString = "";

            int pos = url.IndexOf("?");
            if (pos > 0)
            {
                // Unlike GetQueryKeyValuesFromurl, the result keeps the leading "?".
                queryString = url.Substring(pos, url.Length - pos);
            }

            return queryString;
        }


        /// <summary>
        /// Converts an URL to the format desired by the target EndPoint.
        /// </summary>
        /// <param name="url">URL to convert</param>
        /// <param name="targetEndPointType">The EndPoint the URL is converted to</param>
        /// <returns>
        /// Returns the URL converted
        /// </returns>
        /// <remarks>
        /// This method only convert the common URLs that are linked to from the 3G/WAP site.
        /// The URLs should be an URL for browsing a Forums' ViewBarArticle page, or a previously
        /// converted BrateRix URL.
        /// Does NOT convert other non-BrateRix URLs.
        /// The device Endpoint of this method is 3G/WAP.
        /// </remarks>
        public static string ConvertArticlePageUrl(string url, BrateRixEndPoint targetEndPointType)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            string result = url;
            try
            {

                BrateRixEndPoint urlType = url.StartsWith("http://3g.braterix.cn") ?
                    BrateRixEndPoint.Mobile_3G : BrateRixEndPoint.Mobile_Wap;

                if (targetEndPointType == BrateRixEndPoint.Mobile_3G
                    && urlType == BrateRixEndPoint.Mobile_Wap)
                {
                    /* 3G's ArticlePage URL: http://3g.braterix.cn/bbs/art.jsp?item=qushijiaoyu&id=9425352&v=0
                     * WAP's ArticlePage URL: http://wap.braterix.cn/PublicWap/PublicRepList.asp?strItem=develop&idArticle=8467452
                     */

                    // strItem or idItem
                    Dictionary<string, string> queryKeyValue = GetQueryKeyValuesFromurl(url);
                    string strItem = queryKeyValue.ContainsKey("strItem") ? queryKeyValue["strItem"] : null;
                    string idItem = queryKeyValue.ContainsKey("idItem") ? queryKeyValue["idItem"] : null;

                    // strItem takes precedence over idItem. Missing values are formatted as empty
                    // text in the result.
                    string item = (strItem != null) ? strItem : idItem;
                    string idArticle = queryKeyValue.ContainsKey("idArticle") ? queryKeyValue["idArticle"] : null;

                    result = string.Format("http://3g.braterix.cn/bbs/art.jsp?item={0}&id={1}&v=0", item, idArticle);

                }
                else if (targetEndPointType == BrateRixEndPoint.Mobile_Wap
                    && urlType == BrateRixEndPoint.Mobile_3G)
                {
                    /* 3G's ArticlePage URL: http://3g.braterix.cn/bbs/art.jsp?item=qushijiaoyu&id=9425352&v=0
                     * WAP's ArticlePage URL: http://wap.braterix.cn/PublicWap/PublicRepList.asp?strItem=develop&idArticle=8467452
                     * WAP's ArticlePage URL with ignore version 3.0.0.4's parsing bug: http://wap.braterix.cn/PublicWap/PublicRepList.asp?ignore&strItem=develop&idArticle=8467452
                     */

                    // id or n
                    Dictionary<string, string> queryKeyValue = GetQueryKeyValuesFromurl(url);
                    string id = queryKeyValue.ContainsKey("id") ? queryKeyValue["id"] : null;
                    string n = queryKeyValue.ContainsKey("n") ? queryKeyValue["n"] : null;

                    string item = queryKeyValue.ContainsKey("item") ? queryKeyValue["item"] : null;

                    // id takes precedence over n.
                    string idArticle = (id != null) ? id : n;
                    int idint = 0;
                    bool check = int.TryParse(idArticle, out idint);
                    // The WAP address is built only when the id parses as an int. A
                    // non-numeric id leaves the 3G URL unchanged.
                    if (check) // this check is very unlikely to stop the bug, but hey, it more or less filters out the trash.
                    {
                        result = string.Format("http://wap.braterix.cn/PublicWap/PublicRepList.asp?strItem={0}&idArticle={1}", item, idArticle);
                    }
                }
            }
            catch (Exception)
            {

            }

            // Any exception during conversion returns the input unchanged.
            return result;
        }
    }
}
