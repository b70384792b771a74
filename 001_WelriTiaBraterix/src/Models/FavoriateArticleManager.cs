/*
 * Keeps the user's favourite threads in one shared instance, loaded lazily from the
 * favoriatearticle.xml file and written back after changes. Loading accepts either an XML array or
 * a tab-separated text form, but saving always writes the text form, so a file read as XML is
 * rewritten as text on the next save. Entries read from the text form without a title are queued,
 * and their pages are fetched one at a time through WebRequestManager. A title parsed from a
 * response fills the matching entry, and the file is saved once the queue empties. Methods marked
 * Synchronized lock on the instance, so the async wrappers and the request callback take turns on
 * the list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using WelriTia.Utility;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.Parsers;

namespace WelriTia.Braterix.Models
{
    public class FavoriateArticleManager
    {
        static private FavoriateArticleManager _instance;
        static public FavoriateArticleManager SharedInstance
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                if (_instance == null)
                {
                    // Created under the class lock, since the async methods use this instance
                    // from other threads; they take the instance's lock around the list.
                    _instance = new FavoriateArticleManager();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Null until LoadFromDisk runs. The lookup, update and remove methods load it first when
        /// it is null, while SaveToDisk does nothing in that case.
        /// </summary>
        public List<AbstractArticleThreadInfo> FavoriateArticles { get; set; }
        /// <summary>
        /// Queue of links still waiting for a title. The head is the link whose request is in
        /// flight, and it is dropped only when its response is handled.
        /// </summary>
        private List<string> _emptyTitleArticleLinks;  //喜爱的帖子列表中，无标题的链接

        public FavoriateArticleManager()
        {
            FavoriateArticles = null;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void LoadFromDisk()
        {
            // Runs once per instance. The list is created before the file is read, so a read that
            // fails leaves it empty and later calls do not try again.
            if (FavoriateArticles != null)
            {
                return;
            }
            FavoriateArticles = new List<AbstractArticleThreadInfo>();

            Stream fileSteam = null;
            TextReader reader = null;
            try
            {
                bool isExist = Utilities.FileExists("", "favoriatearticle.xml");
                if (isExist)
                {
                    fileSteam = Utilities.OpenFile("", "favoriatearticle.xml", FileMode.Open, FileAccess.Read);
                    if (fileSteam != null)
                    {
                        reader = new StreamReader(fileSteam);
                        // Peek picks the format from the first character without consuming it. An
                        // empty file gives -1 and loads nothing.
                        int firstChar = reader.Peek();

                        if (firstChar == '<') //新版本的XML格式
                        {
                            // XML entries are taken as they are, and no title updates are queued
                            // for them.
                            AbstractArticleThreadInfo[] articles = DeserializeFromXML(reader);

                            if (articles != null)
                            {
                                FavoriateArticles.AddRange(articles);
                            }
                        }
                        else if (firstChar == '#') //旧版本的元数据格式
                        {
                            // The first line is the header written by SaveToDisk and is skipped.
                            String line = reader.ReadLine();
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Lines with fewer than two fields are ignored. SaveToDisk writes
                                // three fields, so an entry saved without a current page link,
                                // "T\tL\t", splits into an empty third field that is stored as the
                                // empty string.
                                string[] values = line.Split('\t');
                                if (values != null && values.Length >= 2)
                                {
                                    AbstractArticleThreadInfo article = new Models.AbstractArticleThreadInfo(values[0], values[1]);
                                    if (values.Length >= 3)
                                    {
                                        article.CurrentPageLink = values[2];
                                    }
                                    FavoriateArticles.Add(article);

                                    //系统有时候会忘记记住帖子的标题，需要根据链接重新解析出帖子标题。
                                    if (string.IsNullOrEmpty(article.Title))
                                    {
                                        QueueToUpdateArticleTitle(article.Link);
                                    }
                                }
                            }
                            // trigger update article titles.
                            if (_emptyTitleArticleLinks != null && _emptyTitleArticleLinks.Count > 0)
                            {
                                // Starts the title chain with the first queued link; the later
                                // links follow from Callback.
                                UpdateArticleTitle();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged, and whatever was read so far stays in the list.
                Logger.Log(e.Message);
            }
            finally
            {
                if (reader != null)reader.Close();
                if (fileSteam != null)fileSteam.Close();
            }
        }

        private AbstractArticleThreadInfo[] DeserializeFromXML(TextReader input)
        {
            // Expects an array of AbstractArticleThreadInfo under a FavoriateArticles root
            // element. A parse failure is logged and gives null, which LoadFromDisk treats as no
            // entries.
            AbstractArticleThreadInfo[] rslt = null;
            if (input == null) return rslt;

            try
            {
                XmlRootAttribute root = new XmlRootAttribute("FavoriateArticles");
                XmlSerializer deserializer = new XmlSerializer(typeof(AbstractArticleThreadInfo[]), root);
                rslt = (AbstractArticleThreadInfo[])deserializer.Deserialize(input);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }

            return rslt;
        }

        /// <summary>
        /// 保存当前的收藏信息在磁盘中
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SaveToDisk()
        {
            // check params and status
            if (FavoriateArticles == null) return;

            Stream fileSteam = null;
            TextWriter writer = null;
            try
            {
                // FileMode.Create replaces the whole file, always in the tab-separated form, with
                // a header line that LoadFromDisk recognises by its leading '#'.
                fileSteam = Utilities.OpenFile("", "favoriatearticle.xml", FileMode.Create, FileAccess.Write);
                if (fileSteam != null)
                {
                    writer = new StreamWriter(fileSteam);

                    // write header
                    writer.WriteLine("#Title\t#Link\t#curPageLink");

                    // write content
                    foreach (AbstractArticleThreadInfo article in FavoriateArticles)
                    {
                        // Title, Link, CurPageLink
                        writer.WriteLine(article.Title + '\t' + article.Link + '\t' + article.CurrentPageLink);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.Message);
            }
            finally
            {
                if (writer != null)writer.Close();
                if (fileSteam != null)fileSteam.Close();
            }
        }

        /// <summary>
        /// 根据帖子的标题或者首页链接返回一个ArticleThread或者null
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public AbstractArticleThreadInfo TryGetArticleThread(string title, string firsPageLink)
        {
            // Matches by link alone through BrateRixUtility.IsSameUrl with its own parameter list
            // and returns the first matching entry. No match, or any exception, gives null.
            AbstractArticleThreadInfo article = null;
            try
            {
                if (FavoriateArticles == null)
                {
                    LoadFromDisk();
                }

                foreach (AbstractArticleThreadInfo ati in FavoriateArticles)
                {
                    // 尽管用户收藏的一般都是一级链接，考虑到某些极端情况，用户的收藏列表可能收录到了类似http://braterix.cn/publicforum/content/bxj/1/114735.shtml?tl=g_cust_11 的引用链接，所以删除--tl=g_cust_11 参数
                    if (BrateRixUtility.IsSameUrl(ati.Link, firsPageLink, "idwriter,key,chk"))
                    {
                        article = ati;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }

            return article;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="title"></param>
        /// <param name="link">帖子的原始链接，而带有页码的curPageLink指向了最后一次浏览的页面</param>
        /// <param name="curPageLink"></param>
        /// <param name="insertNew"></param>
        public void UpdateArticleAsync(String title, String link, String curPageLink, bool insertNew)
        {
            // Hands the work to ThreadUtilty.AsynStartDelegate under a label. The caller does not
            // wait and gets no result back.
            ThreadUtilty.AsynStartDelegate("Insert favoriate Article to list", () => UpdateArticle(title, link, curPageLink, insertNew));
        }

        public void UpdateArticle(String title, String link, String curPageLink, bool insertNew)
        {
            // Wraps the three values in a new entry and forwards it to the locked overload.
            AbstractArticleThreadInfo article = new Models.AbstractArticleThreadInfo(title, link, curPageLink);
            UpdateArticle(article, insertNew);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void UpdateArticle(AbstractArticleThreadInfo article, bool insertNew)
        {
            try
            {
                // With insertNew false, only the remembered page of an existing favourite moves,
                // and nothing is added if no entry matches. With insertNew true, the entry is
                // added unless one with the same link and the same current page link exists, so
                // the same thread at another page becomes a second entry. The file is written only
                // when something changed.
                bool needSave = false;
                if (FavoriateArticles == null)
                {
                    LoadFromDisk();
                }

                if (insertNew == false)
                {
                    foreach (AbstractArticleThreadInfo ati in FavoriateArticles)
                    {
                        // 尽管用户收藏的一般都是一级链接，考虑到某些极端情况，用户的收藏列表可能收录到了类似http://braterix.cn/publicforum/content/bxj/1/114735.shtml?tl=g_cust_11 的引用链接，所以删除--tl=g_cust_11 参数
                        if (BrateRixUtility.IsSameUrl(ati.Link, article.Link, "n,v,p,idwriter,key,chk"))
                        {
                            // update the curPageLink
                            ati.CurrentPageLink = article.CurrentPageLink;
                            needSave = true;
                            break;
                        }
                    }
                }
                else
                {
                    bool alreadyInList = false;
                    foreach (AbstractArticleThreadInfo ati in FavoriateArticles)
                    {
                        // 尽管用户收藏的一般都是一级链接，考虑到某些极端情况，用户的收藏列表可能收录到了类似http://braterix.cn/publicforum/content/bxj/1/114735.shtml?tl=g_cust_11 的引用链接，所以删除--tl=g_cust_11 参数
                        if (BrateRixUtility.IsSameUrl(ati.Link, article.Link, "n,v,p,idwriter,key,chk") &&
                            BrateRixUtility.IsSameUrl(ati.CurrentPageLink, article.CurrentPageLink, "n,v,p,idwriter,key,chk"))
                        {
                            // already there
                            alreadyInList = true;
                            break;
                        }
                    }

                    if (alreadyInList == false)
                    {
                        // Newest favourites go first, and SaveToDisk keeps that order.
                        FavoriateArticles.Insert(0, article);
                        needSave = true;
                    }
                }

                if (needSave)
                {
                    SaveToDisk();
                }
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        public void RemoveArticleAsync(AbstractArticleThreadInfo article)
        {
            // Same pattern as UpdateArticleAsync, applied to removal.
            ThreadUtilty.AsynStartDelegate("Remove favoriate Article from list", () => RemoveArticle(article));
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void RemoveArticle(AbstractArticleThreadInfo article)
        {
            try
            {
                if (FavoriateArticles == null)
                {
                    LoadFromDisk();
                }

                // Removal uses the list's own equality test on the given object, and the file is
                // saved whether or not an entry was removed.
                if (FavoriateArticles.Contains(article))
                {
                    FavoriateArticles.Remove(article);
                }

                // save to disk.
                SaveToDisk();
            }
            catch (Exception e)
            {
                Logger.Log(e.ToString());
            }
        }

        #region 喜爱帖子列表中无标题帖子的标题更新
        /// <summary>
        /// Only called while LoadFromDisk reads the text form; the queue is created on first use.
        /// </summary>
        private void QueueToUpdateArticleTitle(string link)
        {
            if (_emptyTitleArticleLinks == null)
            {
                _emptyTitleArticleLinks = new List<string>();
            }
            _emptyTitleArticleLinks.Add(link);
        }
        private void UpdateArticleTitle()
        {
            if (_emptyTitleArticleLinks == null || _emptyTitleArticleLinks.Count == 0)
            {
                return;
            }

            // Only the head is requested, at low priority with redirects allowed. Callback issues
            // the next request, so at most one title request is pending at a time.
            string pendingUrl = _emptyTitleArticleLinks[0];
            HttpRequestData requestData = new HttpRequestData(pendingUrl);
            requestData.AllowRedirect = true;

            WebRequestManager.Instance.QueueRequest(Callback, requestData, WebRequestPriority.Low);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Callback(WebRequestHelper request)
        {
            try
            {
                // open file
                if (request.ResponseData.Response == null)
                {
                    // A missing response returns before the head is dropped, so no further request
                    // is sent and the remaining links stay queued.
                    return;
                }

                // The body is decoded as UTF-8 and parsed as a full thread page, using the final
                // URL after redirects as the base.
                byte[] respData = request.ResponseData.Response.ToArray();
                string respStr = System.Text.Encoding.UTF8.GetString(respData, 0, respData.Length);

                // parse article
                ArticleParser parser = new ArticleParser(ArticleBrowseMode.FullThread, request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri);
                parser.Parse(respStr);
                if (parser.ArticleTitle != null)
                {
                    foreach (AbstractArticleThreadInfo ati in FavoriateArticles)
                    {
                        // Only exact link matches get the title; if none match (the favourite was
                        // removed meanwhile), the head is dropped all the same.
                        if (_emptyTitleArticleLinks.Count > 0 && ati.Link == _emptyTitleArticleLinks[0])
                        {
                            ati.Title = parser.ArticleTitle;
                            break;
                        }
                    }
                }

                // Links whose page gives no title are dropped too, so a failed parse is not
                // retried.
                _emptyTitleArticleLinks.RemoveAt(0);

                // find the next one
                if (_emptyTitleArticleLinks.Count == 0)
                {
                    // The file is written once, after the last queued link is handled, and carries
                    // all titles found.
                    SaveToDisk();
                }
                else
                {
                    UpdateArticleTitle();
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
