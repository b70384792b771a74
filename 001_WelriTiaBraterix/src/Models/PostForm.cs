/*
 * Holds a form's action link and its input key/value pairs; the dictionary starts empty.
 */
using System.Collections.Generic;

namespace WelriTia.Braterix.Models
{
    public class PostForm
    {
        public string ActionLink { get; set; }
        public Dictionary<string, string> InputKeyValues { get; set; }
        public PostForm()
        {
            InputKeyValues = new Dictionary<string, string>();
        }
    }
}
