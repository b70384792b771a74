/*
 * Covers the bookmarks and private-message pivots of the app's personal page and the page for
 * sending a message, by driving PhoneDriver and reading the printed screens, plus direct checks of
 * MyBrateRixParser on fixed HTML. The constructor copies the server's bookmark, message and user
 * lists under lock, and Dispose puts those copies back. What Bookmark, Receive or a test adds
 * therefore disappears when the test ends. Login goes through Screens on main menu entry 6 before
 * entry 5 is opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Navigation;
using BraterixServer;
using Microsoft.Phone.Controls;
using Phone;
using WelriTia.Braterix.Parsers;
using Xunit;

namespace Braterix.Tests
{
    /// <summary>
    /// My online bookmarks and private messages (MainPage menu entry 5) and sending a message, as bob; the data each
    /// test adds to the server is taken out again afterwards.
    /// </summary>
    [Collection("app")]
    public class MyBraterixTests : IDisposable
    {
        /// <summary>
        /// App bar of a list with a single page: both 上一页 and 下一页 are disabled while 首页 and 末页 stay
        /// available.
        /// </summary>
        private const string NoNext = "app bar: 首页 | 上一页 (disabled) | 下一页 (disabled) | 末页";
        private readonly ServerFixture server;
        private readonly Data data;
        /// <summary>
        /// ToList copies, so items later added to the server's lists do not appear in these
        /// snapshots.
        /// </summary>
        private readonly List<Bookmark> bookmarks;
        private readonly List<Message> messages;
        private readonly List<User> users;

        public MyBraterixTests(ServerFixture server)
        {
            this.server = server;
            data = server.Server.Site.Data;
            lock (data)
            {
                bookmarks = data.Bookmarks.ToList();
                messages = data.Messages.ToList();
                users = data.Users.ToList();
            }
        }

        /// <summary>
        /// xUnit builds a new instance per test and calls Dispose after each one; assigning the
        /// copies back replaces the lists rather than removing items one by one.
        /// </summary>
        public void Dispose()
        {
            lock (data)
            {
                data.Bookmarks = bookmarks;
                data.Messages = messages;
                data.Users = users;
            }
        }

        private void Bookmark(params int[] threads)
        {
            lock (data)
            {
                data.Bookmarks.AddRange(threads.Select(t => new Bookmark { User = "bob", Thread = t }));
            }
        }

        private void Receive(string from, int count)
        {
            lock (data)
            {
                // Each message is numbered 第1条 to 第count条 with the same time; the inbox is
                // asserted to show the highest number first.
                data.Messages.AddRange(Enumerable.Range(1, count).Select(i => new Message { From = from, To = "bob", Time = "2012-06-01 10:00", Text = "第" + i + "条" }));
            }
        }

        private static void LogInAsBob(PhoneDriver phone)
        {
            Screens.LogIn(phone, "tap Main_Menus_List_Box 6", "bob", "bob123");
            // Returns from the login page to the main menu so callers can open another entry.
            phone.Execute("back");
        }

        /// <summary>bob, logged in, on the messages pivot.</summary>
        private static PhoneDriver OpenMessages()
        {
            PhoneDriver phone = PhoneDriver.Start(true);
            LogInAsBob(phone);
            phone.Execute("tap Main_Menus_List_Box 5");
            phone.Execute("pivot pivot 1");
            return phone;
        }

        [Fact]
        public void BookmarksNeedLoginThenPageOpenDeleteToOnePageAndRefresh()
        {
            // Six bookmarks give a first page of five and a second page of one.
            Bookmark(100, 101, 102, 103, 104, 105);
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // Opened logged out: the page shows the login prompt and an empty list.
                string screen = phone.Execute("tap Main_Menus_List_Box 5");
                Assert.Contains("您还没有登录或登录已经过期，请重新登录", screen);
                Assert.Contains("listBox_BookmarkedArticles: list, 0 items", screen);
                phone.Execute("back");
                LogInAsBob(phone);

                screen = phone.Execute("tap Main_Menus_List_Box 5");
                Assert.Contains("list, 5 items\n    [0] 早餐吃什么\n", screen);
                Assert.Contains("app bar: 首页 | 上一页 (disabled) | 下一页 | 末页", screen);
                Assert.Contains("list, 1 item\n    [0] 大家来聊聊周末去哪儿玩\n", phone.Execute("tap 下一页"));
                Assert.Contains("[0] 早餐吃什么", phone.Execute("tap 上一页"));
                Assert.Contains("app bar: 首页 | 上一页 | 下一页 (disabled) | 末页", phone.Execute("tap 末页"));
                Assert.Contains("[0] 早餐吃什么", phone.Execute("tap 首页"));

                Uri requested = null;
                PhoneApplicationFrame frame = (PhoneApplicationFrame)phone.App.RootVisual;
                // Records the target address and cancels, so the bookmark's link can be checked
                // without the article page opening; the handler is removed straight after.
                NavigatingCancelEventHandler navigating = (sender, e) => { requested = e.Uri; e.Cancel = true; };
                frame.Navigating += navigating;
                phone.Execute("tap listBox_BookmarkedArticles 0");
                frame.Navigating -= navigating;
                string[] query = requested.OriginalString.Split('?', 2);
                Assert.Equal("/ArticleView.xaml", query[0]);
                // Query values are URL-decoded before they are compared.
                Dictionary<string, string> pairs = query[1].Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => WebUtility.UrlDecode(p[1]));
                Assert.Equal("早餐吃什么", pairs["ArticleTitle"]);
                Assert.StartsWith("http://3g.braterix.cn/bbs/art.jsp?item=free&id=105&p=1&idwriter=1003&key=", pairs["ArticleLink"]);

                // The delete answers with the list's first page, now the only one: the paging buttons follow it.
                screen = phone.Execute("tap listBox_BookmarkedArticles 0 删除");
                Assert.Contains("list, 5 items\n    [0] 晒晒我家的猫\n", screen);
                Assert.Contains(NoNext, screen);
                Assert.Contains("deleteProgressBar: (collapsed)", screen);
                // The deleted entry is the first one shown, thread 105, and it is gone from the
                // server too.
                Assert.DoesNotContain(data.Bookmarks, b => b.User == "bob" && b.Thread == 105);

                // One more bookmark brings the count back to six, so after 刷新 the list has two
                // pages again.
                Bookmark(106);
                screen = phone.Execute("tap 刷新");
                Assert.Contains("list, 5 items\n    [0] 学做菜的第一天\n", screen);
                Assert.Contains("app bar: 首页 | 上一页 (disabled) | 下一页 | 末页", screen);

                Screens.Until(phone, "tap listBox_BookmarkedArticles 0", "page: ArticleView");
                phone.Execute("tap 夜间模式");
                phone.Execute("back");
                Screens.ForegroundIsTheThemes(phone);
            }
        }

        [Fact]
        public void MessagesPageForwardAndBackThroughVisitedPagesSwitchBoxAndReply()
        {
            // Eleven messages at five per page: 第11条 to 第7条, 第6条 to 第2条, then 第1条 alone.
            Receive("alice", 11);
            using (PhoneDriver phone = OpenMessages())
            {
                string screen = phone.Show();
                Assert.Contains("listBox_Messages: list, 5 items\n    [0] alice | 2012-06-01 10:00 | 第11条 | 回复\n", screen);
                Assert.Contains("menu: 刷新 | 发件箱 | 发送消息", screen);

                // Previous goes back through the pages shown, not to the page before by number.
                Assert.Contains("[0] alice | 2012-06-01 10:00 | 第6条", phone.Execute("tap 下一页"));
                // Refresh reloads the page being shown, not the first page.
                Assert.Contains("第6条", phone.Execute("tap 刷新"));
                Assert.Contains("list, 1 item\n    [0] alice | 2012-06-01 10:00 | 第1条", phone.Execute("tap 下一页"));
                Assert.Contains("第6条", phone.Execute("tap 上一页"));
                Assert.Contains("第11条", phone.Execute("tap 上一页"));
                // After jumping straight to 末页, 上一页 returns to the page shown before it, the first
                // page, not the second.
                Assert.Contains("第1条", phone.Execute("tap 末页"));
                Assert.Contains("第11条", phone.Execute("tap 上一页"));

                screen = phone.Execute("tap 发件箱");
                Assert.Contains("list, 1 item\n    [0] tester | 2012-05-02 09:00 | 周末一起去爬山吧 | 回复", screen);
                Assert.Contains("menu: 刷新 | 收件箱 | 发送消息", screen);
                screen = phone.Execute("tap 收件箱");
                Assert.Contains("[0] alice | 2012-06-01 10:00 | 第11条", screen);
                Assert.Contains("menu: 刷新 | 发件箱 | 发送消息", screen);

                // Replying opens the send page with the sender in the query and in the recipient
                // box.
                screen = phone.Execute("tap listBox_Messages 0 回复");
                Assert.Contains("page: SendNewMessage  /SendNewMessage.xaml?sendTo=alice", screen);
                Assert.Contains("sendToIdBox: text box \"alice\"", screen);
            }
        }

        [Fact]
        public void ReplyKeepsDraftAcrossTombstoningIsPostedAndShowsInSentBoxThenTypedRecipient()
        {
            lock (data)
            {
                // A name with + and a text with & are used so the assertions show both arriving at
                // the server unchanged.
                data.Users.Add(new User { Id = 1009, Name = "li+li", Password = "x" });
            }
            Receive("li+li", 1);
            using (PhoneDriver phone = OpenMessages())
            {
                Assert.Contains("sendToIdBox: text box \"li+li\"", phone.Execute("tap listBox_Messages 0 回复"));
                phone.Execute("type MessageBodyTextBox 周六 & 周日 +1");
                // Deactivating and activating tombstones the app; the typed draft must come back.
                phone.Execute("deactivate");
                Assert.Contains("MessageBodyTextBox: text box \"周六 & 周日 +1\"", phone.Execute("activate"));

                string screen = phone.Execute("tap 发送");
                Assert.Contains("发送消息成功", screen);
                Assert.Contains("page: MyBraterix", screen);
                // The list page behind was made again after the tombstone: it starts on its first pivot.
                phone.Execute("pivot pivot 1");
                screen = phone.Execute("tap 发件箱");
                // The sent time is the server's current time, so it is matched as digits, dashes,
                // colons and spaces.
                Assert.Matches(@"\[0\] li\+li \| [-0-9: ]+ \| 周六 & 周日 \+1 \| 回复\n", screen);

                Assert.Contains("sendToIdBox: text box \"\"", phone.Execute("tap 发送消息"));
                phone.Execute("type sendToIdBox alice");
                phone.Execute("type MessageBodyTextBox 你好");
                Assert.Contains("发送消息成功", phone.Execute("tap 发送"));
                Assert.Contains(data.Messages, m => m.From == "bob" && m.To == "alice" && m.Text == "你好");
            }
        }

        [Fact]
        public void SendFailureShowsTheAppsMessageAndStaysOnThePage()
        {
            using (PhoneDriver phone = OpenMessages())
            {
                phone.Execute("tap 发送消息");
                phone.Execute("type sendToIdBox alice");
                phone.Execute("type MessageBodyTextBox 你好");
                string screen;
                // A proxy on loopback port 1 makes the send fail. The finally block restores a
                // proxy to the test server's port, which later tests need.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
                try
                {
                    screen = phone.Execute("tap 发送");
                }
                finally
                {
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + server.Server.Port);
                }
                Assert.Contains("发送消息失败, 请检查网络连接是否正常", screen);
                Assert.Contains("page: SendNewMessage", screen);
                Assert.Contains("MessageBodyTextBox: text box \"你好\"", screen);
            }
        }

        [Fact]
        public void BookmarkParserKeepsArticleEntriesWithADeleteLinkOnly()
        {
            MyBrateRixParser parser = new MyBrateRixParser("http://3g.braterix.cn/my/clt_more.jsp?page=1");
            parser.ParseBookMarkedArticles("<div class=\"p\">"
                + "<p><a href=\"/bbs/art.jsp?item=free&amp;id=1\">鱼 &amp; 熊掌</a> <a href=\"/my/clt_del.jsp?id=1\">删除</a></p>"
                + "<p><a href=\"http://3g.braterix.cn/BBS/ART.JSP?id=2\">二</a> <a href=\"del2\">删除</a></p>"
                + "<p><a href=\"/bbs/list.jsp?item=free\">版块</a> <a href=\"/my/clt_del.jsp?id=3\">删除</a></p>"
                + "<p><a href=\"/bbs/art.jsp?id=4\">四</a> <a href=\"/x\">回复</a></p>"
                + "<p><a href=\"/bbs/art.jsp?id=5\">五</a> <a href=\"/x\">删除</a> <a href=\"/y\">更多</a></p></div>");
            // Only the first two entries are kept. The list.jsp link, the entry whose second link
            // is 回复, and the entry with a third link after 删除 are dropped, and the art.jsp match
            // ignores case.
            Assert.Equal(new[] { "鱼 & 熊掌", "二" }, parser.BookMarkedArticles.Select(b => b.Title));
            // A root-relative link resolves against the host and &amp; is decoded.
            Assert.Equal("http://3g.braterix.cn/bbs/art.jsp?item=free&id=1", parser.BookMarkedArticles[0].Link);
            Assert.Equal("http://3g.braterix.cn/my/clt_del.jsp?id=1", parser.BookMarkedArticles[0].LinkToDelete);
            // A bare relative delete link resolves against the /my/ directory of the page address.
            Assert.Equal("http://3g.braterix.cn/my/del2", parser.BookMarkedArticles[1].LinkToDelete);
            // A page without a pager has no links: the page disables its paging buttons.
            Assert.Null(parser.NavLinks);
        }

        [Fact]
        public void MessageParserReadsAuthorDateAndTextOfLkParagraphsAndThePagerLinks()
        {
            MyBrateRixParser parser = new MyBrateRixParser("http://3g.braterix.cn/my/msg_list.jsp?flag=2&page=2");
            // Only paragraphs inside the "p lk" div count, and a class of "lk" or "lk1" is needed.
            // The x/y/z paragraph in the plain "p" div, the "other" paragraph and the two-part
            // paragraph are all skipped.
            parser.ParseMessages("<div class=\"p\"><p class=\"lk\">x<br/>y<br/>z</p></div><div class=\"p lk\">"
                + "<p class=\"lk\">alice<br/>2012-05-01 10:00<br/>你好 &amp; 再见  </p>"
                + "<p class=\"lk1\">bob<br/>2012-05-02 09:00<br/>收到</p>"
                + "<p class=\"other\">tester<br/>2012-05-03<br/>不算</p>"
                + "<p class=\"lk\">tester<br/>只有两段</p></div>"
                + "<div class=\"pg\"><a href=\"msg_list.jsp?flag=2&amp;page=1\">首页</a> <a href=\"?flag=2&amp;page=1\">上一页</a> "
                + "<a href=\"/my/msg_list.jsp?flag=2&amp;page=3\">下一页</a> <a href=\"/my/x\">返回</a></div>");
            // Content is decoded and its trailing spaces are trimmed.
            Assert.Equal(new[] { "alice|2012-05-01 10:00|你好 & 再见", "bob|2012-05-02 09:00|收到" },
                parser.Messages.Select(m => m.Author + "|" + m.PostDate + "|" + m.Content));
            Assert.Equal("http://3g.braterix.cn/my/msg_list.jsp?flag=2&page=1", parser.NavLinks.FirstPage);
            Assert.Equal("http://3g.braterix.cn/my/msg_list.jsp?flag=2&page=3", parser.NavLinks.NextPage);
            // Both a relative path and a bare query resolve to msg_list.jsp. 返回 is not a pager
            // link, and with no 末页 link LastPage stays null.
            Assert.StartsWith("http://3g.braterix.cn/my/msg_list.jsp?flag=2&page=1", parser.NavLinks.PrevPage);
            Assert.Null(parser.NavLinks.LastPage);
        }
    }
}
