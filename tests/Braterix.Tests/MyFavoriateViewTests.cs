/*
 * Drives the phone app through PhoneDriver against the shared ServerFixture to check favourites,
 * reading history and offline caching. It also calls the app's own classes
 * (OfflineCachedArticleThread, FavoriateArticleManager, OfflineReadingViewModel) directly to check
 * the rules beneath the screens. The app reaches the server through WebRequest.DefaultWebProxy,
 * and Offline cuts it off by pointing that proxy at a dead port. Screens are checked by matching
 * the text the driver returns, so list rows, progress percentages and page counters such as "2/3"
 * are compared literally. Tests that prepare storage write their files before the app or manager
 * loads them, and they rely on that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Shell;
using Phone;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using Xunit;

using static Braterix.Tests.Screens;

namespace Braterix.Tests
{
    /// <summary>Favourite threads, reading history and offline reading (MyFavoriateView): each job through the phone, and the rules they rest on.</summary>
    [Collection("app")]
    public class MyFavoriateViewTests
    {
        /// <summary>
        /// Title of thread 100 on board free, which the server serves as three pages; list rows are
        /// matched against this exact text.
        /// </summary>
        private const string Talk = "大家来聊聊周末去哪儿玩";
        /// <summary>
        /// Link to thread 100 without a page parameter; the tests append &amp;p=..., &amp;ao=1 or
        /// {PGNumber} to it.
        /// </summary>
        private const string Art = "http://3g.braterix.cn/bbs/art.jsp?item=free&id=100";
        private readonly ServerFixture server;

        public MyFavoriateViewTests(ServerFixture server)
        {
            this.server = server;
            // xUnit builds a new instance for each test, so each test starts with the server's
            // data put back, including bookmarks left by earlier tests.
            server.Reset();
        }

        private static string Open(string title, string board, int id)
        {
            // Title and link are both escaped because they travel inside the page URI's query. The
            // link always points at page 1, e.g. Open(Talk, "free", 100) opens ...&id=100&p=1.
            return "start /ArticleView.xaml?ArticleTitle=" + Uri.EscapeDataString(title)
                + "&ArticleLink=" + Uri.EscapeDataString("http://3g.braterix.cn/bbs/art.jsp?item=" + board + "&id=" + id + "&p=1");
        }


        /// <summary>Closes the app, starts it again and opens MyFavoriateView from the main page's menu.</summary>
        private static string Restart(PhoneDriver phone)
        {
            // start brings up the main page; the tests use menu item 4 to reach MyFavoriateView,
            // and its screen text is returned for checks.
            phone.Execute("start");
            return phone.Execute("tap Main_Menus_List_Box 4");
        }

        /// <summary>Runs body with the server out of reach (a dead proxy).</summary>
        private void Offline(Action body)
        {
            // Nothing listens on loopback port 1, so every request the app makes fails as if the
            // phone were offline.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                body();
            }
            finally
            {
                // This runs in finally so that a failing assertion inside body still leaves the
                // proxy on the fixture's server. It is set back to the server's port, not to
                // whatever was set before.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Server.Port);
            }
        }

        [Fact]
        public void FavouriteThreadsAreKeptBookmarkedOnlineReopenedAndDeleted()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // While logged out, 收藏 stores the bookmark on the phone only.
                Until(phone, Open("云南自由行攻略", "travel", 200), "ArticleItems: list, 2 items");
                Assert.Contains("notice: 提示 | 成功将本文添加到本地书签", phone.Execute("tap 收藏"));
                Until(phone, Open(Talk, "free", 100), "\"1/3\"");
                Until(phone, "tap 下一页", "\"2/3\"", "ArticleItems: list, 5 items");
                // Once logged in, the same button saves to the server's favourites, which the data
                // check below confirms for user tester and thread 100.
                LogIn(phone, "tap 设置", "tester", "test123");
                phone.Execute("back");
                Assert.Contains("成功将本文添加到在线收藏夹", phone.Execute("tap 收藏"));
                Assert.Contains(server.Server.Site.Data.Bookmarks, b => b.User == "tester" && b.Thread == 100);

                Restart(phone);
                // Pivot 1 is the favourites list: both the local and the online bookmark show
                // there, with the one added later first.
                Until(phone, "pivot pivot 1", "listBox_favoriate: list, 2 items\n    [0] " + Talk + "\n    [1] 云南自由行攻略\n");
                // A favourite reopens at the page it was bookmarked on (2 of 3), not at page 1.
                Until(phone, "tap listBox_favoriate 0", "\"2/3\"", "[0] 作者: | bob | 2012-05-02 09:15 | ... | 可以早点去，人少。");
                phone.Execute("tap 夜间模式");
                phone.Execute("back");
                Screens.ForegroundIsTheThemes(phone);
                // An item's own 删除 removes row 1 (the travel thread) and leaves Talk.
                Assert.Contains("listBox_favoriate: list, 1 item\n    [0] " + Talk + "\n", phone.Execute("tap listBox_favoriate 1 删除"));
                // 选择 puts the list into selection mode with an unchecked box on each row; the
                // bar's 删除 then removes the checked rows.
                Assert.Contains("[0] [ ] | " + Talk, phone.Execute("tap 选择"));
                Assert.Contains("[0] [x] | " + Talk, phone.Execute("tap listBox_favoriate 0 checkBox"));
                Assert.Contains("listBox_favoriate: list, 0 items", phone.Execute("tap 删除"));

                Restart(phone);
                // The list is still empty after a restart, so the deletions were saved and not
                // just taken off the screen.
                Assert.Contains("listBox_favoriate: list, 0 items", phone.Execute("pivot pivot 1"));
            }
        }

        [Fact]
        public void HistoryListsThreadsNewestFirstReopensAndDeletes()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                Until(phone, Open(Talk, "free", 100), "\"1/3\"");
                Until(phone, "tap 下一页", "\"2/3\"", "ArticleItems: list, 5 items");
                Until(phone, Open("云南自由行攻略", "travel", 200), "ArticleItems: list, 2 items");

                Restart(phone);
                // Pivot 2 is the reading history, newest first: the travel thread, read last, is
                // row 0.
                Until(phone, "pivot pivot 2", "listBox_recent: list, 2 items\n    [0] 云南自由行攻略\n    [1] " + Talk + "\n");
                // Row 1 reopens Talk at page 2, the last page read.
                Until(phone, "tap listBox_recent 1", "\"2/3\"", "可以早点去，人少。");
                phone.Execute("back");
                phone.Execute("tap 选择");
                phone.Execute("tap listBox_recent 0 checkBox");
                Assert.Contains("listBox_recent: list, 1 item\n    [0] " + Talk + "\n", phone.Execute("tap 删除"));

                Restart(phone);
                // Only the checked row was removed, and the change survives a restart.
                Until(phone, "pivot pivot 2", "listBox_recent: list, 1 item\n    [0] " + Talk + "\n");
            }
        }

        [Fact]
        public void OfflineThreadDownloadsEveryPageAndReadsWithoutTheServer()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                Until(phone, Open(Talk, "free", 100), "\"1/3\"", "ArticleItems: list, 5 items");
                // The download runs in the background; the cached row is only checked after the
                // main menu is reopened, and it must read 100%.
                Assert.Contains("此帖已加入下载队列", phone.Execute("tap 离线下载"));
                Until(phone, "start", "MainPage");
                Until(phone, "tap Main_Menus_List_Box 4", "listBox_cachedArticles: list, 1 item\n    [0] " + Talk + " | 100% | 下载完毕\n");

                Offline(() =>
                {
                    // With the server cut off, pages can only come from the cached files, so
                    // reading them shows that every page was downloaded.
                    Until(phone, "tap listBox_cachedArticles 0", "\"1/3\"", "ArticleItems: list, 5 items", "在家看书也挺好。");
                    Until(phone, "tap 下一页", "\"2/3\"", "[4] 作者: | bob | 2012-05-02 13:19 | ... | 照片呢？");
                    Until(phone, "tap 下一页", "\"3/3\"", "[2] 作者: | tester | 2012-05-03 11:22 | ... | 收藏了。");
                    Until(phone, "tap 上一页", "\"2/3\"", "[0] 作者: | bob | 2012-05-02 09:15 | ... | 可以早点去，人少。");
                    // The page read last is where the cached thread opens after a restart.
                    Restart(phone);
                    Until(phone, "tap listBox_cachedArticles 0", "\"2/3\"", "可以早点去，人少。");
                });

                phone.Execute("back");
                // The cache folder name is taken from the app's shared view model so that its
                // files can be checked directly.
                string folder = OfflineReadingViewModel.SharedInstance.CachedArticleWrappers[0].ArticleThread.LSFolderName;
                // Full-thread mode keeps one file per page, named by its page number.
                Assert.True(Utilities.FileExists(folder, "3.txt"));
                phone.Execute("tap 选择");
                phone.Execute("tap listBox_cachedArticles 0 checkBox");
                Assert.Contains("listBox_cachedArticles: list, 0 items", phone.Execute("tap 删除"));
                // Deleting a cached thread removes its folder as well as its row.
                Assert.False(Utilities.DirectoryExists(folder));
                Assert.Contains("listBox_cachedArticles: list, 0 items", Restart(phone));
            }
        }

        [Fact]
        public void OfflineDownloadPausesOnAFailedPageAndResumesWithIt()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                Until(phone, Open(Talk, "free", 100), "\"1/3\"");
                phone.Execute("tap 离线下载");
                string folder = OfflineReadingViewModel.SharedInstance.CachedArticleWrappers[0].ArticleThread.LSFolderName;
                // Pages 2 and 3 are deleted right after the thread is queued, so the test expects
                // only page 1 of 3 on disk: 1/3 shows as 33.33%, with the thread paused.
                Utilities.DeleteFile(folder, "2.txt");
                Utilities.DeleteFile(folder, "3.txt");
                Until(phone, "start", "MainPage");
                string row = "listBox_cachedArticles: list, 1 item\n    [0] " + Talk;
                Until(phone, "tap Main_Menus_List_Box 4", row + " | 33.33% | 暂停下载\n");

                // Out of reach, the page fails: the thread pauses and the queue goes on.
                Offline(() =>
                {
                    phone.Execute("tap 选择");
                    phone.Execute("tap listBox_cachedArticles 0 checkBox");
                    // A failed page leaves the count at 1 of 3 and does not clear what was already
                    // cached.
                    Until(phone, "tap 下载", row + " | 33.33% | 暂停下载\n");
                });

                // 下载 and at once 暂停: the page that arrives after the pause is dropped.
                CachedArticleWrapper item = OfflineReadingViewModel.SharedInstance.CachedArticleWrappers[0];
                IApplicationBar bar = phone.CurrentPage.ApplicationBar;
                // Both clicks run in one dispatcher callback, so no other UI work runs between 下载
                // (button 2) and 暂停 (button 3).
                Deployment.Current.Dispatcher.Invoke(() =>
                {
                    // The row is checked before each click, as its checkbox would do.
                    item.Checked = true;
                    ((ApplicationBarIconButton)bar.Buttons[2]).PerformClick();
                    item.Checked = true;
                    ((ApplicationBarIconButton)bar.Buttons[3]).PerformClick();
                });
                // wait lets any pending reply arrive; the row stays at 33.33% and page 2 is never
                // written, because the pause came first.
                Until(phone, "wait", row + " | 33.33% | 暂停下载\n");
                Assert.False(Utilities.FileExists(folder, "2.txt"));

                phone.Execute("tap 选择");
                phone.Execute("tap listBox_cachedArticles 0 checkBox");
                // Back online, 下载 resumes with the failed page 2 and goes on to page 3, which
                // makes 3 of 3.
                Until(phone, "tap 下载", row + " | 100% | 下载完毕\n");
                Assert.True(Utilities.FileExists(folder, "2.txt") && Utilities.FileExists(folder, "3.txt"));
            }
        }

        private static void WritePage(string folder, string file, string text)
        {
            // The folder is created first because the file is opened inside it; FileMode.Create
            // overwrites any earlier file with that name.
            Utilities.CreateDirectory(folder);
            using (StreamWriter writer = new StreamWriter(Utilities.OpenFile(folder, file, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(text);
            }
        }

        [Fact]
        public void CachedListIsRestoredFromTheStoreWithEachThreadsProgress()
        {
            PhoneDriver.Start(true).Dispose();
            Utilities.CreateDirectory("LocalStorage");
            // The store is a tab-separated table with a header row. CurCachedPage is left empty,
            // so each row's progress has to come from the page files in its folder. BrowsingMode 1
            // is author-only, as the check below shows, and {PGNumber} in the first link takes the
            // page number.
            Store.Write("LocalStorage/storedArticleList.xml",
                "Title\tLink\tStartpage\tEndPage\tCurCachedPage\tTotalSize\tBrowsingMode\tFolderName\tCurReadingPage\tUndefined1\tUndefined2\tUndefined3\tUndefined4\n"
                + "全帖\t" + Art + "&p={PGNumber}\t1\t3\t\t10\t0\tLocalStorage\\full\t3\t\t\t\t\n"
                + "楼主\t" + Art + "&ao=1&p=1\t1\t5\t\t10\t1\tLocalStorage\\author\t1\t\t\t\t\n"
                + "楼主3\t" + Art + "&ao=1&p=3\t3\t12\t\t10\t1\tLocalStorage\\author3\t3\t\t\t\t\n");
            // 全帖 covers pages 1-3 and has 1.txt and 3.txt: 2 of 3 gives 66.67%.
            WritePage("LocalStorage\\full", "1.txt", "一");
            WritePage("LocalStorage\\full", "3.txt", "三");
            // 楼主 covers pages 1-5, all held in the one block file 1-5.txt: 100%.
            WritePage("LocalStorage\\author", "1-5.txt", "一至五");
            // Pages 1-2 and 11-12 lie outside or are missing: 8 of the 10 pages 3-12 are there.
            WritePage("LocalStorage\\author3", "1-5.txt", "一至五");
            WritePage("LocalStorage\\author3", "6-10.txt", "六至十");

            using (PhoneDriver phone = PhoneDriver.Start(false))
            {
                // Rows keep the store's order, and the third row's 80% comes from 8 of its 10
                // pages.
                Until(phone, "tap Main_Menus_List_Box 4", "listBox_cachedArticles: list, 3 items\n    [0] 全帖 | 66.67% | 暂停下载\n    [1] 楼主 | 100% | 下载完毕\n    [2] 楼主3 | 80% | 暂停下载\n");
                OfflineCachedArticleThread full = OfflineReadingViewModel.SharedInstance.CachedArticleWrappers[0].ArticleThread;
                // Start, end and reading page come straight from the stored row: 1, 3 and 3.
                Assert.Equal(new[] { 1, 3, 3 }, new[] { full.StartPageNumber, full.EndPageNumber, full.CurReadingPage });
                Assert.Equal(ArticleBrowseMode.OriginalAuthorOnly, OfflineReadingViewModel.SharedInstance.CachedArticleWrappers[1].ArticleThread.BrowsingMode);
            }
        }

        [Fact]
        public void OfflinePagesAreAFileEachInFullThreadModeAndFiveToAFileAuthorOnly()
        {
            PhoneDriver.Start(true).Dispose();
            WritePage("LocalStorage\\layout", "1.txt", "一");
            WritePage("LocalStorage\\layout", "2.txt", "二");
            // In full-thread mode each page is its own file, so 1.txt and 2.txt cover pages 1-2
            // and page 3 is missing.
            OfflineCachedArticleThread full = new OfflineCachedArticleThread
            {
                BrowsingMode = ArticleBrowseMode.FullThread, LSFolderName = "LocalStorage\\layout",
                StartPageNumber = 1, EndPageNumber = 3, ArticleLink = Art + "&p={PGNumber}&idwriter=0",
            };
            // LoadStatus reads the folder, and the HasCachedPage checks answer from what it found.
            full.LoadStatus();
            Assert.Equal(new[] { true, true, false }, new[] { full.HasCachedPage(1), full.HasCachedPage(2), full.HasCachedPage(3) });
            Assert.Equal(new[] { "一", "二", null }, new[] { full.LoadContent(1), full.LoadContent(2), full.LoadContent(3) });
            // {PGNumber} is replaced by the page number. When the link holds a concrete p=1
            // instead, the p value itself is replaced (p=2) and the rest of the link is kept.
            Assert.Equal(Art + "&p=3&idwriter=0", full.GetPageLink(3));
            full.ArticleLink = Art + "&p=1&idwriter=0";
            Assert.Equal(Art + "&p=2&idwriter=0", full.GetPageLink(2));

            WritePage("LocalStorage\\blocks", "6-10.txt", "六至十");
            // Author-only mode stores five pages to a file, so pages 6 to 10 share 6-10.txt.
            OfflineCachedArticleThread author = new OfflineCachedArticleThread
            {
                BrowsingMode = ArticleBrowseMode.OriginalAuthorOnly, LSFolderName = "LocalStorage\\blocks",
                StartPageNumber = 1, EndPageNumber = 12, ArticleLink = Art + "&ao=1&p=1",
            };
            author.LoadStatus();
            // Page 5 would be in 1-5.txt and page 11 in 11-15.txt; neither file exists, so only
            // pages 6 to 10 count as cached.
            Assert.Equal(new[] { false, true, true, false }, new[] { author.HasCachedPage(5), author.HasCachedPage(6), author.HasCachedPage(10), author.HasCachedPage(11) });
            // Any page of a block loads the whole block's text, so pages 7 and 10 both give 六至十.
            Assert.Equal(new[] { "六至十", "六至十", null }, new[] { author.LoadContent(7), author.LoadContent(10), author.LoadContent(11) });
            Assert.Equal(Art + "&ao=1&p=7", author.GetPageLink(7));
        }

        [Fact]
        public void FavouritesMatchTheSameThreadWhateverTheSession()
        {
            PhoneDriver.Start(true).Dispose();
            // The manager is built with an empty list, so nothing has to be loaded before the
            // updates.
            FavoriateArticleManager favs = new FavoriateArticleManager { FavoriateArticles = new List<AbstractArticleThreadInfo>() };
            // With true as the last argument, UpdateArticle may add an entry; with false, as for
            // thread 101 below, a thread not yet listed is not added.
            favs.UpdateArticle(Talk, Art + "&p=1&idwriter=0&key=0&chk=", Art + "&p=1&idwriter=0&key=0&chk=", true);
            // Logged in, the same page comes with the session: still one entry.
            favs.UpdateArticle(Talk, Art + "&p=1&idwriter=1001&key=k&chk=c", Art + "&p=1&idwriter=1001&key=k&chk=c", true);
            Assert.Single(favs.FavoriateArticles);
            // Reading on moves the entry's page, whatever page and session the first-page link carries.
            favs.UpdateArticle(Talk, Art + "&p=2&idwriter=1001&key=k&chk=c", Art + "&p=3&idwriter=1001&key=k&chk=c", false);
            favs.UpdateArticle(Talk, "http://3g.braterix.cn/bbs/art.jsp?item=free&id=101&p=1", "http://3g.braterix.cn/bbs/art.jsp?item=free&id=101&p=2", false);
            // Lookup ignores idwriter, key and chk but not the page: p=1 with another session
            // finds the entry, while p=2 below finds nothing.
            Assert.Equal(Art + "&p=3&idwriter=1001&key=k&chk=c", favs.TryGetArticleThread(Talk, Art + "&p=1&idwriter=7&key=x&chk=y").CurrentPageLink);
            Assert.Null(favs.TryGetArticleThread(Talk, Art + "&p=2&idwriter=0&key=0&chk="));
            // Thread 101 was only updated with false, so it never became a favourite.
            Assert.Null(favs.TryGetArticleThread(Talk, "http://3g.braterix.cn/bbs/art.jsp?item=free&id=101&p=1&idwriter=0&key=0&chk="));

            // What was saved reads back the same.
            FavoriateArticleManager again = new FavoriateArticleManager();
            // A fresh manager reads the one entry back without any explicit save. Its Link is
            // still the first link added, while CurrentPageLink holds the later page and session.
            again.LoadFromDisk();
            AbstractArticleThreadInfo saved = Assert.Single(again.FavoriateArticles);
            Assert.Equal(new[] { Talk, Art + "&p=1&idwriter=0&key=0&chk=", Art + "&p=3&idwriter=1001&key=k&chk=c" }, new[] { saved.Title, saved.Link, saved.CurrentPageLink });
        }

        [Fact]
        public void UntitledFavouritesGetTheirTitlesWhenOneIsRemovedBeforeItsReply()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // Both stored favourites have empty titles and no current page: the first is
                // thread 100 and the second is travel thread 200.
                Store.Write("favoriatearticle.xml", "#Title\t#Link\t#curPageLink\n\t" + Art + "&p=1\t\n\thttp://3g.braterix.cn/bbs/art.jsp?item=travel&id=200&p=1\t\n");
                FavoriateArticleManager favs = new FavoriateArticleManager();
                // The manager's lock holds the first title reply back until its favourite is gone.
                lock (favs)
                {
                    favs.LoadFromDisk();
                    // Removing row 0 while the lock is held moves the travel thread into row 0
                    // before any title reply can be applied.
                    favs.RemoveArticle(favs.FavoriateArticles[0]);
                }
                // Polls for up to 50 × 200 ms = 10 s for the title to arrive.
                for (int i = 0; i < 50 && favs.FavoriateArticles[0].Title == ""; i++)
                {
                    Thread.Sleep(200);
                }
                // Row 0 must get the travel thread's own title, not the title fetched for the
                // removed thread 100.
                Assert.Equal("云南自由行攻略", favs.FavoriateArticles[0].Title);
            }
        }
    }
}
