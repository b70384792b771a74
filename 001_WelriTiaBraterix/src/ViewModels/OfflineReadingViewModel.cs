/*
 * Keeps the list of articles cached for offline reading and saves it as a tab-separated text file
 * under LocalStorage. Two collections hold the same threads: a private list guarded by its own
 * lock, and an observable list of wrappers that the UI binds to and that is changed only through
 * the dispatcher. Loading runs on a background thread as soon as the object is built. Each add or
 * delete then starts a background save, and saves are skipped until loading has finished. After
 * the file is read, cache folders on disk that no saved row points to are rebuilt from their page
 * files and added to both collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelriTia.Utility;
using System.IO;
using WelriTia.Braterix.Models;
using System.Windows;
using WelriTia.Braterix.Parsers;

namespace WelriTia.Braterix.ViewModels
{
    /// <summary>
    /// Holds the offline cache list. SharedInstance is the usual way to reach it, and a new
    /// instance also loads the list again from storage.
    /// </summary>
    public class OfflineReadingViewModel : PageViewModelBase
    {
        /// <summary>
        /// Root folder for the list file. Each article's pages sit in a subfolder of it, and the
        /// code takes that subfolder name from LSFolderName.
        /// </summary>
        private const string LOCAL_STORAGE_FOLDER = "LocalStorage";
        /// <summary>
        /// Despite the .xml ending, the file is written and read as tab-separated lines with a
        /// header row.
        /// </summary>
        private const string LOCAL_STORAGE_LIST_FILENAME = "storedArticleList.xml";
        /// <summary>
        /// Only its length is used, to cut a four-character ending off page file names. The names
        /// are not checked to see whether they end this way.
        /// </summary>
        private const string TXT_ENDING = ".txt";
        private const string BRATERIX_ARTICLE_URL = "http://3g.braterix.cn/bbs/art.jsp";
        /// <summary>
        /// In any mode other than FullThread, one page file name gives this many consecutive page
        /// numbers.
        /// </summary>
        private const int ARTICLEDETAILS_PAGEVIEW_WINDOW_SIZE = 5;

        private static OfflineReadingViewModel _instance;
        /// <summary>
        /// Created on first access. The setter can replace the shared object, and a later get then
        /// returns the replacement.
        /// </summary>
        public static OfflineReadingViewModel SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new OfflineReadingViewModel();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }

        /// <summary>
        /// Source list for saving. It is read or changed under lock(_cachedArticles) wherever the
        /// background save might read it at the same moment.
        /// </summary>
        private List<OfflineCachedArticleThread> _cachedArticles { get; set; }
        /// <summary>
        /// One wrapper per thread. Besides the thread it holds the UI state that the commands below
        /// use: Checked and CheckBoxVisibility.
        /// </summary>
        public ObservableCollection<CachedArticleWrapper> CachedArticleWrappers { get; set; }

        /// <summary>
        /// Becomes true only after LoadFromIsolatedStorage runs without an exception. It is the
        /// gate that stops SaveToIsolatedStorage from writing out a list that has only been partly
        /// loaded.
        /// </summary>
        private bool _finishedLoading;

        public OfflineReadingViewModel()
        {
            _cachedArticles = new List<OfflineCachedArticleThread>();
            CachedArticleWrappers = new ObservableCollection<CachedArticleWrapper>();
            _finishedLoading = false;
            // Starts the load in the background, so the collections may still be empty, or still
            // filling, when the constructor returns.
            LoadCachedArticleList();
        }

        public void LoadCachedArticleList()
        {
            ThreadUtilty.AsynStartDelegate("load cachedArticleList"
                , () =>
                {
                    LoadFromIsolatedStorage();
                });
        }

        /// <summary>
        /// Builds a thread from the given range and mode, starts caching it, and puts it first in
        /// both collections, so the newest article shows at the top.
        /// </summary>
        public void CacheNewArticle(string title, string link, int startPage, int endPage, ArticleBrowseMode browsingMode)
        {
            OfflineCachedArticleThread articleThread = new OfflineCachedArticleThread()
            {
                BrowsingMode = browsingMode,
                StartPageNumber = startPage,
                EndPageNumber = endPage,
                Title = title,
                ArticleLink = link,
            };

            // Caching starts before the thread is in either list or in the file. The save started
            // below then records the thread with its current ArticleSize and LSFolderName.
            articleThread.StartCaching();

            lock (_cachedArticles) _cachedArticles.Insert(0, articleThread);

            // CachedArticleWrappers is bound to the UI, so it is changed only on the dispatcher
            // thread. _cachedArticles is changed on the calling thread, under its lock, as the
            // save thread copies it.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    var newlyAddedWrapper = new CachedArticleWrapper()
                    {
                        ArticleThread = articleThread
                    };
                    CachedArticleWrappers.Insert(0, newlyAddedWrapper);
                });

            // Saves on another thread. Before loading has finished, this save does nothing, and
            // the new thread is written only by a later save.
            ThreadUtilty.AsynStartDelegate("Save cachedArticleList"
               , () =>
               {
                   SaveToIsolatedStorage();
               });
        }

        /// <summary>
        /// Removes every checked wrapper from the UI list, calls Delete on its thread, drops the
        /// thread from the saved list, and then saves. All of this runs on the dispatcher.
        /// </summary>
        public void DeleteCachedArticles()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // Checked items are first copied out, because removing items from
                        // CachedArticleWrappers while a foreach runs over it would throw.
                        List<CachedArticleWrapper> cachedArticlesToBeRemoved = new List<CachedArticleWrapper>();
                        foreach (var cachedArticleWrapper in CachedArticleWrappers)
                        {
                            if (cachedArticleWrapper.Checked)
                            {
                                cachedArticlesToBeRemoved.Add(cachedArticleWrapper);
                            }
                        }

                        foreach (var cachedArticleWrapper in cachedArticlesToBeRemoved)
                        {
                            CachedArticleWrappers.Remove(cachedArticleWrapper);
                            var articleThread = cachedArticleWrapper.ArticleThread;
                            articleThread.Delete();
                            lock (_cachedArticles) _cachedArticles.Remove(articleThread);
                        }

                        // This save is reached only if no exception came up while removing. Any
                        // exception is swallowed, and the file then keeps the old rows.
                        ThreadUtilty.AsynStartDelegate("Save cachedArticleList"
                            , () =>
                            {
                                SaveToIsolatedStorage();
                            });


                    }
                    catch (Exception)
                    {


                    }
                });
        }

        /// <summary>
        /// Runs on the calling thread, not through the dispatcher. Each checked item is paused and
        /// then unchecked, so the selection clears once the command is done.
        /// </summary>
        public void PauseDownloadingArticles()
        {
            try
            {
                foreach (var cachedArticleWrapper in CachedArticleWrappers)
                {
                    if (cachedArticleWrapper.Checked)
                    {
                        cachedArticleWrapper.ArticleThread.PauseDownloading();
                        cachedArticleWrapper.Checked = false;
                    }
                }
            }
            catch (Exception)
            {


            }

        }

        /// <summary>
        /// Same pattern as pausing: every checked thread calls StartCaching again and is unchecked.
        /// If an exception occurs, the remaining items are skipped quietly.
        /// </summary>
        public void StartDownloadingArticles()
        {
            try
            {
                foreach (var cachedArticleWrapper in CachedArticleWrappers)
                {
                    if (cachedArticleWrapper.Checked)
                    {
                        cachedArticleWrapper.ArticleThread.StartCaching();
                        cachedArticleWrapper.Checked = false;
                    }
                }
            }
            catch (Exception)
            {


            }
        }

        /// <summary>
        /// Collapses every checkbox, whatever its current state.
        /// </summary>
        public void HideCheckBox()
        {
            SetCheckBoxVisibility(Visibility.Collapsed, false);
        }

        /// <summary>
        /// The Collapsed value passed here is ignored, because toggling flips each wrapper's own
        /// current visibility.
        /// </summary>
        public void ToggleCheckBoxVisibility()
        {
            SetCheckBoxVisibility(Visibility.Collapsed, true);
        }

        /// <summary>
        /// When toggleVisibility is true, visibility is not used. For example, a wrapper that is
        /// Visible becomes Collapsed, and one that is Collapsed becomes Visible.
        /// </summary>
        private void SetCheckBoxVisibility(Visibility visibility, bool toggleVisibility)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    foreach (var cachedArticleWrapper in CachedArticleWrappers)
                    {
                        Visibility v = visibility;
                        if (toggleVisibility)
                        {
                            v = cachedArticleWrapper.CheckBoxVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                        }
                        cachedArticleWrapper.CheckBoxVisibility = v;
                    }
                }
                catch (Exception)
                {


                }
            });
        }

        /// <summary>
        /// Rewrites the whole list file from a snapshot of _cachedArticles. Errors are logged, not
        /// thrown, so a failed save leaves whatever the truncated file already holds.
        /// </summary>
        public void SaveToIsolatedStorage()
        {
            if (!_finishedLoading)
            {
                return;
            }

            Stream file = null;
            TextWriter writer = null;
            // A copy, taken before the file is truncated, so a thread cached or deleted meanwhile
            // cannot break the writing half way.
            OfflineCachedArticleThread[] cachedArticles;
            lock (_cachedArticles) cachedArticles = _cachedArticles.ToArray();
            try
            {
                if (!Utilities.DirectoryExists(LOCAL_STORAGE_FOLDER))
                {
                    Utilities.CreateDirectory(LOCAL_STORAGE_FOLDER);
                }

                // FileMode.Create truncates any existing file, so the file holds only the rows of
                // this snapshot. A null stream writes nothing.
                file = Utilities.OpenFile(LOCAL_STORAGE_FOLDER, LOCAL_STORAGE_LIST_FILENAME, FileMode.Create, FileAccess.Write);
                if (file != null)
                {
                    writer = new StreamWriter(file);

                    // There are 13 column names. Each data row also has 13 fields, with
                    // CurCachedPage and the four Undefined columns left empty. The loader reads
                    // fields by these positions.
                    writer.WriteLine("Title\tLink\tStartpage\tEndPage\tCurCachedPage\tTotalSize\tBrowsingMode\tFolderName\tCurReadingPage\tUndefined1\tUndefined2\tUndefined3\tUndefined4");

                    foreach (OfflineCachedArticleThread cachedArticle in cachedArticles)
                    {
                        // The mode is stored as its integer value. A row looks like
                        // "Title\tLink\t1\t20\t\t5120\t0\tLocalStorage\\123\t3\t\t\t\t".
                        writer.WriteLine(cachedArticle.Title + "\t"
                            + cachedArticle.ArticleLink + "\t"
                            + cachedArticle.StartPageNumber + "\t"
                            + cachedArticle.EndPageNumber + "\t"
                            + "\t"
                            + cachedArticle.ArticleSize + "\t"
                            + (int)cachedArticle.BrowsingMode + "\t"
                            + cachedArticle.LSFolderName + "\t"
                            + cachedArticle.CurReadingPage + "\t"
                            + "\t"
                            + "\t"
                            + "\t"
                            );
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            finally
            {
                // The writer is closed before the stream, so its buffered text is flushed into the
                // file first.
                if (writer != null) writer.Close();
                if (file != null) file.Close();
            }
        }

        /// <summary>
        /// Reads the list file row by row into both collections, then looks for cache folders the
        /// file does not list. If the file is missing, loading still counts as finished.
        /// </summary>
        private void LoadFromIsolatedStorage()
        {
            TextReader reader = null;
            Stream file = null;

            try
            {
                bool fileExist = Utilities.FileExists(LOCAL_STORAGE_FOLDER, LOCAL_STORAGE_LIST_FILENAME);
                if (fileExist)
                {
                    file = Utilities.OpenFile(LOCAL_STORAGE_FOLDER, LOCAL_STORAGE_LIST_FILENAME, FileMode.Open, FileAccess.Read);
                    if (file != null)
                    {
                        reader = new StreamReader(file);

                        // Skips the header line that SaveToIsolatedStorage writes.
                        reader.ReadLine();

                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] lineSplit = line.Split('\t');
                            // Rows with fewer than 8 tab-separated fields are skipped without a
                            // message.
                            if (lineSplit != null && lineSplit.Length >= 8)
                            {
                                string title = lineSplit[0];
                                string link = lineSplit[1];
                                int startPage;
                                // A field that fails to parse leaves the number at 0. An empty or
                                // corrupt page field is read as page 0, not rejected.
                                int.TryParse(lineSplit[2], out startPage);
                                int endPage;
                                int.TryParse(lineSplit[3], out endPage);
                                int articleSize;
                                int.TryParse(lineSplit[5], out articleSize);
                                int browsingMode;
                                // An unknown integer is still cast to ArticleBrowseMode without
                                // any check.
                                int.TryParse(lineSplit[6], out browsingMode);
                                string foldername = lineSplit[7];
                                int curReadingPage;
                                int.TryParse(lineSplit[8], out curReadingPage);

                                OfflineCachedArticleThread cachedArticle = new OfflineCachedArticleThread()
                                {
                                    Title = title,
                                    ArticleLink = link,
                                    StartPageNumber = startPage,
                                    EndPageNumber = endPage,
                                    ArticleSize = articleSize,
                                    BrowsingMode = (ArticleBrowseMode)browsingMode,
                                    LSFolderName = foldername,
                                    CurReadingPage = curReadingPage
                                };

                                // Called once the thread's fields from the row are set, before the
                                // thread is added to either collection.
                                cachedArticle.LoadStatus();

                                lock (_cachedArticles) _cachedArticles.Add(cachedArticle);

                                // The wrapper is added later, on the dispatcher. The UI list can
                                // therefore lag behind _cachedArticles, but it keeps the file's
                                // order.
                                Deployment.Current.Dispatcher.BeginInvoke(() =>
                                {
                                    var cachedArticleWrapper = new CachedArticleWrapper()
                                    {
                                        ArticleThread = cachedArticle
                                    };
                                    CachedArticleWrappers.Add(cachedArticleWrapper);
                                });
                            }
                        }

                    }

                    // Runs only when the list file exists, and only after all its rows have been
                    // added. Folders that are already listed are then excluded.
                    RestoreLostThreads();

                }

                // Set even when no list file exists, so saves are allowed after a first run. If an
                // exception is thrown, it stays false and every later save is skipped.
                _finishedLoading = true;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            finally
            {
                if (reader != null) reader.Close();
                if (file != null) file.Close();
            }
        }

        /// <summary>
        /// Recovers threads whose cache folder exists under LocalStorage but which appear in no
        /// loaded row. Each one is rebuilt from its pages and appended to both collections, and
        /// failures are logged.
        /// </summary>
        private void RestoreLostThreads()
        {
            try
            {
                // The results are used as bare folder names: they are compared with the second
                // part of LSFolderName and later joined to LOCAL_STORAGE_FOLDER again.
                var subDirectories = Utilities.GetSubDirectories(LOCAL_STORAGE_FOLDER + "\\*");
                if (subDirectories == null || subDirectories.Length == 0) return;

                List<string> articleCacheFolders = new List<string>(subDirectories);


                foreach (OfflineCachedArticleThread cachedArticle in _cachedArticles)
                {
                    var cacheFolderPathParts = cachedArticle.LSFolderName.Split('\\'); //LocalStorage\articleID
                    // For example, LSFolderName "LocalStorage\\123" removes "123" from the
                    // candidates, which marks that folder as already accounted for.
                    if (articleCacheFolders.Contains(cacheFolderPathParts[1]))
                    {
                        articleCacheFolders.Remove(cacheFolderPathParts[1]);
                    }
                }

                foreach (string articleThreadCacheFolderName in articleCacheFolders)
                {
                    // Returns null for a missing or empty folder, and such folders are skipped.
                    OfflineCachedArticleThread article = RestoreCachedArticleThreadInfo(articleThreadCacheFolderName);
                    if (article == null) continue;
                    article.LoadStatus();
                    lock (_cachedArticles) _cachedArticles.Add(article);

                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        var cachedArticleWrapper = new CachedArticleWrapper()
                        {
                            ArticleThread = article
                        };
                        CachedArticleWrappers.Add(cachedArticleWrapper);
                    });
                }

            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Rebuilds a thread's metadata from the page files in one cache folder. The first file
        /// listed is parsed for the title, mode, link and total pages, and the file names give the
        /// lowest cached page.
        /// </summary>
        private OfflineCachedArticleThread RestoreCachedArticleThreadInfo(string articleThreadCacheFolderName)
        {
            OfflineCachedArticleThread thread = null;
            string folder = LOCAL_STORAGE_FOLDER + "\\" + articleThreadCacheFolderName;

            if (!Utilities.DirectoryExists(folder)) return null;

            // The order of this array decides which page file is parsed for the article's details.
            string[] pageFilesName = Utilities.GetFileNamesInFolder(folder, "*.*");
            if (pageFilesName != null && pageFilesName.Length > 0)
            {
                thread = new OfflineCachedArticleThread();

                string firstCachedPageContent = Utilities.ReadFile(folder, pageFilesName[0]);
                // The page is always parsed in FullThread mode. The mode the restored thread gets
                // comes from the parser's result, not from this argument.
                ArticleParser articleParser = new ArticleParser(ArticleBrowseMode.FullThread, BRATERIX_ARTICLE_URL);
                articleParser.Parse(firstCachedPageContent);

                thread.LSFolderName = folder;
                thread.Title = articleParser.ArticleTitle;
                thread.BrowsingMode = articleParser.ArticleThread.BrowsingMode;
                thread.ArticleLink = articleParser.ArticleThread.LinkToReadNewestReply;
                // EndPageNumber is the thread's total page count as parsed, not the highest page
                // found in the folder.
                thread.EndPageNumber = articleParser.ArticleThread.TotalPages;

                List<int> cachedPageNumbers = new List<int>();
                foreach (string pageFileName in pageFilesName)
                {
                    // Names no longer than the ending are ignored, because cutting off the ending
                    // would leave nothing.
                    if (pageFileName.Length > TXT_ENDING.Length)
                    {
                        string pageFileNameWithoutEnding = pageFileName.Substring(0, pageFileName.Length - TXT_ENDING.Length);
                        // In FullThread mode each file name is a single page number, so "7.txt"
                        // adds page 7.
                        if (thread.BrowsingMode == ArticleBrowseMode.FullThread)
                        {
                            int pageNumber = 0;
                            if (int.TryParse(pageFileNameWithoutEnding, out pageNumber))
                            {
                                cachedPageNumbers.Add(pageNumber);
                            }
                        }
                        else
                        {
                            // In other modes a name must have exactly two dash-separated parts.
                            // Only the first part is parsed.
                            var pageFileNameParts = pageFileNameWithoutEnding.Split('-');
                            if (pageFileNameParts.Length == 2)
                            {
                                int pageNumber = 0;
                                if (int.TryParse(pageFileNameParts[0], out pageNumber))
                                {
                                    // For example, a name whose first part is 11 adds pages 11,
                                    // 12, 13, 14 and 15.
                                    for (int i = 0; i < ARTICLEDETAILS_PAGEVIEW_WINDOW_SIZE; i++)
                                    {
                                        cachedPageNumbers.Add(pageNumber + i);
                                    }
                                }
                            }
                        }
                    }
                }
                // Sorted so that the smallest cached page comes first.
                cachedPageNumbers.Sort();
                // Reading restarts at the lowest cached page, because no saved reading position
                // exists for a thread recovered this way.
                thread.StartPageNumber = cachedPageNumbers[0];
                thread.CurReadingPage = thread.StartPageNumber;
            }

            return thread;
        }
    }
}
