/*
 * Holds the fields needed to submit a new post: the form's action link, charset and encoding type,
 * hidden inputs as name-value pairs, the body text and the subcategories for the main post. The
 * constructor starts both collections empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace WelriTia.Braterix.Models
{
    public class NewArticleForm
    {
        public string ActionLink { get; set; }
        public string AcceptCharset { get; set; }
        public string Enctype { get; set; }

        //hidden
        public Dictionary<String, String> HiddenInputDict { get; set; }

        //post content
        public string Content { get; set; }

        //category list for main post
        public List<string> SubCategories { get; set; }

        public NewArticleForm()
        {
            SubCategories = new List<string>();
            HiddenInputDict = new Dictionary<string, string>();  
        }
    }
}
