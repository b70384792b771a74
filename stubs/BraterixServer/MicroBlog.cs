// Stand-in for the forum's micro-blog pages (3g.braterix.cn/tw/): square, my home, my posts, rankings, forward/comment forms and posting.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace BraterixServer
{
    public partial class Site
    {
        private IEnumerable<Weibo> Newest()
        {
            return Data.Weibo.OrderByDescending(w => w.Time).ThenByDescending(w => w.Id);
        }

        private string UserLink(string name)
        {
            User user = Data.FindUser(name);
            return "<a href=\"../user/info.jsp?uid=" + (user == null ? 0 : user.Id) + "\">" + E(name) + "</a>";
        }

        /// <summary>
        /// One post block: author link, :text, source span, picture with its 原图 link, the forwarded
        /// original between [原文] and 原文转发(n), then the 转发/评论/收藏 links.
        /// </summary>
        private string WeiboBlock(Request r, Weibo w)
        {
            StringBuilder sb = new StringBuilder("<div class=\"lk\">" + UserLink(w.Author) + ":" + E(w.Text) + "<span class=\"gray\">来自" + E(w.Source) + "</span><br/>");
            if (!string.IsNullOrEmpty(w.Image))
            {
                sb.Append("<img src=\"http://img.braterix.cn/pic/" + w.Image + ".gif\"/><a href=\"http://img.braterix.cn/orig.jsp?id=" + w.Image + "\">[原图]</a><br/>");
            }
            Weibo original = w.ForwardOf == 0 ? null : Data.FindWeibo(w.ForwardOf.ToString());
            if (original != null)
            {
                sb.Append("<span class=\"gray\">[原文]</span>@" + E(original.Author) + ":" + E(original.Text) + "<span class=\"gray\">原文转发(" + Data.Forwards(original) + ")</span><br/>");
            }
            sb.Append("<span class=\"gray\">" + E(w.Time) + " <a href=\"" + L(r, "/tw/forward.jsp?id=" + w.Id) + "\">转发(" + Data.Forwards(w) + ")</a> | <a href=\""
                + L(r, "/tw/comment.jsp?id=" + w.Id) + "\">评论(" + w.Comments.Count + ")</a> | <a href=\"" + L(r, "/tw/fav.jsp?id=" + w.Id) + "\">收藏</a></span></div>");
            return sb.ToString();
        }

        /// <summary>The square: the newest posts, one page, no pager.</summary>
        private Response Square(Request r)
        {
            return Page("微博广场", string.Concat(Newest().Take(Data.PageSize).Select(w => WeiboBlock(r, w))));
        }

        /// <summary>A paged list of posts (newest first, then ordered by select); my_home and my_tw need a login.</summary>
        private Response WeiboList(Request r, string page, bool needsLogin, Func<IEnumerable<Weibo>, IEnumerable<Weibo>> select)
        {
            if (needsLogin && r.User == null)
            {
                return Page("微博", LoginWall);
            }
            int n = Int(r.Q("page"), 1);
            int pages;
            List<Weibo> shown = PageOf(select(Newest()), ref n, out pages);
            string body = string.Concat(shown.Select(w => WeiboBlock(r, w))) + Pager("pg", i => L(r, "/tw/" + page + "?page=" + i), n, pages);
            if (page == "my_home.jsp" && n > 1)
            {
                // My home's 上一页 is the browser's back (javascript:history.back()), as on the site.
                body = body.Replace("<a href=\"" + L(r, "/tw/my_home.jsp?page=" + (n - 1)) + "\">上一页</a>", "<a href=\"javascript:history.back()\">上一页</a>");
            }
            return Page("微博", body);
        }

        /// <summary>The forward or comment page of one post: the post, the form, and for comments the paged comment list.</summary>
        private Response WeiboForm(Request r, bool comment)
        {
            Weibo w = Data.FindWeibo(r.Q("id"));
            if (w == null)
            {
                return Page("微博", "<div>该微博不存在</div>");
            }
            StringBuilder sb = new StringBuilder(WeiboBlock(r, w));
            sb.Append("<form action=\"" + L(r, "/tw/" + (comment ? "comment_submit.jsp" : "forward_submit.jsp") + "?id=" + w.Id) + "\" method=\"post\">"
                + "<textarea name=\"content\"></textarea><input type=\"hidden\" name=\"id\" value=\"" + w.Id + "\"/>");
            if (comment)
            {
                sb.Append("<input type=\"checkbox\" name=\"tw\" value=\"1\"/>同时转发到我的微博<input type=\"submit\" value=\"评论\"/></form>");
                int n = Int(r.Q("page"), 1);
                int pages;
                foreach (Post c in PageOf(Enumerable.Reverse(w.Comments), ref n, out pages))
                {
                    sb.Append("<p class=\"lk\">" + UserLink(c.Author) + ":" + E(c.Text) + "<span class=\"gray\">来自手机 " + E(c.Time) + "</span></p>");
                }
                sb.Append(Pager("pg", i => L(r, "/tw/comment.jsp?id=" + w.Id + "&amp;page=" + i), n, pages));
            }
            else
            {
                sb.Append("<input type=\"submit\" value=\"转发\"/></form>");
            }
            return Page("微博", sb.ToString());
        }

        /// <summary>
        /// New post (target null), forward, or comment (tw=1 also forwards). Success answers with a
        /// redirect to my home, which the app takes as accepted.
        /// </summary>
        private Response WeiboSubmit(Request r, Weibo target, bool comment)
        {
            string text = r.F("content").TrimEnd();
            if (r.User == null)
            {
                return Page("微博", LoginWall);
            }
            if (r.Method != "POST" || (target == null && r.Path != "/tw/compose.jsp") || (text == "" && (target == null || comment)))
            {
                return Page("微博", "<div>操作失败：内容不能为空</div>");
            }
            if (comment)
            {
                target.Comments.Add(new Post { Author = r.User.Name, Time = Data.Now(), Text = text });
            }
            if (!comment || r.F("tw") == "1")
            {
                Data.Weibo.Add(new Weibo { Id = Data.Weibo.Max(x => x.Id) + 1, Author = r.User.Name, Time = Data.Now(), Text = text, Source = "手机", ForwardOf = target == null ? 0 : target.Id });
            }
            return Response.Redirect(WebUtility.HtmlDecode(L(r, "/tw/my_home.jsp")));
        }
    }
}
