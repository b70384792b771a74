/*
 * Keeps a most-recent-first list of visited article threads, capped at 50 entries, and stores it
 * as a tab-separated text file in app storage. The list loads lazily: each public operation calls
 * LoadFromDisk while RecentArticles is still null, then works on the in-memory list. Adding an
 * article moves a matching entry to the front or inserts a new one, dropping the oldest when the
 * list is full. It also marks the list as changed, so a later SaveToDisk call, which callers make
 * themselves, rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;

namespace WelriTia.Braterix.Models
{
    public class HistoricalArticleManager
    {
        // Singleton
        static HistoricalArticleManager _instance;
        /// <summary>
        /// Creates one shared instance on first access; the constructor is public as well, so other
        /// instances with their own lists can exist.
        /// </summary>
        public static HistoricalArticleManager SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new HistoricalArticleManager();
                }
                return _instance;
            }
        }

        public List<AbstractArticleThreadInfo> RecentArticles { get; set; }
        /// <summary>
        /// Set by adding or removing, so SaveToDisk can skip writing when the list was only read.
        /// </summary>
        bool hasListChanged;
        const int MaxRecentArticles = 50;

        public HistoricalArticleManager()
        {
            RecentArticles = null;
            hasListChanged = false;
        }

        public AbstractArticleThreadInfo TryGetArticleThread(string title, string firsPageLink)
        {
            AbstractArticleThreadInfo ret = null;
            try
            {
                if (RecentArticles == null)
                {
                    LoadFromDisk();
                }
                // The scan starts at the most recent entry, so the newest match wins; any
                // exception makes the method return null.
                foreach (var item in RecentArticles)
                {
                    if (BrateRixUtility.IsSameUrl(item.Link, firsPageLink, "idwriter,key,chk"))
                    {
                        ret = item;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
            return ret;
        }

        public void AddArticleToRecentList(string title, string firstPageLink, string currentPageLink)
        {
            AbstractArticleThreadInfo item = new AbstractArticleThreadInfo(title, firstPageLink, currentPageLink);
            AddArticleToRecentList(item);
        }

        public void AddArticleToRecentList(AbstractArticleThreadInfo article)
        {
            try
            {
                bool exists = false;
                if (RecentArticles == null)
                {
                    LoadFromDisk();
                }

                foreach (var item in RecentArticles)
                {
                    // This call passes n,v,p on top of the keys that TryGetArticleThread passes.
                    // The loop breaks right after Remove, before the enumerator moves over the
                    // changed list.
                    if (BrateRixUtility.IsSameUrl(item.Link, article.Link, "n,v,p,idwriter,key,chk"))
                    {
                        RecentArticles.Remove(item);
                        exists = true;
                        break;
                    }
                }

                // Only a new entry can grow the list. With 50 entries and no match, the last and
                // oldest one is dropped, so inserting at the front leaves 50. A matching entry was
                // already removed, so moving it to the front keeps the count.
                if (!exists)
                {
                    if (RecentArticles.Count == MaxRecentArticles)
                    {
                        RecentArticles.RemoveAt(RecentArticles.Count - 1);
                    }
                }

                RecentArticles.Insert(0, article);
                hasListChanged = true;
            }
            catch (Exception x)
            {
                Logger.Log(x.ToString());
            }
        }

        public void RemoveArticle(AbstractArticleThreadInfo article)
        {
            try
            {
                if (RecentArticles == null)
                {
                    LoadFromDisk();
                }

                // Contains and Remove match by equality on the object, not by URL, so the caller
                // should pass an instance taken from RecentArticles unless the type overrides
                // Equals.
                if (RecentArticles.Contains(article))
                {
                    RecentArticles.Remove(article);
                    hasListChanged = true;
                }
            }
            catch (Exception x)
            {
                Logger.Log(x.ToString());
            }
        }

        public void LoadFromDisk()
        {
            if (RecentArticles != null)
            {
                return;
            }

            // The list is assigned before reading, so a missing or unreadable file leaves it empty
            // or partial. Later calls then skip the disk, because the list is no longer null.
            RecentArticles = new List<AbstractArticleThreadInfo>();

            Stream dataStream = null;
            TextReader textReader = null;
            try
            {
                bool exists = Utilities.FileExists(String.Empty, "historicalarticle.xml");
                if (exists)
                {
                    dataStream = Utilities.OpenFile(String.Empty, "historicalarticle.xml", FileMode.Open, FileAccess.Read);
                    if (dataStream != null)
                    {
                        textReader = new StreamReader(dataStream);
                        // Skips the header line that SaveToDisk writes first.
                        textReader.ReadLine();
                        string line = textReader.ReadLine();
                        while (line != null)
                        {
                            string[] parts = line.Split('\t');
                            // Lines with fewer than two tab-separated fields are ignored; a third
                            // field, when present, restores CurrentPageLink.
                            if (parts != null && parts.Length >= 2)
                            {
                                AbstractArticleThreadInfo item = new AbstractArticleThreadInfo(parts[0], parts[1]);
                                if (parts.Length >= 3)
                                {
                                    item.CurrentPageLink = parts[2];
                                }
                                RecentArticles.Add(item);
                            }
                            line = textReader.ReadLine();
                        }
                    }
                }
            }
            catch (Exception x)
            {
                Logger.Log(x.Message);
            }
            finally
            {
                if (textReader != null)
                {
                    textReader.Close();
                }

                if (dataStream != null)
                {
                    dataStream.Close();
                }
            }
        }

        public void SaveToDisk()
        {
            // Nothing is written before the list is loaded or before any add or remove. Once
            // hasListChanged is set it stays set, so every later call rewrites the file.
            if (RecentArticles == null || !hasListChanged)
            {
                return;
            }

            Stream dataStream = null;
            TextWriter textWriter = null;
            try
            {
                // FileMode.Create truncates any existing file, so the current list, header first,
                // replaces the old contents.
                dataStream = Utilities.OpenFile(String.Empty, "historicalarticle.xml", FileMode.Create, FileAccess.Write);
                if (dataStream != null)
                {
                    textWriter = new StreamWriter(dataStream);
                    textWriter.WriteLine("#Name\t#Link\t#curPageLink");
                    foreach (var item in RecentArticles)
                    {
                        // Fields are joined by tabs in the order LoadFromDisk reads them back:
                        // Title, Link, CurrentPageLink.
                        textWriter.WriteLine(item.Title + '\t' + item.Link + '\t' + item.CurrentPageLink);
                    }
                }
            }
            catch (Exception x)
            {
                Logger.Log(x.Message);
            }
            finally
            {
                if (textWriter != null)
                {
                    textWriter.Close();
                }

                if (dataStream != null)
                {
                    dataStream.Close();
                }
            }
        }
    }

}
