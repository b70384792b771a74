/*
 * Holds one forum thread entry for binding: title, link, author, board and read and reply counts.
 * Each setter raises a change notification through PageViewModelBase. Copy and the copy
 * constructor duplicate another entry, and the encode and decode methods turn the text fields into
 * and out of Base64 for storage.
 */
using System;
using System.Windows;
using WelriTia.Utility;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;

namespace WelriTia.Braterix.Models
{
    public class ArticleThreadInfo : PageViewModelBase
    {
        private string _title;
        private string _link;
        private string _author;
        private int _readCount;
        private int _replyCount;
        private string _board;

        public string Title
        {
            get { return _title;}
            set
            {
                _title = value;
                this.NotifyPropertyChanged("Title");
            }
        }
        public string Link
        {
            get { return _link; }
            set
            {
                _link = value;
                this.NotifyPropertyChanged("Link");
            }
        }
        public string OriginalAuthor
        {
            get { return _author; }
            set
            {
                _author = value;
                this.NotifyPropertyChanged("OriginalAuthor");
            }
        }
        public int ReadCount
        {
            get { return _readCount; }
            set
            {
                _readCount = value;
                this.NotifyPropertyChanged("ReadCount");
            }
        }
        public int ReplyCount
        {
            get { return _replyCount; }
            set
            {
                _replyCount = value;
                this.NotifyPropertyChanged("ReplyCount");
            }
        }
        /// <summary>
        /// Formats the reply count before the read count, so 3 replies and 120 reads give "3/120".
        /// </summary>
        public string ReplyAndReadCounts
        {
            get
            {
                string s = "";
                try
                {
                    s = string.Format("{0}/{1}", _replyCount, _readCount);
                }
                catch (Exception)
                {
                }
                return s;
            }
        }
        public string Board
        {
            get { return _board; }
            set
            {
                _board = value;
                this.NotifyPropertyChanged("Board");
            }
        }

        public ArticleThreadInfo()
        {
        }
        public ArticleThreadInfo(ArticleThreadInfo articleThreadInfo)
        {
            Copy(articleThreadInfo);
        }

        /// <summary>
        /// Board is not a parameter and stays null for entries built this way.
        /// </summary>
        public ArticleThreadInfo(string title, string link, string author, int read, int reply)
        {
            this.Title = title;
            this.Link = link;
            this.OriginalAuthor = author;
            this.ReadCount = read;
            this.ReplyCount = reply;
        }

        public void Copy(ArticleThreadInfo ati)
        {
            this.Title = ati.Title;
            this.Link = ati.Link;
            this.OriginalAuthor = ati.OriginalAuthor;
            this.ReadCount = ati.ReadCount;
            this.ReplyCount = ati.ReplyCount;
            this.Board = ati.Board;
        }

        /// <summary>
        /// Writes the fields directly, so no change notification is raised. Link and the counts
        /// stay as they are. Each call encodes again, so it has to be paired with exactly one
        /// DecodeTextProperties.
        /// </summary>
        public void EncodeTextProperties()
        {
            _title = StringUtilities.EncodeTo64(_title);
            _author = StringUtilities.EncodeTo64(_author);
            _board = StringUtilities.EncodeTo64(_board);
        }

        /// <summary>
        /// Reverses EncodeTextProperties on the same three fields, also without notifications.
        /// </summary>
        public void DecodeTextProperties()
        {
            _title = StringUtilities.DecodeFrom64(_title);
            _author = StringUtilities.DecodeFrom64(_author);
            _board = StringUtilities.DecodeFrom64(_board);
        }
    }
}
