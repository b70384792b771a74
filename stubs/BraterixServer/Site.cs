// Stand-in for the hosts the app calls (3g/wap.braterix.cn, version, ad-config, pinyin and image hosts): routing, login and the small services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace BraterixServer
{
    /// <summary>
    /// Answers a request by host and path from the data. Requests are handled one at a time (one
    /// lock), so handlers can change the data freely.
    /// </summary>
    public partial class Site
    {
        public const string LoginWall = "<div>您还没有登录或登录已经过期，请重新登录</div><div class=\"pg\"></div>";

        private readonly Dictionary<string, Func<Request, Response>> forum;
        private readonly Dictionary<string, Func<Request, Response>> weibo;

        public Data Data { get; private set; }

        public Site(Data data)
        {
            Data = data;
            forum = new Dictionary<string, Func<Request, Response>>
            {
                { "/images/icon_arrowd.gif", r => Data.WapOnly ? NotFound() : Response.Bytes("image/gif", Gif()) },
                { "/action/user_logon.jsp", Login },
                { "/index.jsp", r => Focus(r, null) },
                { "/focus/news.jsp", r => Focus(r, "news") },
                { "/focus/biz.jsp", r => Focus(r, "biz") },
                { "/focus/ent.jsp", r => Focus(r, "ent") },
                { "/focus/emo.jsp", r => Focus(r, "emo") },
                { "/rank/art.jsp", RankThreads },
                { "/rank/item.jsp", RankBoards },
                { "/nav/index.jsp", NavIndex },
                { "/nav/sub.jsp", NavSub },
                { "/nav/sch.jsp", r => Response.Redirect("http://3g.braterix.cn/nav/index.jsp?k=" + Uri.EscapeDataString(r.Q("k"))) },
                { "/sch/sch.jsp", SearchThreads },
                { "/bbs/list.jsp", BoardPage },
                { "/bbs/art.jsp", ThreadPage },
                { "/bbs/reply.jsp", ReplyForm },
                { "/bbs/compose.jsp", ComposeForm },
                { "/action/bbs_reply.jsp", Reply },
                { "/action/bbs_compose.jsp", Compose },
                { "/action/bbs_collect.jsp", Collect },
                { "/my/clt_more.jsp", r => Bookmarks(r, null) },
                { "/my/clt_del.jsp", DeleteBookmark },
                { "/my/msg_list.jsp", Messages },
                { "/my/msg_send.jsp", SendMessage },
            };
            weibo = new Dictionary<string, Func<Request, Response>>
            {
                { "/tw/index.jsp", Square },
                { "/tw/my_home.jsp", r => WeiboList(r, "my_home.jsp", true, ws => ws.Where(w => w.Author == r.User.Name || r.User.Follows.Contains(w.Author))) },
                { "/tw/my_tw.jsp", r => WeiboList(r, "my_tw.jsp", true, ws => ws.Where(w => w.Author == r.User.Name)) },
                { "/tw/hot_rp.jsp", r => WeiboList(r, "hot_rp.jsp", false, ws => ws.OrderByDescending(w => w.Comments.Count)) },
                { "/tw/hot_tr.jsp", r => WeiboList(r, "hot_tr.jsp", false, ws => ws.OrderByDescending(w => Data.Forwards(w))) },
                { "/tw/forward.jsp", r => WeiboForm(r, false) },
                { "/tw/comment.jsp", r => WeiboForm(r, true) },
                { "/tw/compose.jsp", r => WeiboSubmit(r, null, false) },
                { "/tw/forward_submit.jsp", r => WeiboSubmit(r, Data.FindWeibo(r.F("id")), false) },
                { "/tw/comment_submit.jsp", r => WeiboSubmit(r, Data.FindWeibo(r.F("id")), true) },
            };
        }

        public Response Handle(Request r)
        {
            lock (Data)
            {
                r.User = Authenticate(r);
                Func<Request, Response> handler;
                switch (r.Host)
                {
                    case "3g.braterix.cn":
                        if (forum.TryGetValue(r.Path, out handler) || weibo.TryGetValue(r.Path, out handler))
                        {
                            return handler(r);
                        }
                        break;
                    case "wap.braterix.cn":
                        return Wap(r);
                    case "www.versionservice.example":
                        return Response.Bytes("text/plain; charset=utf-8", Encoding.UTF8.GetBytes(Data.Version));
                    case "adconfig.example":
                        return AdSettings();
                    case "olime.baidu.com":
                        return Pinyin(r);
                    case "img.braterix.cn":
                        string referer;
                        if (!r.Headers.TryGetValue("Referer", out referer) || !referer.Contains("braterix.cn"))
                        {
                            // Like the forum's picture host: pictures only for the forum's own pages.
                            return Response.Html(403, "<html><body>403</body></html>");
                        }
                        if (r.Path == "/orig.jsp")
                        {
                            return Page("原图", "<img src=\"/big/" + E(r.Q("id")) + ".png\"/>");
                        }
                        return r.Path.EndsWith(".png") ? Response.Bytes("image/png", Png()) : Response.Bytes("image/gif", Gif());
                }
                return NotFound();
            }
        }

        // ---- session ----

        /// <summary>
        /// A user's login keys: derived from the user name and password, so a login stays valid
        /// across server restarts (the app keeps its login for the cookie's lifetime).
        /// </summary>
        private static string[] Keys(User user)
        {
            byte[] hash = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(user.Name + ":" + user.Password));
            string hex = Convert.ToHexString(hash).ToLowerInvariant();
            return new[] { hex.Substring(0, 8), hex.Substring(8, 4) };
        }

        /// <summary>The logged-in user named by the idwriter, key and chk values of the URL, or null.</summary>
        private User Authenticate(Request r)
        {
            User user = Data.Users.FirstOrDefault(u => u.Id.ToString() == r.Q("idwriter"));
            if (user != null && Keys(user)[0] == r.Q("key") && Keys(user)[1] == r.Q("chk"))
            {
                return user;
            }
            return null;
        }

        private Response Login(Request r)
        {
            User user = Data.FindUser(r.F("user_name"));
            if (r.Method != "POST" || user == null || user.Password != r.F("user_passwd"))
            {
                return Page("登录", "<div>用户名或密码错误，请重新登录</div>");
            }
            Response response = Page("登录", "<div>已成功登录,页面自动跳转回登录前的页面</div>");
            response.Headers.Add("Set-Cookie: wl_user=id=" + user.Id + "&k=" + Keys(user)[0] + "&chk=" + Keys(user)[1]
                + "; expires=" + DateTime.UtcNow.AddDays(30).ToString("R") + "; path=/");
            return response;
        }

        /// <summary>The session pairs every link carries (HTML-encoded separators).</summary>
        private string S(Request r)
        {
            if (r.User == null)
            {
                return "idwriter=0&amp;key=0&amp;chk=";
            }
            return "idwriter=" + r.User.Id + "&amp;key=" + r.Q("key") + "&amp;chk=" + r.Q("chk");
        }

        /// <summary>A link on this site with the session pairs appended.</summary>
        private string L(Request r, string link)
        {
            return link + (link.Contains("?") ? "&amp;" : "?") + S(r);
        }

        // ---- services ----

        private Response AdSettings()
        {
            StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<AdSetting>");
            foreach (KeyValuePair<string, string> item in Data.Ad)
            {
                xml.Append('<').Append(item.Key).Append('>').Append(E(item.Value)).Append("</").Append(item.Key).Append('>');
            }
            xml.Append("</AdSetting>");
            return Response.Bytes("text/xml; charset=utf-8", Encoding.UTF8.GetBytes(xml.ToString()));
        }

        /// <summary>Candidates for py, from offset rn, pn of them, as ["a","b"] in GBK.</summary>
        private Response Pinyin(Request r)
        {
            List<string> all;
            if (!Data.Pinyin.TryGetValue(r.Q("py"), out all))
            {
                all = new List<string>();
            }
            IEnumerable<string> chosen = all.Skip(Int(r.Q("rn"), 0)).Take(Int(r.Q("pn"), 20));
            string body = "[" + string.Join(",", chosen.Select(c => "\"" + c + "\"")) + "]";
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Response.Bytes("text/plain; charset=gbk", Encoding.GetEncoding(936).GetBytes(body));
        }

        /// <summary>A blank 1x1 GIF: header, 2-colour table, transparency, one pixel of LZW data.</summary>
        private static byte[] Gif()
        {
            List<byte> gif = new List<byte>(Encoding.ASCII.GetBytes("GIF89a"));
            gif.AddRange(new byte[] { 1, 0, 1, 0, 0x80, 0, 0 });
            gif.AddRange(new byte[] { 0, 0, 0, 0xFF, 0xFF, 0xFF });
            gif.AddRange(new byte[] { 0x21, 0xF9, 4, 1, 0, 0, 0, 0 });
            gif.AddRange(new byte[] { 0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0 });
            gif.AddRange(new byte[] { 2, 2, 0x44, 1, 0, 0x3B });
            return gif.ToArray();
        }

        /// <summary>A blank 1x1 PNG (the large pictures): signature, IHDR (1x1, 8-bit grey), IDAT (one white pixel), IEND.</summary>
        private static byte[] Png()
        {
            List<byte> png = new List<byte> { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            png.AddRange(new byte[] { 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52, 0, 0, 0, 1, 0, 0, 0, 1, 8, 0, 0, 0, 0, 0x3A, 0x7E, 0x9B, 0x55 });
            png.AddRange(new byte[] { 0, 0, 0, 0x0A, 0x49, 0x44, 0x41, 0x54, 0x78, 0x9C, 0x63, 0xF8, 0x0F, 0, 1, 1, 1, 0, 0xB1, 0x38, 0xF6, 0x14 });
            png.AddRange(new byte[] { 0, 0, 0, 0, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 });
            return png.ToArray();
        }

        // ---- helpers ----

        private static Response Page(string title, string body)
        {
            return Response.Html(200, "<!DOCTYPE html><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/><title>"
                + E(title) + "</title></head><body>" + body + "</body></html>");
        }

        private static Response NotFound()
        {
            return Response.Html(404, "<html><body>404</body></html>");
        }

        private static string E(string s)
        {
            return WebUtility.HtmlEncode(s ?? "");
        }

        private static string U(string s)
        {
            return WebUtility.UrlEncode(s ?? "");
        }

        private static int Int(string s, int fallback)
        {
            int n;
            return int.TryParse(s, out n) ? n : fallback;
        }

        /// <summary>The items of page number page (clamped to 1..pages) of the list.</summary>
        private List<T> PageOf<T>(IEnumerable<T> all, ref int page, out int pages)
        {
            List<T> list = all.ToList();
            pages = Math.Max(1, (list.Count + Data.PageSize - 1) / Data.PageSize);
            page = Math.Min(Math.Max(page, 1), pages);
            return list.Skip((page - 1) * Data.PageSize).Take(Data.PageSize).ToList();
        }

        /// <summary>首页, 上一页, n/m页, 下一页, 末页 (the neighbours only where they exist).</summary>
        private static string Pager(string cls, Func<int, string> link, int page, int pages)
        {
            StringBuilder sb = new StringBuilder("<div class=\"" + cls + "\"><a href=\"" + link(1) + "\">首页</a> ");
            if (page > 1)
            {
                sb.Append("<a href=\"" + link(page - 1) + "\">上一页</a> ");
            }
            sb.Append(page + "/" + pages + "页 ");
            if (page < pages)
            {
                sb.Append("<a href=\"" + link(page + 1) + "\">下一页</a> ");
            }
            return sb.Append("<a href=\"" + link(pages) + "\">末页</a></div>").ToString();
        }

        /// <summary>Post text as the forum shows it: line breaks as &lt;br/&gt;, web addresses as links.</summary>
        private static string Multiline(string text)
        {
            string html = E(text).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br/>");
            return System.Text.RegularExpressions.Regex.Replace(html, "https?://[A-Za-z0-9./?=&;:%_#~+-]+", m => "<a href=\"" + m.Value + "\">" + m.Value + "</a>");
        }
    }
}
