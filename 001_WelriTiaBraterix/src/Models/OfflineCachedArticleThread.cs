/*
 * Caches a range of an article thread's pages to local storage for offline reading and reports
 * progress. StartCaching requests one missing page through OfflineCacheTaskManager. Its callback
 * then saves the content in the background, parses it to clamp EndPageNumber, and marks the page
 * cached. After that it requests the next page, so downloads form a chain that PauseDownloading
 * stops. In FullThread mode each page has its own file; other modes store blocks of five pages in
 * one "start-end.txt" file. LoadStatus rebuilds the cached set from the file names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelriTia.Braterix.ViewModels;
using System.Threading;
using WelriTia.Braterix.Parsers;
using System.Windows;
using WelriTia.Utility;
using System.IO;


namespace WelriTia.Braterix.Models
{
    public class OfflineCachedArticleThread: PageViewModelBase
    {
        /// <summary>
        /// Page numbers already saved; in block modes all five numbers of a block are added
        /// together.
        /// </summary>
        List<int> CachedPageNumbers;
        /// <summary>
        /// Page numbers requested but not yet returned, so the same page is not requested twice.
        /// </summary>
        List<int> PagesInDownloading;
        string lsFolderName { get; set; }

        public OfflineCachedArticleThread()
        {
            CachedPageNumbers = new List<int>();
            PagesInDownloading = new List<int>();
            lsFolderName = null;
        }

        public string Title { get; set; }
        public string ArticleLink { get; set; }
        public ArticleBrowseMode BrowsingMode { get; set; }
        /// <summary>
        /// The first read with no name set fixes a new folder, hashed from Title plus the current
        /// time. A stored name must be assigned before any read, or the cached files are not found.
        /// </summary>
        public string LSFolderName {
            get 
            {
                if (string.IsNullOrEmpty(lsFolderName))
                {
                    lsFolderName = "LocalStorage\\" + Utilities.GetSHAHashString(Title + DateTime.Now);
                }
                return lsFolderName; 
            }
            set 
            {
                lsFolderName = value;
            }
        }
        public int StartPageNumber { get; set; }
        public int EndPageNumber { get; set; }
        public Int64 ArticleSize { get; set; }
        public int CurReadingPage { get; set; }

        string _cachedPercentage;
        public string CachedPercentage { 
            get { return _cachedPercentage; }
            set { _cachedPercentage = value; NotifyPropertyChanged("CachedPercentage"); }                    
        }

        /// <summary>
        /// For example, pages 3 to 8 give "3-8" and a single page 5 gives "5".
        /// </summary>
        public string PageRangeToCache
        {
            get 
            {
                string range = "";
                if (StartPageNumber != EndPageNumber)
                {
                    range = string.Format("{0}-{1}", StartPageNumber, EndPageNumber);
                }
                else
                {
                    range = StartPageNumber.ToString();
                }

                return range;
            }
        }

        public string _downloadingStatus;
        public string DownloadingStatus
        {
            get
            {
                return _downloadingStatus;
            }
            set
            {
                _downloadingStatus = value;
                NotifyPropertyChanged("DownloadingStatus");
            }
        }

        

        /// <summary>
        /// Starts true so the first StartCaching proceeds; the flag also serves as the "not
        /// running" guard there.
        /// </summary>
        bool pauseDownloading = true;

        public bool HasCachedPage(int pageNumber)
        {
            return CachedPageNumbers.Contains(pageNumber);
        }

        public void LoadStatus()
        {
            CheckCachedPageNumbers();
            UpdateCachedPercentage();
        }

        /// <summary>
        /// Does nothing while a chain is already running. It requests at most one page, the first
        /// in range that is neither cached nor in flight; the callback requests the pages after it.
        /// </summary>
        public void StartCaching()
        {
            if (!pauseDownloading) return;

            DownloadingStatus = "下载中";
            pauseDownloading = false;
            WelriTia.Utility.Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {       
                for(int curPage = StartPageNumber; curPage <= EndPageNumber; curPage ++)
                {
                    if (!CachedPageNumbers.Contains(curPage) && 
                        !PagesInDownloading.Contains(curPage))
                    {
                        CachePage(curPage);
                        break;
                    }
                }     
            });

            UpdateCachedPercentage();
        }

        /// <summary>
        /// Only the flag changes here; a download already in flight still returns, and its callback
        /// drops the result.
        /// </summary>
        public void PauseDownloading()
        {
            pauseDownloading = true;
            if (DownloadingStatus == "下载中") DownloadingStatus = "暂停下载";
        }

        void ArticlePageDownloadedCallback(string pageContent, Int64 pageSize, int pageNumber, string realUrl)
        {
            // A download that lands after a pause, or a page that failed (which pauses the thread),
            // is dropped without being saved or counted, so that page is fetched again on resume.
            if (pauseDownloading || pageContent == null)
            {
                // The array's Contains serves as the predicate, clearing every number of the
                // page's block from the in-flight list.
                PagesInDownloading.RemoveAll(GetPageNumberRange(pageNumber).Contains);
                pauseDownloading = true;
                UpdateCachedPercentage();
                return;
            }

            // The file is written on another thread, so the page is counted as cached before its
            // file may exist.
            ThreadUtilty.AsynStartDelegate("Save cached article thread", () => SaveContent(pageContent, pageNumber));
            this.ArticleSize += pageSize;

            WelriTia.Utility.Lock.Try(WebRequestHelper.LockObject, 1000, () =>
            {
                ArticleParser articleParser = new ArticleParser(this.BrowsingMode, realUrl);
                articleParser.Parse(pageContent);

                // The end is lowered to the thread's real page count, so a range set past the last
                // page still finishes.
                if (this.EndPageNumber > articleParser.ArticleThread.TotalPages)
                {
                    this.EndPageNumber = articleParser.ArticleThread.TotalPages;
                }

                int[] pageNos = GetPageNumberRange(pageNumber);
                CachedPageNumbers.AddRange(pageNos);                

                foreach (int pgRg in pageNos)
                {
                    if (PagesInDownloading.Contains(pgRg))
                    {
                        PagesInDownloading.Remove(pgRg);
                    }
                }

                UpdateCachedPercentage();

                // The search skips pages cached or in flight; in block modes this jumps from a
                // block's first page past the other four. With pages 6 to 10 cached, page 6 leads
                // to page 11.
                if (pageNumber < EndPageNumber)
                {
                    int nextPageNum = pageNumber + 1;
                    while (PagesInDownloading.Contains(nextPageNum) || CachedPageNumbers.Contains(nextPageNum))
                    {
                        nextPageNum++;
                    }
                    if (!pauseDownloading && nextPageNum <= EndPageNumber)
                    {
                        CachePage(nextPageNum);
                    }
                }
            });
        }

        /// <summary>
        /// In block modes the whole five-page block is marked in flight, though only the link for
        /// pageNumber is requested.
        /// </summary>
        void CachePage(int pageNumber)
        {
            string pageLink = GetPageLink(pageNumber);
            OfflineCacheTaskManager.Instance.CachePage(pageLink, this.ArticlePageDownloadedCallback, pageNumber);

            int[] pageNos = GetPageNumberRange(pageNumber);

            this.PagesInDownloading.AddRange(pageNos);
        }

        /// <summary>
        /// Counting happens on the calling thread; the properties are set through the dispatcher
        /// because they raise change notifications for bound UI. For example, 4 of pages 3 to 8
        /// gives 4 / 6 * 100, shown as "66.67%" with "downloading" status.
        /// </summary>
        void UpdateCachedPercentage()
        {
            int totalPages = this.EndPageNumber - this.StartPageNumber + 1;
            // An end below the start would give zero or fewer pages, so the count is floored at 1
            // to avoid dividing by zero.
            totalPages = totalPages <= 0 ? 1 : totalPages;
            // Only pages inside the range count; a five-page block may reach past either end.
            int cachedPages = CachedPageNumbers.Count(p => p >= this.StartPageNumber && p <= this.EndPageNumber);

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                double val = (double)cachedPages / totalPages * 100;
                // The value is capped at 100, should a page be counted twice.
                val = val > 100 ? 100 : val;
                CachedPercentage = string.Format("{0}%", string.Format("{0:0.##}", val));

                if (cachedPages >= totalPages)
                {
                    this.DownloadingStatus = "下载完毕";
                }
                else
                {
                    this.DownloadingStatus = pauseDownloading ? "暂停下载" : "下载中";
                }
            });
        }

        /// <summary>
        /// The link is built one of three ways: set the "p" query parameter in OriginalAuthorOnly
        /// mode, fill a {PGNumber} placeholder, or rewrite an existing "&amp;p=" value. It returns
        /// null when ArticleLink is empty.
        /// </summary>
        public string GetPageLink(int pageNumber)
        {
            string pageLink = null;

            if (string.IsNullOrEmpty(this.ArticleLink)) return null;

            if (this.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly)
            {
                pageLink = Utilities.SetQueryParameter(this.ArticleLink, "p", pageNumber.ToString());
            }
            else if (this.ArticleLink.Contains("{PGNumber}"))
            {
                pageLink = this.ArticleLink.Replace("{PGNumber}", pageNumber.ToString());
            }
            else
            {
                string tmpLink = null;
                string pgStr = "&p=";
                int pgIdx = this.ArticleLink.IndexOf(pgStr);

                // Example: "...?a=1&p=3&b=2" for page 5 becomes "...?a=1&p=5&b=2". With no "&p="
                // the link is returned unchanged for every page.
                if (pgIdx > 0)
                {
                    // The search starts right after the three characters of "&p=", at the end of
                    // the old page value.
                    int idx2 = this.ArticleLink.IndexOf("&", pgIdx + 3);
                    if (idx2 > 0)
                    {
                        tmpLink = this.ArticleLink.Substring(0, pgIdx) + pgStr + "{PGNumber}" +
                                this.ArticleLink.Substring(idx2, this.ArticleLink.Length - idx2);
                    }
                    else
                    {
                        tmpLink = this.ArticleLink.Substring(0, pgIdx) + pgStr + "{PGNumber}";
                    }
                }

                pageLink = tmpLink == null ? this.ArticleLink : tmpLink.Replace("{PGNumber}", pageNumber.ToString());
            }

            return pageLink;
        }

        /// <summary>
        /// Page 7 gives "7.txt" in FullThread mode and "6-10.txt" otherwise, so any page in a block
        /// reads and writes the same file.
        /// </summary>
        string GetFileName(int pageNumber)
        {
            string fileName = "";
            if (this.BrowsingMode == ArticleBrowseMode.FullThread)
            {
                fileName = pageNumber.ToString() + ".txt";
            }
            else
            {

                int[] pgRange = GetPageNumberRange(pageNumber);

                int startPage = pgRange[0];
                int endPage = pgRange[4];

                fileName = string.Format("{0}-{1}.txt", startPage, endPage);
            }

            return fileName;
        }

        /// <summary>
        /// Any file name longer than four characters loses its last four before parsing; names that
        /// do not parse are skipped. Numbers are appended to the existing list without clearing it.
        /// </summary>
        void CheckCachedPageNumbers()
        {
            if (Utilities.DirectoryExists(LSFolderName) == false) return;

            string[] fileNames = WelriTia.Utility.Utilities.GetFileNamesInFolder(LSFolderName, "*.*");
            if (fileNames != null && fileNames.Length > 0)
            {
                foreach (string fileName in fileNames)
                {
                    if (fileName.Length > ".txt".Length)
                    {
                        string str = fileName.Substring(0, fileName.Length - ".txt".Length);
                        if (this.BrowsingMode == ArticleBrowseMode.FullThread)
                        {
                            int pageNo = 0;
                            if (int.TryParse(str, out pageNo))
                            {
                                this.CachedPageNumbers.Add(pageNo);
                            }
                        }
                        else
                        {
                            string[] strArray = str.Split(new char[] { '-' });
                            if (strArray.Length == 2)
                            {
                                int pageNo = 0;
                                if (int.TryParse(strArray[0], out pageNo))
                                {
                                    // A block file marks five pages starting at its first number,
                                    // matching how GetPageNumberRange builds blocks.
                                    for (int tmpNo = 0; tmpNo < 5; tmpNo++)
                                    {
                                        this.CachedPageNumbers.Add(pageNo + tmpNo);                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Traced: 7 gives 6 (7/5*5+1), so pages 6 to 10. 10 first gives 11, then the
        /// multiple-of-five check lowers it to 6, so 6 to 10. 5 gives 1 to 5, and 0 gives -4 to 0.
        /// </summary>
        int[] GetPageNumberRange(int pageNumber)
        {
            List<int> pgNos = new List<int>();
            if (this.BrowsingMode == ArticleBrowseMode.FullThread)
            {
                pgNos.Add(pageNumber);
            }
            else
            {
                int pgFirstIdx = pageNumber / 5 * 5 + 1;//as such 1,6,11 is saved as 1-5,6-10,11-15
                if (pageNumber == pageNumber / 5 * 5) pgFirstIdx -= 5;
                for (int pgIdx = 0; pgIdx < 5; pgIdx++)
                {
                    pgNos.Add(pgFirstIdx + pgIdx);
                }
            }

            return pgNos.ToArray();
        }

        /// <summary>
        /// FileMode.Create replaces an existing file, so a re-downloaded block overwrites the
        /// earlier copy. Errors are only logged.
        /// </summary>
        void SaveContent(string content, int pageNumber)
        {
            Stream stream = null;
            TextWriter tw = null;

            try
            {
                if (Utilities.DirectoryExists(LSFolderName) == false)
                {
                    Utilities.CreateDirectory(LSFolderName);
                }

                string fileName = GetFileName(pageNumber);
                stream = Utilities.OpenFile(LSFolderName, fileName, FileMode.Create, FileAccess.Write);

                if (stream != null)
                {
                    tw = new StreamWriter(stream);
                    tw.Write(content);
                }
            }
            catch (Exception exx)
            {
                Logger.Log(exx.Message);
            }
            finally
            {
                if (tw != null) tw.Close();
                if (stream != null) stream.Close();
            }
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be opened, or reading fails.
        /// </summary>
        public string LoadContent(int pageNumber)
        {
            TextReader tr = null;
            Stream stream = null;

            string content = null;
            try
            {
                string fileName = GetFileName(pageNumber);
                bool existed = Utilities.FileExists(LSFolderName, fileName);
                if (existed)
                {
                    stream = Utilities.OpenFile(LSFolderName, fileName, FileMode.Open, FileAccess.Read);
                    if (stream != null)
                    {
                        tr = new StreamReader(stream);
                        content = tr.ReadToEnd();
                    }
                }
            }
            catch (Exception exx)
            {
                Logger.Log(exx.Message);
            }
            finally
            {
                if (tr != null) tr.Close();
                if (stream != null) stream.Close();

            }

            return content;
        }

        

        /// <summary>
        /// The folder is removed on a background thread, so the call returns before deletion ends.
        /// </summary>
        public void Delete()
        {
            ThreadUtilty.AsynStartDelegate("Delete cached article thread", () =>
            {
                Utilities.DeleteDirectory(LSFolderName);                
            });
        }

    }
}
