/*
 * Holds one bookmarked post from an online page: its title, its link and the link that deletes it.
 */
using HtmlAgilityPack;

namespace WelriTia.Braterix.Models
{
    public class OnlineBookMarkedArticle
    {
        public string Title { get; set; }
        public string Link { get; set; }
        public string LinkToDelete { get; set; } // 删除收藏帖子的链接

        public OnlineBookMarkedArticle()
        {
        }
    }
}
