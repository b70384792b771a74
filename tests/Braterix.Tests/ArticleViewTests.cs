using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Controls;
using Phone;
using BraterixServer;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>Reading a thread on ArticleView: each job through the phone against the server stand-in.</summary>
    [Collection("app")]
    public class ArticleViewTests
    {
        private readonly ServerFixture server;

        public ArticleViewTests(ServerFixture server)
        {
            this.server = server;
        }

        private static string Open(string board, int id)
        {
            return "start /ArticleView.xaml?ArticleTitle=" + Uri.EscapeDataString("帖子")
                + "&ArticleLink=" + Uri.EscapeDataString("http://3g.braterix.cn/bbs/art.jsp?item=" + board + "&id=" + id + "&p=1");
        }

        /// <summary>Runs the command, then waits until the screen shows every text (posts are added one by one by a timer).</summary>
        private static string Until(PhoneDriver phone, string command, params string[] texts)
        {
            string screen = phone.Execute(command);
            for (int i = 0; i < 100 && !Array.TrueForAll(texts, screen.Contains); i++)
            {
                Thread.Sleep(100);
                screen = phone.Execute("wait");
            }
            foreach (string text in texts)
            {
                Assert.Contains(text, screen);
            }
            return screen;
        }

        private static PhoneDriver Start()
        {
            PhoneDriver phone = PhoneDriver.Start(true);
            SettingManager.EnableGesture = true;
            SettingManager.PreLoadNextPage = true;
            SettingManager.LoadImageManually = false;
            SettingManager.FullTextReading = true;
            return phone;
        }

        [Fact]
        public void ReadingAThreadShowsPostsCountsAndPages()
        {
            using (PhoneDriver phone = Start())
            {
                string screen = Until(phone, Open("free", 100), "\"1/3\"", "ArticleItems: list, 5 items");
                Assert.Contains("[0] 楼主: | alice | 2012-05-01 09:10 | ... | 周末大家一般去哪儿玩？ 我先说：去公园散步。", screen);
                Assert.Contains("[1] 作者: | bob | 2012-05-01 10:11 | ... | 我喜欢去爬山。", screen);
                Assert.Contains("\"回复\"\n\"12\"", screen);
                Assert.Contains("app bar: 收藏 | 上一页 (disabled) | 跳页 | 下一页\n", screen);

                Until(phone, "tap 下一页", "\"2/3\"", "[4] 作者: | bob | 2012-05-02 13:19 | ... | 照片呢？");
                screen = Until(phone, "flick left", "\"3/3\"", "ArticleItems: list, 3 items");
                Assert.Contains("下一页 (disabled)", screen);
                Until(phone, "tap 上一页", "\"2/3\"", "ArticleItems: list, 5 items");
                Until(phone, "tap 第一页", "\"1/3\"", "ArticleItems: list, 5 items");
                Until(phone, "tap 最后一页", "\"3/3\"", "[2] 作者: | tester | 2012-05-03 11:22 | ... | 收藏了。");
                Until(phone, "tap 跳页", "curPageLabel: \"页 (3/3)\"");
                phone.Execute("type pageNumInput 2");
                Until(phone, "tap jumpButton", "\"2/3\"", "ArticleItems: list, 5 items");
                Until(phone, "tap 刷新", "\"2/3\"", "ArticleItems: list, 5 items");

                SettingManager.EnableGesture = false;
                phone.Execute("flick right");
                Thread.Sleep(300);
                Assert.Contains("\"2/3\"", phone.Execute("wait"));
            }
        }

        [Fact]
        public void NextPageIsFetchedInAdvanceOnlyWhenPreloadIsOn()
        {
            using (PhoneDriver phone = Start())
            {
                Topic thread = server.Server.Site.Data.FindThread("100");
                int reads = thread.Reads;
                SettingManager.PreLoadNextPage = false;
                Until(phone, Open("free", 100), "\"1/3\"", "ArticleItems: list, 5 items");
                Assert.Equal(reads + 1, thread.Reads);

                SettingManager.PreLoadNextPage = true;
                Until(phone, "tap 刷新", "\"1/3\"", "ArticleItems: list, 5 items");
                Assert.Equal(reads + 3, thread.Reads);
                // Page 2 comes from the page fetched in advance; only page 3 is fetched now.
                Until(phone, "tap 下一页", "\"2/3\"", "ArticleItems: list, 5 items");
                Assert.Equal(reads + 4, thread.Reads);
            }
        }
    }
}
