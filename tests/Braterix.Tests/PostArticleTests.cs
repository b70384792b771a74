/*
 * Checks posting through PostNewArticle as tester against the shared ServerFixture: replies and
 * new threads end to end, the server's refusals turned into the app's messages, the pinyin
 * candidate bar on the title box, and a compose page surviving tombstoning.
 * ComposeArticlePageParser is also fed HTML directly. FormSite replaces the phone's proxy with a
 * one-test server that records the POST, so the exact wire format of replies and new threads can
 * be checked. The server is reset both before and after each test, because the tests remove
 * threads and boards from its data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BraterixServer;
using Phone;
using WelriTia.Braterix;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.ViewModels;
using Xunit;

using static Braterix.Tests.Screens;

namespace Braterix.Tests
{
    /// <summary>Replying and posting new threads on PostNewArticle, with the pinyin input bar, as tester.</summary>
    [Collection("app")]
    public class PostArticleTests : IDisposable
    {
        /// <summary>
        /// Host of the forum; page links are built from it, and root-relative form actions resolve
        /// against it.
        /// </summary>
        private const string Forum = "http://3g.braterix.cn";
        private readonly ServerFixture server;

        public PostArticleTests(ServerFixture server)
        {
            this.server = server;
            server.Reset();
        }

        /// <summary>The threads and boards a test takes away come back for the next tests.</summary>
        public void Dispose()
        {
            server.Reset();
        }

        private static string E(string value)
        {
            return Uri.EscapeDataString(value);
        }

        private static string Compose(string link)
        {
            // type=composenew opens the page for a new thread, and the form page link travels
            // escaped in the query.
            return "start /PostNewArticle.xaml?type=composenew&link=" + E(link);
        }

        private static void LogIn(PhoneDriver phone)
        {
            // Main menu item 6 leads to the settings page, where the login happens.
            Screens.LogIn(phone, "tap Main_Menus_List_Box 6", "tester", "test123");
        }

        /// <summary>Logged in, on the compose page of the board 杂谈, opened from the board's pinned tile and its menu.</summary>
        private static PhoneDriver OpenCompose()
        {
            PhoneDriver phone = PhoneDriver.Start(true);
            LogIn(phone);
            // fromTile=1 opens the board list as if from a pinned tile, and its 发表新帖 menu opens
            // the compose page for board free. The caller disposes the returned phone.
            phone.Execute("start /ArticleListView.xaml?board=" + E("杂谈") + "&ArticleLink=" + E(Forum + "/bbs/list.jsp?item=free") + "&fromTile=1");
            phone.Execute("tap 发表新帖");
            return phone;
        }


        [Fact]
        public void ReplyFromAThreadIsPostedAndShowsInItOnRefresh()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                // Logged out, the form page answers with the login notice and the body stays disabled.
                string screen = phone.Execute("start /PostNewArticle.xaml?type=reply&link=" + E(Forum + "/bbs/reply.jsp?item=travel&id=200&f=2&idwriter=0&key=0&chk="));
                Assert.Contains(" : 您还没有登录或登录已经过期，请重新登录 [确认]", screen);
                // Logged out, the body box is disabled, so nothing can be typed.
                Assert.Contains("ArticleBodyInput: text box \"\" (disabled)", screen);

                phone.Execute("start");
                LogIn(phone);
                phone.Execute("back");
                phone.Execute("tap Main_Menus_List_Box 5");
                // Menu item 5 lists bookmarked threads; row 1 opens the travel thread with its two
                // posts.
                Until(phone, "tap listBox_BookmarkedArticles 1", "ArticleItems: list, 2 items");
                phone.Execute("tap ArticleItems 1 ...");
                screen = phone.Execute("tap ArticleItems 1 回复");
                // A reply page has no title or category: composeNewArticlePanel stays collapsed
                // and only the body shows.
                Assert.Contains("PageTitle: \"回复文章\"\nprogressBar: (collapsed)\ncomposeNewArticlePanel: (collapsed)\n\"内容\"\nArticleBodyInput: text box \"\"\n", screen);
                phone.Execute("type ArticleBodyInput 我也想去云南");
                screen = phone.Execute("tap 发送");
                Assert.Contains(" : 已成功回复, 请返回帖子浏览页面 [确认]", screen);
                // After a successful reply the app goes back to the thread it came from.
                Assert.Contains("page: ArticleView", screen);
                // Refresh shows the reply as the third post (row 2), written by tester.
                Assert.Contains("| tester | ", Until(phone, "tap 刷新", "[2] 作者: | tester | "));
                Assert.Contains("| 我也想去云南\n", phone.Show());

                // With the thread gone meanwhile the reply page has no form: sending fails with a message.
                lock (server.Server.Site.Data)
                {
                    // The data is locked while the thread is removed, so the server does not read
                    // it halfway through the change.
                    server.Server.Site.Data.Threads.Remove(server.Server.Site.Data.FindThread("200"));
                }
                phone.Execute("tap ArticleItems 1 ...");
                phone.Execute("tap ArticleItems 1 回复");
                phone.Execute("type ArticleBodyInput 还在吗");
                screen = phone.Execute("tap 发送");
                Assert.Contains(" : 回复文章失败，请重新登录后重试 [确认]", screen);
                // The progress bar is hidden again after the failure.
                Assert.Contains("progressBar: (collapsed)", screen);
            }
        }

        [Fact]
        public void NewThreadFromTheBoardMenuIsPostedThenTheServersRefusalsGiveTheAppsMessages()
        {
            using (PhoneDriver phone = OpenCompose())
            {
                string screen = phone.Show();
                Assert.Contains("PageTitle: \"发表新帖\"", screen);
                // The picker starts on its first entry, 类别选择; tapping entry 2 picks 求助.
                Assert.Contains("subItemPicker: picker, 3 items\n  [0]* 类别选择\n  [1] 讨论\n  [2] 求助\n", screen);
                phone.Execute("tap subItemPicker 2");
                phone.Execute("type titleBox 周末聚会");
                phone.Execute("type ArticleBodyInput 周六下午公园门口见");
                screen = phone.Execute("tap 发送");
                // Success returns to the board list, where a refresh shows the new thread.
                Assert.Contains(" : 已成功发帖, 请返回讨论区浏览页面 [确认]", screen);
                Assert.Contains("page: ArticleListView", screen);
                phone.Execute("tap 刷新");
                Assert.Contains(((ArticleListViewModel)phone.CurrentPage.DataContext).ArticleThreadList, t => t.Title == "周末聚会");

                // An empty title is refused (a failure), then a second thread at once (flood control).
                phone.Execute("tap 发表新帖");
                phone.Execute("type ArticleBodyInput 再来一帖");
                Assert.Contains(" : 发帖失败 [确认]", phone.Execute("tap 发送"));
                phone.Execute("type titleBox 再来一帖");
                screen = phone.Execute("tap 发送");
                Assert.Contains(" : 系统怀疑你短时间内连续发新帖，请您过5分钟后再发! [确认]", screen);
                // After a refusal the app stays on the compose page, and the server has kept
                // nothing.
                Assert.Contains("page: PostNewArticle", screen);
                Assert.DoesNotContain(server.Server.Site.Data.Threads, t => t.Title == "再来一帖");

                // With the board gone meanwhile the compose page has no form: sending fails with a message.
                bool unhandled = false;
                // The handler records any exception that escapes to the app while the form is
                // missing; the test expects none.
                phone.App.UnhandledException += (sender, e) => unhandled = true;
                phone.Execute("back");
                lock (server.Server.Site.Data)
                {
                    server.Server.Site.Data.Boards.Remove(server.Server.Site.Data.FindBoard("free"));
                }
                phone.Execute("tap 发表新帖");
                phone.Execute("type titleBox 还有版块吗");
                phone.Execute("type ArticleBodyInput 没有了");
                screen = phone.Execute("tap 发送");
                // A missing board form gives the same message as a failed reply.
                Assert.Contains(" : 回复文章失败，请重新登录后重试 [确认]", screen);
                Assert.Contains("progressBar: (collapsed)", screen);
                Assert.False(unhandled);
            }
        }

        [Fact]
        public void PinyinTypedInTheTitleIsReplacedByACandidateFromTheService()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                string compose = Compose(Forum + "/bbs/compose.jsp?item=free");
                phone.Execute(compose);
                // Tapping the title box opens the input bar in English mode (en.png), with no
                // candidates.
                Assert.Contains("popup:\n  inputSwitchBtn: image /Resources/en.png\n  charList: list, 0 items\n", phone.Execute("tap titleBox"));
                phone.Execute("tap inputSwitchBtn");
                // After switching to Chinese (cn.png), typing ni fetches eight candidates from the
                // service, with 你 first.
                Assert.Contains("inputSwitchBtn: image /Resources/cn.png\n  charList: list, 8 items\n    [0] 你\n    [1] 尼\n", phone.Execute("type titleBox ni"));
                // Picking a candidate replaces the pinyin in the box and reaches the view model's
                // Title.
                Assert.Contains("titleBox: text box \"你\"", phone.Execute("tap charList 0"));
                Assert.Equal("你", ((PostArticleViewModel)phone.CurrentPage.DataContext).Title);

                // A key that ends the pinyin drops the lookup still on its way; backspace looks up the letters left.
                phone.Execute("type titleBox ni1");
                // wait lets the pending lookup come back; its result is dropped, so the list stays
                // empty.
                Assert.Contains("charList: list, 0 items", phone.Execute("wait"));
                phone.Execute("type titleBox nih");
                // The key is raised through the dispatcher because Silverlight controls may only
                // be touched on the UI thread.
                Deployment.Current.Dispatcher.Invoke(() => ((TextBox)((FrameworkElement)phone.CurrentPage).FindName("titleBox")).RaiseKey(Key.Back));
                Assert.Contains("charList: list, 8 items\n    [0] 你\n", phone.Execute("wait"));

                // With the setting switched off the title box opens no bar.
                phone.Execute("start");
                phone.Execute("tap Main_Menus_List_Box 6");
                phone.Execute("pivot pivotControl 1");
                // Pivot 1 of the settings holds the 中文输入法 switch; once it is off, the title box
                // opens no popup.
                Assert.Contains("switch \"中文输入法\" off", phone.Execute("tap chineseIMESwitch"));
                phone.Execute(compose);
                Assert.DoesNotContain("popup:", phone.Execute("tap titleBox"));
            }
        }

        [Fact]
        public void TombstonedComposePageKeepsTheTypedTitleAndBodyAndCanStillPost()
        {
            using (PhoneDriver phone = OpenCompose())
            {
                phone.Execute("type titleBox 草稿标题");
                phone.Execute("type ArticleBodyInput 草稿内容");
                // deactivate and activate tombstone the app and then bring the page back.
                phone.Execute("deactivate");
                string screen = phone.Execute("activate");
                Assert.Contains("titleBox: text box \"草稿标题\"\n\"内容\"\nArticleBodyInput: text box \"草稿内容\"\n", screen);
                Assert.Contains("已成功发帖", phone.Execute("tap 发送"));
                // The thread reaches the server with the restored title and body.
                Assert.Contains(server.Server.Site.Data.Threads, t => t.Title == "草稿标题" && t.Posts[0].Text == "草稿内容");
            }
        }

        private static ComposeArticlePageParser Parse(NewArticleType type, string body)
        {
            // The compose.jsp link is the base that the form's action is resolved against.
            ComposeArticlePageParser parser = new ComposeArticlePageParser(type, Forum + "/bbs/compose.jsp?item=free");
            // The body is wrapped in html and body tags, as a server page would be.
            parser.Parse("<html><body>" + body + "</body></html>");
            return parser;
        }

        [Fact]
        public void ComposePageParserChecksTheLoginThenReadsTheFormAndItsHiddenInputs()
        {
            // Any div holding the notice, an outer one too, asks for a login; no form is read.
            ComposeArticlePageParser parser = Parse(NewArticleType.Reply, "<div><p>登录已经过期，请重新登录</p></div><form action=\"/a\"></form>");
            Assert.True(parser.LogInExpired);
            // With LogInExpired set, no form is read, even though the body holds one.
            Assert.Null(parser.ReplyArticleForm);

            // Reply: the first form's action, decoded and resolved; the content textarea; hidden inputs with a name and a value.
            parser = Parse(NewArticleType.Reply, "<div>回复</div><form action=\"/action/bbs_reply.jsp?idwriter=1&amp;key=k\"><input type=\"hidden\" name=\"item\" value=\"free\"/>"
                + "<input type=\"hidden\" name=\"empty\" value=\"\"/><input type=\"hidden\" value=\"x\"/><input type=\"text\" name=\"t\" value=\"v\"/>"
                + "<textarea name=\"note\">x</textarea><textarea name=\"content\">引用</textarea></form><form action=\"/b\"></form>");
            Assert.False(parser.LogInExpired);
            // &amp; is decoded, and the root-relative action is joined to the host.
            Assert.Equal(Forum + "/action/bbs_reply.jsp?idwriter=1&key=k", parser.ReplyArticleForm.ActionLink);
            // Only the textarea named content is read; the one named note is ignored.
            Assert.Equal("引用", parser.ReplyArticleForm.Content);
            // A hidden input counts only if it has both a name and a non-empty value; the text
            // input and the second form are ignored.
            Assert.Equal(new Dictionary<string, string> { { "item", "free" } }, parser.ReplyArticleForm.HiddenInputDict);
            // A page without a form leaves ReplyArticleForm null.
            Assert.Null(Parse(NewArticleType.Reply, "<div>该贴不存在</div>").ReplyArticleForm);

            // New thread: the subitem choices in page order, the empty one shown as 类别选择; options without a value are left out.
            parser = Parse(NewArticleType.ComposeNew, "<form action=\"bbs_compose.jsp\"><input type=\"hidden\" name=\"item\" value=\"free\"/><select name=\"kind\"><option value=\"9\">9</option></select>"
                + "<select name=\"subitem\"><option value=\"\">请选择</option><option value=\"讨论\">讨论</option><option>无</option></select></form>");
            // A relative action resolves against the compose page's folder, /bbs/.
            Assert.Equal(Forum + "/bbs/bbs_compose.jsp", parser.NewArticleForm.ActionLink);
            // Choices come only from the subitem select, not from kind.
            Assert.Equal(new[] { "类别选择", "讨论" }, parser.NewArticleForm.SubCategories);
            Assert.Equal(new Dictionary<string, string> { { "item", "free" } }, parser.NewArticleForm.HiddenInputDict);
        }

        /// <summary>The forum for one test, as the phone's proxy: answers a GET with page and a POST with answer, keeping the POST.</summary>
        private sealed class FormSite : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// The proxy in use before is kept so that Dispose can put it back.
            /// </summary>
            private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;
            /// <summary>
            /// Written on the listener thread and read by the test after 发送.
            /// </summary>
            public Request Posted;

            public FormSite(string page, string answer)
            {
                listener.Start();
                // Every request the app makes goes to this proxy, so this site answers whatever
                // host a link names.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
                new Thread(() =>
                {
                    // The loop ends when Stop in Dispose makes AcceptTcpClient throw, and the
                    // empty catch swallows that. The thread is a background thread, so it never
                    // keeps the process alive.
                    try
                    {
                        while (true)
                        {
                            using (TcpClient client = listener.AcceptTcpClient())
                            {
                                // One request is read per connection, and the connection closes
                                // after the answer.
                                Request r = Request.Read(client.GetStream());
                                // Only POSTs are kept, so a later GET does not overwrite the form
                                // just sent.
                                Posted = r.Method == "POST" ? r : Posted;
                                Response.Html(200, "<html><body>" + (r.Method == "POST" ? answer : page) + "</body></html>").Write(client.GetStream());
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                // The proxy is restored before stopping, so the phone's next requests go back to
                // the fixture.
                WebRequest.DefaultWebProxy = proxy;
                listener.Stop();
            }
        }

        [Fact]
        public void ReplyIsSentMultipartAndNewThreadFormEncodedWithEveryLineBreakAsCrLf()
        {
            using (PhoneDriver phone = PhoneDriver.Start(true))
            {
                using (FormSite site = new FormSite("<form action=\"/action/bbs_reply.jsp\"><input type=\"hidden\" name=\"id\" value=\"100\"/><input type=\"hidden\" name=\"item\" value=\"free\"/>"
                    + "<textarea name=\"content\">引用</textarea></form>", "<div>已成功回复</div>"))
                {
                    // The textarea's text is placed in the body box when the reply page loads.
                    Assert.Contains("ArticleBodyInput: text box \"引用\"", phone.Execute("start /PostNewArticle.xaml?type=reply&link=" + E(Forum + "/bbs/reply.jsp?id=100")));
                    // The body mixes \n and \r line breaks.
                    phone.Execute("type ArticleBodyInput 一\n二\r三");
                    phone.Execute("tap 发送");
                    // A reply is sent multipart with this fixed boundary.
                    Assert.Equal("multipart/form-data; boundary=----WebKitFormBoundaryPecDbym498Re7si2", site.Posted.Headers["Content-Type"]);
                    // The post carries the hidden inputs, the body with each line break as \r\n,
                    // and an empty pic field.
                    Assert.Equal(new Dictionary<string, string> { { "id", "100" }, { "item", "free" }, { "content", "一\r\n二\r\n三" }, { "pic", "" } }, site.Posted.Form);
                }
                using (FormSite site = new FormSite("<form action=\"/action/bbs_compose.jsp\"><input type=\"hidden\" name=\"item\" value=\"a b\"/>"
                    + "<select name=\"subitem\"><option value=\"\">请选择</option><option value=\"讨论\">讨论</option></select></form>", "<div>已成功发帖</div>"))
                {
                    phone.Execute(Compose(Forum + "/bbs/compose.jsp?item=free"));
                    phone.Execute("type titleBox A&B+C=你");
                    phone.Execute("type ArticleBodyInput 一\n二");
                    phone.Execute("tap 发送");
                    // A new thread is posted form-encoded.
                    Assert.Equal("application/x-www-form-urlencoded", site.Posted.Headers["Content-Type"]);
                    // The hidden value containing a space and the title containing &, + and =
                    // decode back unchanged. kind 0 and an empty subitem (no category picked) are
                    // sent as well, and the body gets a trailing \r\n after its last line.
                    Assert.Equal(new Dictionary<string, string> { { "item", "a b" }, { "kind", "0" }, { "subitem", "" }, { "title", "A&B+C=你" }, { "content", "一\r\n二\r\n" } }, site.Posted.Form);
                }
            }
        }
    }
}
