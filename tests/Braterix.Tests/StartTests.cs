/*
 * Tests of the app's start and of its list of favourite boards: a fresh start shows the main page
 * with its seven menu entries and no favourites, and Back from there closes the app. A favourites
 * file written before the start is loaded, and removing an entry updates both the list and the
 * file.
 */
using System;
using System.Threading;
using Phone;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>
    /// Runs in the shared "app" collection, one test at a time with the settings tests.
    /// </summary>
    [Collection("app")]
    public class StartTests
    {
        [Fact]
        public void StartShowsMainPageWithMenuAndNoFavouriteBoards()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                string screen = phone.Show();
                Assert.Contains("MainPage", screen);
                Assert.Contains("尚未登录", screen);
                foreach (string entry in new[] { "聚焦", "热榜", "版块导航", "微博", "我的收藏", "书签与消息", "设置" })
                {
                    Assert.Contains(entry, screen);
                }
                Assert.Contains("FavoriteBoards_ListBox: list, 0 items", screen);

                screen = phone.Execute("back");
                Assert.Contains("(start screen: the app is not running)", screen);
            }
        }

        [Fact]
        public void RemovingAFavouriteBoardDropsItFromListAndFile()
        {
            // A fresh install is made and ended first, so the favourites file written next is in
            // the store the app reads at its next start.
            using (PhoneDriver first = PhoneDriver.Start(true))
            {
            }
            // The file is tab-separated, with a header row and then one name and link per row.
            Store.Write("favoriateboard.xml", "#Name\t#Link\n杂谈\thttp://3g.braterix.cn/bbs/list.jsp?item=free\n旅游\thttp://3g.braterix.cn/bbs/list.jsp?item=travel\n");
            using (PhoneDriver phone = PhoneDriver.Start(false))
            {
                string screen = phone.Show();
                Assert.Contains("FavoriteBoards_ListBox: list, 2 items", screen);

                // Taps the remove button inside the first list item, which holds the first row of
                // the file.
                screen = phone.Execute("tap FavoriteBoards_ListBox 0 RemoveFavsBtn");
                Assert.Contains("FavoriteBoards_ListBox: list, 1 item\n", screen);
                Assert.DoesNotContain("杂谈", screen);
                Assert.Contains("旅游", screen);

                // The file is written on a background thread.
                string file = null;
                // Polls for up to 50 times 100 ms, about five seconds, and stops as soon as the
                // file no longer holds the removed board.
                for (int i = 0; i < 50 && (file == null || file.Contains("杂谈")); i++)
                {
                    Thread.Sleep(100);
                    file = Store.Read("favoriateboard.xml");
                }
                Assert.DoesNotContain("杂谈", file);
                Assert.Contains("旅游\thttp://3g.braterix.cn/bbs/list.jsp?item=travel", file);
            }
        }
    }
}
