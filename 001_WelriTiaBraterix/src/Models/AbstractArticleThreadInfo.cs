/*
 * Holds a thread's title, its first-page link and the page currently being read, with helpers that
 * turn the title to and from Base64.
 */
using System;
using WelriTia.Utility;

namespace WelriTia.Braterix.Models {
    public class AbstractArticleThreadInfo {
        public string Title { get; set; }
        public string Link { get; set; }

        private string curPageLink;
        
        /// <summary>
        /// Falls back to Link when no current page was set or it was set to an empty string, so a
        /// new thread starts at its first page.
        /// </summary>
        public string CurrentPageLink {
            get {
                string currentPageLink = curPageLink;
                
                if (String.IsNullOrEmpty(curPageLink)) {
                    currentPageLink = Link;
                }

                return currentPageLink;
            }
            set {
                curPageLink = value;
            }
        }

        public AbstractArticleThreadInfo() { }

        public AbstractArticleThreadInfo(string title, string firstPageLink) {
            Title = title;
            Link = firstPageLink;
        }

        public AbstractArticleThreadInfo(string title, string firstPageLink, string curPageLink) : this(title, firstPageLink) {
            this.CurrentPageLink = curPageLink;
        }

        /// <summary>
        /// Encode and Decode must be paired: calling Encode twice leaves a doubly encoded Title.
        /// </summary>
        public void EncodeTextProperties() {
            Title = StringUtilities.EncodeTo64(Title);
        }

        public void DecodeTextProperties() {
            Title = StringUtilities.DecodeFrom64(Title);
        }
    }
}
