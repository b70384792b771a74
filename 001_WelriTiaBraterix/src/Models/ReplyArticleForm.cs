/*
 * Holds a reply form's action link, charset, encoding type, content, submit value and hidden
 * inputs; the hidden-input dictionary starts empty, so entries can be added at once.
 */
using System.Collections.Generic;

namespace WelriTia.Braterix.Models
{
    public class ReplyArticleForm
    {
        public string ActionLink { get; set; }
        public string AcceptCharset { get; set; }
        public string Enctype { get; set; }
        public string Content { get; set; }
        public Dictionary<string, string> HiddenInputDict { get; set; }
        public string SubmitValue { get; set; }

        public ReplyArticleForm()
        {
            this.HiddenInputDict = new Dictionary<string, string>();
        }
    }
}
