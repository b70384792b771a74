// Stand-in for the forum's 3G and WAP pages: focus lists, rankings, navigator, boards, threads, posting, search, bookmarks and messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BraterixServer
{
    public partial class Site
    {
        // ---- links ----

        private string ThreadLink(Request r, Topic t, int page)
        {
            return L(r, "/bbs/art.jsp?item=" + t.Board + "&amp;id=" + t.Id + "&amp;p=" + page);
        }

        private string BoardLink(Request r, Board b)
        {
            return L(r, "/bbs/list.jsp?item=" + b.Id);
        }

        /// <summary>Threads with the most recent post first.</summary>
        private IEnumerable<Topic> Latest(IEnumerable<Topic> threads)
        {
            return threads.OrderByDescending(t => t.LastTime).ThenByDescending(t => t.Id);
        }

        private IEnumerable<Topic> ThreadsOf(IEnumerable<Board> boards)
        {
            HashSet<string> ids = new HashSet<string>(boards.Select(b => b.Id));
            return Data.Threads.Where(t => ids.Contains(t.Board));
        }

        /// <summary>A thread row of board lists and search results: title and (reads/replies author).</summary>
        private string ThreadRow(Request r, Topic t)
        {
            return "<p><a href=\"" + ThreadLink(r, t, 1) + "\">" + E(t.Title) + "</a><span>(" + t.Reads + "/" + (t.Posts.Count - 1) + " " + E(t.Author) + ")</span></p>";
        }

        // ---- focus pages (3G and WAP) ----

        /// <summary>The groups of a focus page: one per top-level category on the front page, one per board of the focus otherwise.</summary>
        private List<KeyValuePair<string, List<Topic>>> FocusGroups(string focus)
        {
            List<KeyValuePair<string, List<Topic>>> groups = new List<KeyValuePair<string, List<Topic>>>();
            if (focus == null)
            {
                foreach (Category c in Data.Categories.Where(c => c.Parent == 0))
                {
                    groups.Add(new KeyValuePair<string, List<Topic>>(c.Name, Latest(ThreadsOf(Data.BoardsUnder(c.Id))).Take(Data.PageSize).ToList()));
                }
            }
            else
            {
                foreach (Board b in Data.Boards.Where(b => b.Focus == focus))
                {
                    groups.Add(new KeyValuePair<string, List<Topic>>(b.Name, Latest(ThreadsOf(new[] { b })).Take(Data.PageSize).ToList()));
                }
            }
            return groups;
        }

        /// <summary>The front pages' 热点推荐: the most read threads.</summary>
        private List<Topic> Hot()
        {
            return Data.Threads.OrderByDescending(t => t.Reads).Take(Data.PageSize).ToList();
        }

        /// <summary>
        /// The front page (index.jsp): head links, the 热点推荐 links (absolute, the app keeps them
        /// unresolved), then div.p3/div.p pairs. Focus pages: p.p3/div.p pairs.
        /// </summary>
        private Response Focus(Request r, string focus)
        {
            StringBuilder sb = new StringBuilder();
            if (focus == null)
            {
                sb.Append("<div class=\"p1\"><a href=\"" + L(r, "/nav/index.jsp") + "\">导航</a> <a href=\"" + L(r, "/rank/art.jsp") + "\">热榜</a> <a href=\""
                    + L(r, "/focus/news.jsp") + "\">社会</a> <a href=\"" + L(r, "/focus/ent.jsp") + "\">娱乐</a> <a href=\"" + L(r, "/focus/emo.jsp") + "\">情感</a> <a href=\""
                    + L(r, "/focus/biz.jsp") + "\">财经</a></div><div class=\"p\">");
                foreach (Topic t in Hot())
                {
                    sb.Append("<a href=\"http://3g.braterix.cn" + ThreadLink(r, t, 1) + "\">" + E(t.Title) + "</a><br/>");
                }
                sb.Append("</div>");
            }
            List<Category> tops = Data.Categories.Where(c => c.Parent == 0).ToList();
            List<KeyValuePair<string, List<Topic>>> groups = FocusGroups(focus);
            for (int i = 0; i < groups.Count; i++)
            {
                sb.Append(focus == null ? "<div class=\"p3\"><a href=\"" + L(r, "/nav/sub.jsp?c=" + tops[i].Id) + "\">" + E(groups[i].Key) + "</a></div>" : "<p class=\"p3\">" + E(groups[i].Key) + "</p>");
                sb.Append("<div class=\"p\">");
                foreach (Topic t in groups[i].Value)
                {
                    sb.Append("<a href=\"" + ThreadLink(r, t, 1) + "\">" + E(t.Title) + "</a><br/>");
                }
                sb.Append("</div>");
            }
            return Page("焦点", sb.ToString());
        }

        /// <summary>
        /// WAP pages, all in one &lt;p&gt;: head links, then on the front page 【热点推荐】 and
        /// 【&lt;a&gt;group&lt;/a&gt;】 sections, on the others 【group】 sections. WAP article links lead
        /// to the 3G thread.
        /// </summary>
        private Response Wap(Request r)
        {
            if (r.Path == "/publicwap/publiccontent.asp")
            {
                Topic topic = Data.FindThread(r.Q("idArticle"));
                if (topic == null)
                {
                    return Page("该贴不存在", "<div>该贴不存在</div>");
                }
                return Response.Redirect(System.Net.WebUtility.HtmlDecode("http://3g.braterix.cn" + ThreadLink(r, topic, 1)));
            }
            Dictionary<string, string> pages = new Dictionary<string, string> { { "/", null }, { "/bbs/news.asp", "news" }, { "/bbs/biz.asp", "biz" }, { "/bbs/ent.asp", "ent" }, { "/bbs/emo.asp", "emo" } };
            if (!pages.ContainsKey(r.Path))
            {
                return NotFound();
            }
            string focus = pages[r.Path];
            StringBuilder sb = new StringBuilder("<p><a href=\"http://3g.braterix.cn/nav/index.jsp\">导航</a> <a href=\"http://3g.braterix.cn/rank/art.jsp\">热榜</a> "
                + "<a href=\"/bbs/news.asp\">社会</a> <a href=\"/bbs/ent.asp\">娱乐</a> <a href=\"/bbs/emo.asp\">情感</a> <a href=\"/bbs/biz.asp\">财经</a><br/>");
            List<KeyValuePair<string, List<Topic>>> groups = FocusGroups(focus);
            if (focus == null)
            {
                groups.Insert(0, new KeyValuePair<string, List<Topic>>("热点推荐", Hot()));
            }
            foreach (KeyValuePair<string, List<Topic>> group in groups)
            {
                sb.Append(focus == null && group.Key != "热点推荐" ? "【<a href=\"/\">" + E(group.Key) + "</a>】<br/>" : "【" + E(group.Key) + "】<br/>");
                foreach (Topic t in group.Value)
                {
                    sb.Append("<a href=\"/publicwap/publiccontent.asp?strItem=" + t.Board + "&amp;idArticle=" + t.Id + "\">" + E(t.Title) + "</a><br/>");
                }
            }
            return Page("WAP", sb.Append("</p>").ToString());
        }

        // ---- rankings ----

        private Response RankThreads(Request r)
        {
            string type = r.Q("mod") == "m01A" ? "sub" : r.Q("mod") == "m01B" ? "city" : "main";
            StringBuilder sb = new StringBuilder("<p class=\"p4 lk\"><a href=\"" + L(r, "/rank/item.jsp") + "\">版块排行</a> 文章排行</p>");
            sb.Append("<div class=\"p lk\"><a href=\"" + L(r, "/rank/art.jsp") + "\">主版</a> <a href=\"" + L(r, "/rank/art.jsp?mod=m01A")
                + "\">副版</a> <a href=\"" + L(r, "/rank/art.jsp?mod=m01B") + "\">城市</a></div><div class=\"p\">");
            foreach (Topic t in ThreadsOf(Data.Boards.Where(b => b.Type == type)).OrderByDescending(t => t.Reads).Take(10))
            {
                sb.Append("<a href=\"" + ThreadLink(r, t, 1) + "\">" + E(t.Title) + "</a><br/>");
            }
            return Page("文章排行", sb.Append("</div>").ToString());
        }

        private Response RankBoards(Request r)
        {
            StringBuilder sb = new StringBuilder("<p class=\"p4 lk\"><a href=\"" + L(r, "/rank/art.jsp") + "\">文章排行</a> 版块排行</p><div class=\"p\">");
            foreach (Board b in Data.Boards.OrderByDescending(b => ThreadsOf(new[] { b }).Sum(t => t.Reads)))
            {
                sb.Append("<a href=\"" + BoardLink(r, b) + "\">" + E(b.Name) + "</a><br/>");
            }
            return Page("版块排行", sb.Append("</div>").ToString());
        }

        // ---- navigator ----

        private Response NavIndex(Request r)
        {
            if (r.Query.ContainsKey("k"))
            {
                return SearchBoards(r);
            }
            StringBuilder sb = new StringBuilder();
            foreach (Category c in Data.Categories.Where(c => c.Parent == 0))
            {
                sb.Append("<div class=\"p2\">" + E(c.Name) + "</div><div class=\"p\">");
                foreach (Board b in Data.Boards.Where(b => b.Category == c.Id))
                {
                    sb.Append("<a href=\"" + BoardLink(r, b) + "\">" + E(b.Name) + "</a> ");
                }
                sb.Append("<p class=\"lk\"><a href=\"" + L(r, "/nav/sub.jsp?c=" + c.Id) + "\">更多»</a></p></div>");
            }
            return Page("导航", sb.ToString());
        }

        /// <summary>One category: its boards, then its sub-categories, all as direct links of the one div.p.</summary>
        private Response NavSub(Request r)
        {
            int id = Int(r.Q("c"), 0);
            StringBuilder sb = new StringBuilder("<div class=\"p\">");
            foreach (Board b in Data.Boards.Where(b => b.Category == id))
            {
                sb.Append("<a href=\"" + BoardLink(r, b) + "\">" + E(b.Name) + "</a><br/>");
            }
            foreach (Category c in Data.Categories.Where(c => c.Parent == id))
            {
                sb.Append("<a href=\"" + L(r, "/nav/sub.jsp?c=" + c.Id) + "\">" + E(c.Name) + "</a><br/>");
            }
            return Page("导航", sb.Append("</div>").ToString());
        }

        // ---- search ----

        /// <summary>Boards whose name or id contains k, served at nav/index (the URL the app's parser reads boards from).</summary>
        private Response SearchBoards(Request r)
        {
            string k = r.Q("k");
            StringBuilder sb = new StringBuilder("<div class=\"p\">");
            foreach (Board b in Data.Boards.Where(b => b.Name.Contains(k) || b.Id.Contains(k)))
            {
                sb.Append("<a href=\"" + BoardLink(r, b) + "\">" + E(b.Name) + "</a><br/>");
            }
            return Page("版块搜索", sb.Append("</div>").ToString());
        }

        /// <summary>t=2: titles containing k; t=1: threads whose author contains k; item narrows to one board.</summary>
        private Response SearchThreads(Request r)
        {
            string k = r.Q("k");
            string t = r.Q("t");
            string item = r.Q("item");
            IEnumerable<Topic> found = Data.Threads.Where(x => (item == "" || x.Board == item) && (t == "1" ? x.Author.Contains(k) : x.Title.Contains(k)));
            int page = Int(r.Q("page"), 1);
            int pages;
            List<Topic> shown = PageOf(Latest(found), ref page, out pages);
            StringBuilder sb = new StringBuilder("<div class=\"p\">搜索: " + E(k) + "</div><div class=\"p\">");
            foreach (Topic x in shown)
            {
                sb.Append(ThreadRow(r, x));
            }
            sb.Append("</div>");
            string link = "/sch/sch.jsp?k=" + U(k) + "&amp;t=" + U(t) + (item == "" ? "" : "&amp;item=" + U(item)) + "&amp;page=";
            sb.Append(Pager("pg", n => L(r, link + n), page, pages));
            return Page("搜索", sb.ToString());
        }

        // ---- board and thread ----

        private Response BoardPage(Request r)
        {
            Board board = Data.FindBoard(r.Q("item"));
            if (board == null)
            {
                return Page("版块不存在", "<div class=\"p\">版块不存在</div>");
            }
            int page = Int(r.Q("page"), 1);
            int pages;
            List<Topic> shown = PageOf(Latest(ThreadsOf(new[] { board })), ref page, out pages);
            StringBuilder sb = new StringBuilder("<div class=\"p3\"><a href=\"" + L(r, "/bbs/compose.jsp?item=" + board.Id) + "\">发帖</a></div><div class=\"p\">");
            foreach (Topic t in shown)
            {
                sb.Append(ThreadRow(r, t));
            }
            sb.Append("</div>");
            sb.Append(Pager("lk", n => L(r, "/bbs/list.jsp?item=" + board.Id + "&amp;page=" + n), page, pages));
            return Page(board.Name, sb.ToString());
        }

        /// <summary>
        /// One page of a thread: all posts, or with ao=1 (logged in only) the thread author's posts
        /// with the author-only header and footer.
        /// </summary>
        private Response ThreadPage(Request r)
        {
            Topic t = Data.FindThread(r.Q("id"));
            if (t == null)
            {
                return Page("该贴不存在", "<div>该贴不存在</div>");
            }
            bool authorOnly = r.Q("ao") == "1";
            if (authorOnly && r.User == null)
            {
                return Page(t.Title, LoginWall);
            }
            t.Reads++;
            List<int> floors = Enumerable.Range(0, t.Posts.Count).Where(i => !authorOnly || t.Posts[i].Author == t.Author).ToList();
            int page = Int(r.Q("p"), 1);
            int pages;
            List<int> shown = PageOf(floors, ref page, out pages);
            string all = "/bbs/art.jsp?item=" + t.Board + "&amp;id=" + t.Id + "&amp;p=";
            string only = "/bbs/art.jsp?item=" + t.Board + "&amp;id=" + t.Id + "&amp;ao=1&amp;p=";
            Func<int, string> link = n => L(r, (authorOnly ? only : all) + n);

            StringBuilder sb = new StringBuilder("<div class=\"p3\">");
            if (authorOnly)
            {
                sb.Append("<a href=\"" + L(r, all + "1") + "\">查看所有</a> <a href=\"" + link(pages) + "\">最新回帖</a><span>第" + page + "页/共" + pages + "页</span></div>");
            }
            else
            {
                sb.Append("<a href=\"" + L(r, only + "1") + "\">只看楼主</a> <a href=\"" + link(pages) + "\">最新回帖</a> <a href=\""
                    + L(r, "/action/bbs_collect.jsp?item=" + t.Board + "&amp;id=" + t.Id + "&amp;p=" + page) + "\">收藏本贴</a></div>");
            }
            sb.Append("<div>" + E(t.Title) + "</div>");
            foreach (int i in shown)
            {
                Post post = t.Posts[i];
                string label = i == 0 ? "楼主" : post.Author == t.Author ? (i + 1) + "楼(楼主)" : (i + 1) + "楼";
                sb.Append("<div class=\"lk\">" + label + ":<a href=\"" + L(r, "/my/u.jsp?u=" + U(post.Author)) + "\">" + E(post.Author) + "</a><br/>");
                if (i == shown[0])
                {
                    sb.Append("访问:" + t.Reads + " 回复:" + (t.Posts.Count - 1) + "<br/>");
                }
                sb.Append("<span>" + E(post.Time) + "</span></div><div class=\"sp lk\">" + Multiline(post.Text));
                if (!string.IsNullOrEmpty(post.Image))
                {
                    sb.Append("<br/><img src=\"http://img.braterix.cn/pic/" + post.Image + ".gif\"/><a href=\"http://img.braterix.cn/orig.jsp?id=" + post.Image + "\">原图</a>");
                }
                sb.Append("<br/><a class=\"f12\" href=\"" + L(r, "/bbs/reply.jsp?item=" + t.Board + "&amp;id=" + t.Id + "&amp;f=" + (i + 1)) + "\">回复</a></div>");
            }
            if (authorOnly)
            {
                // Previous link right before "[n/m]", next link right after it (the app's author-only footer rules).
                sb.Append("<div class=\"pg\">");
                if (page > 1)
                {
                    sb.Append("<a href=\"" + link(1) + "\">首</a> <a href=\"" + link(page - 1) + "\">上</a>");
                }
                sb.Append("[" + page + "/" + pages + "]");
                if (page < pages)
                {
                    sb.Append("<a href=\"" + link(page + 1) + "\">下</a> <a href=\"" + link(pages) + "\">末</a>");
                }
                sb.Append("</div>");
            }
            else
            {
                sb.Append(Pager("pg", link, page, pages));
            }
            return Page(t.Title, sb.ToString());
        }

        // ---- posting ----

        private Response ReplyForm(Request r)
        {
            Topic t = Data.FindThread(r.Q("id"));
            if (r.User == null)
            {
                return Page("回复", LoginWall);
            }
            if (t == null)
            {
                return Page("该贴不存在", "<div>该贴不存在</div>");
            }
            return Page("回复", "<form action=\"" + L(r, "/action/bbs_reply.jsp") + "\" method=\"post\" enctype=\"multipart/form-data\">"
                + "<input type=\"hidden\" name=\"item\" value=\"" + t.Board + "\"/><input type=\"hidden\" name=\"id\" value=\"" + t.Id + "\"/>"
                + "<textarea name=\"content\"></textarea><input type=\"submit\" value=\"回复\"/></form>");
        }

        private Response ComposeForm(Request r)
        {
            Board board = Data.FindBoard(r.Q("item"));
            if (r.User == null)
            {
                return Page("发帖", LoginWall);
            }
            if (board == null)
            {
                return Page("版块不存在", "<div>版块不存在</div>");
            }
            StringBuilder sb = new StringBuilder("<form action=\"" + L(r, "/action/bbs_compose.jsp") + "\" method=\"post\">"
                + "<input type=\"hidden\" name=\"item\" value=\"" + board.Id + "\"/><select name=\"subitem\"><option value=\"\">请选择</option>");
            foreach (string sub in board.Subitems)
            {
                sb.Append("<option value=\"" + E(sub) + "\">" + E(sub) + "</option>");
            }
            sb.Append("</select><input type=\"text\" name=\"title\"/><textarea name=\"content\"></textarea><input type=\"submit\" value=\"发帖\"/></form>");
            return Page("发帖", sb.ToString());
        }

        private Response Reply(Request r)
        {
            Topic t = Data.FindThread(r.F("id"));
            string text = r.F("content").TrimEnd();
            if (r.User == null)
            {
                return Page("回复", LoginWall);
            }
            if (t == null || text == "")
            {
                return Page("回复", "<div>回复失败：帖子不存在或内容为空</div>");
            }
            t.Posts.Add(new Post { Author = r.User.Name, Time = Data.Now(), Text = text });
            return Page("回复", "<div>已成功回复</div><div><a href=\"" + ThreadLink(r, t, 1) + "\">返回</a></div>");
        }

        private Response Compose(Request r)
        {
            Board board = Data.FindBoard(r.F("item"));
            string title = r.F("title").Trim();
            string text = r.F("content").TrimEnd();
            if (r.User == null)
            {
                return Page("发帖", LoginWall);
            }
            if (board == null || title == "" || text == "")
            {
                return Page("发帖", "<div>发帖失败：标题和内容不能为空</div>");
            }
            DateTime last;
            if (Data.LastThread.TryGetValue(r.User.Name, out last) && DateTime.Now < last.AddSeconds(Data.FloodSeconds))
            {
                return Page("发帖", "<div>不能连续发新帖，请" + Data.FloodSeconds + "秒后再试</div>");
            }
            Data.LastThread[r.User.Name] = DateTime.Now;
            Topic t = new Topic { Id = Data.Threads.Max(x => x.Id) + 1, Board = board.Id, Title = title };
            t.Posts.Add(new Post { Author = r.User.Name, Time = Data.Now(), Text = text });
            Data.Threads.Add(t);
            return Page("发帖", "<div>已成功发帖</div><div><a href=\"" + BoardLink(r, board) + "\">返回</a></div>");
        }

        // ---- bookmarks and messages ----

        private Response Collect(Request r)
        {
            Topic t = Data.FindThread(r.Q("id"));
            if (r.User == null)
            {
                return Page("收藏", LoginWall);
            }
            if (t == null)
            {
                return Page("该贴不存在", "<div>该贴不存在</div>");
            }
            if (!Data.Bookmarks.Any(b => b.User == r.User.Name && b.Thread == t.Id))
            {
                Data.Bookmarks.Add(new Bookmark { User = r.User.Name, Thread = t.Id });
            }
            return Page("收藏", "<div>收藏成功</div>");
        }

        private Response DeleteBookmark(Request r)
        {
            if (r.User != null)
            {
                Data.Bookmarks.RemoveAll(b => b.User == r.User.Name && b.Thread.ToString() == r.Q("id"));
            }
            return Bookmarks(r, "1");
        }

        /// <summary>The user's bookmarks, newest first; a delete answers with the updated first page.</summary>
        private Response Bookmarks(Request r, string pageText)
        {
            if (r.User == null)
            {
                return Page("我的收藏", LoginWall);
            }
            IEnumerable<Topic> marked = Data.Bookmarks.Where(b => b.User == r.User.Name).Reverse()
                .Select(b => Data.Threads.FirstOrDefault(t => t.Id == b.Thread)).Where(t => t != null);
            int page = Int(pageText ?? r.Q("page"), 1);
            int pages;
            StringBuilder sb = new StringBuilder("<div class=\"p\">");
            foreach (Topic t in PageOf(marked, ref page, out pages))
            {
                sb.Append("<p><a href=\"" + ThreadLink(r, t, 1) + "\">" + E(t.Title) + "</a> <a href=\"" + L(r, "/my/clt_del.jsp?id=" + t.Id) + "\">删除</a></p>");
            }
            sb.Append("</div>");
            sb.Append(Pager("pg", n => L(r, "/my/clt_more.jsp?page=" + n), page, pages));
            return Page("我的收藏", sb.ToString());
        }

        /// <summary>flag=2: received (shows the sender); flag=1: sent (shows the recipient); newest first.</summary>
        private Response Messages(Request r)
        {
            if (r.User == null)
            {
                return Page("短消息", LoginWall);
            }
            bool sent = r.Q("flag") == "1";
            IEnumerable<Message> box = Data.Messages.Where(m => (sent ? m.From : m.To) == r.User.Name).Reverse();
            int page = Int(r.Q("page"), 1);
            int pages;
            StringBuilder sb = new StringBuilder("<div class=\"p lk\">");
            foreach (Message m in PageOf(box, ref page, out pages))
            {
                sb.Append("<p class=\"lk\">" + E(sent ? m.To : m.From) + "<br/>" + E(m.Time) + "<br/>" + E(m.Text) + "</p>");
            }
            sb.Append("</div>");
            sb.Append(Pager("pg", n => L(r, "/my/msg_list.jsp?flag=" + (sent ? "1" : "2") + "&amp;page=" + n), page, pages));
            return Page("短消息", sb.ToString());
        }

        private Response SendMessage(Request r)
        {
            if (r.User == null)
            {
                return Page("发送消息", LoginWall);
            }
            User to = Data.FindUser(r.F("user_name").Trim());
            string text = r.F("content").TrimEnd();
            if (r.Method != "POST" || to == null || text == "")
            {
                return Page("发送消息", "<div>发送失败：用户不存在或内容为空</div>");
            }
            Data.Messages.Add(new Message { From = r.User.Name, To = to.Name, Time = Data.Now(), Text = text });
            return Page("发送消息", "<div>发送消息成功</div>");
        }
    }
}
