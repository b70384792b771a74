/*
 * Holds one post of a thread as parsed for display: author, content, time, reply link and the
 * page's text length. Author and Content can be transformed in place and back through
 * StringUtilities.
 */
using WelriTia.Utility;

namespace WelriTia.Braterix.Models
{
    public class Article
    {
        public string Author { get; set; }

        public bool IsOriginalAuthor { get; set; }

        public string Content { get; set; }

        public string PublishTime { get; set; }

        public string LinkToReply { get; set; }

        // 本页的帖子文本长度
        public int TotalTextLengthInCurrentPage { get; set; }

        /// <summary>
        /// Labels the thread starter differently from other posters.
        /// </summary>
        public string AuthorPrefix
        {
            get
            {
                string prefix = this.IsOriginalAuthor ? "楼主: " : "作者: ";
                return prefix;
            }
        }

        public Article() { }

        public Article(string author, bool isOriginalAuthor, string content, string publishTime, string replyLink)
        {
            this.Author = author;
            this.IsOriginalAuthor = isOriginalAuthor;
            this.Content = content;
            this.PublishTime = publishTime;
            this.LinkToReply = replyLink;
        }

        /// <summary>
        /// Only Author and Content are converted; run DecodeTextProperties on the same object to
        /// restore them.
        /// </summary>
        public void EncodeTextProperties()
        {
            this.Author = StringUtilities.EncodeTo64(this.Author);
            this.Content = StringUtilities.EncodeTo64(this.Content);
        }

        public void DecodeTextProperties()
        {
            this.Author = StringUtilities.DecodeFrom64(this.Author);
            this.Content = StringUtilities.DecodeFrom64(this.Content);
        }
    }

}
