/*
 * Holds one page of a thread's posts with its page numbers and navigation links, and fills the
 * bound post list gradually instead of all at once. Update copies the page data from a freshly
 * parsed thread. It then starts a System.Threading.Timer that takes that parsed thread as its
 * state and moves its posts, one per tick, into ArticleList through the UI dispatcher. Each
 * timer's hash code, stored as text on both this object and the source, serves as its id, so ticks
 * from a replaced or disposed timer see a mismatch and return. The thread passed to Update is
 * drained by this process, and its ArticleList ends up empty.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using System.Threading;
using ImageTools;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;

namespace WelriTia.Braterix.Models
{
    public class ArticleThread : ArticleThreadInfo
    {
        // Members
        private Timer deferredUpdateTimer;
        /// <summary>
        /// Id of the timer now feeding this list. The same value is written onto the source thread,
        /// and ClearArticleListInUIThread sets it to null so that adds already queued on the UI
        /// thread are dropped.
        /// </summary>
        private string deferredupdateTimerHashCode;
        /// <summary>
        /// Backing value for PageNumInfo, used only outside FullThread mode.
        /// </summary>
        private string _pageNumInfo;

        // Properties
        public ObservableCollection<Article> ArticleList { get; set; }

        public int TotalPages { get; set; } // 总页数
        public int CurPageNumber { get; set; } // 当前页数
        public int TotalTextLength { get; set; } // 付表当前页的总字数，用于计算图片的相对大小
        public ArticleBrowseMode BrowsingMode { get; set; } // 当前解析文档的来源，用于和当前得到的结果的模式比较，防止出错

        /// <summary>
        /// In FullThread mode the text is built from the page numbers, so page 3 of 12 gives "3/12"
        /// and any value set is ignored. In other modes the stored value, initially empty, is
        /// returned.
        /// </summary>
        public string PageNumInfo
        {
            get
            {
                if (BrowsingMode == ArticleBrowseMode.FullThread)
                {
                    // 天涯采用Http1.1协议中的Chunk方式传送，可以边收边看，所以总页数有可能还不是最大的那个数字
                    string pageNumInfo = string.Format("{0}/{1}", CurPageNumber, TotalPages);

                    return pageNumInfo;
                }
                else
                {
                    return _pageNumInfo;
                }
            }

            set
            {
                _pageNumInfo = value;
            }
        }

        public string LinkToReadOriginalAuthorOnly { get; set; } // 只看楼主的链接
        public string LinkToReadAllReplies { get; set; } // 查看所有回复
        public string LinkToReadNewestReply { get; set; }// 查看最新回复

        public string FirstPageLink { get; set; }
        public string LastPageLink { get; set; }
        public string PrevPageLink { get; set; }
        public string NextPageLink { get; set; }
        public string JumpToPageLink { get; set; }
        public string LinkToBookMark { get; set; }

        // Constructor
        public ArticleThread()
        {
            ArticleList = new ObservableCollection<Article>();
            _pageNumInfo = "";
        }

        // Methods
        public void Copy(ArticleThread at)
        {
            // Fills this list with the same Article objects as the source, then copies the page
            // numbers and the links below, and finally the base-class fields.
            ArticleList.Clear();
            foreach (Article a in at.ArticleList)
            {
                ArticleList.Add(a);
            }
            this.TotalPages = at.TotalPages;
            this.CurPageNumber = at.CurPageNumber;
            this.LinkToReadNewestReply = at.LinkToReadNewestReply;
            this.LinkToReadOriginalAuthorOnly = at.LinkToReadOriginalAuthorOnly;
            this.FirstPageLink = at.FirstPageLink;
            this.LastPageLink = at.LastPageLink;
            this.PrevPageLink = at.PrevPageLink;
            this.NextPageLink = at.NextPageLink;
            this.JumpToPageLink = at.JumpToPageLink;

            // The cast selects the ArticleThreadInfo overload rather than calling this method
            // again.
            this.Copy((ArticleThreadInfo)at);
        }

        public void ClearArticleListInUIThread()
        {
            // The clear is queued to the UI thread, but the timer is disposed at once and its id
            // dropped, so no new post is added after this call returns.
            Deployment.Current.Dispatcher.BeginInvoke(() => ArticleList.Clear());
            DisposeTimer();
            deferredupdateTimerHashCode = null;
        }

        public void Update(ArticleThread at)
        {
            // 清除当前显示，然后准备添加新内容
            DisposeTimer();
            // The old timer was disposed just before this, so it cannot add posts from an earlier
            // page after the clear.
            Logger.Log("Clear article list");
            ArticleList.Clear();
            // This must run before the timer starts, because the timer removes posts from
            // at.ArticleList. For example, posts of 200, 500 and 1000 characters give 1700.
            TotalTextLength = GetTotalTextLength(at.ArticleList); //计算总字数

            // 延迟显示新的文章列表，否则新显示内容的速度，以及切换页面，第一次将跳转到后面的某一页
            DeferredUpdateArticleList(at);
            TotalPages = at.TotalPages;
            CurPageNumber = at.CurPageNumber;
            ReadCount = at.ReadCount;
            ReplyCount = at.ReplyCount;
            // Raised once with the new page numbers and again below after BrowsingMode and
            // PageNumInfo change, since the getter depends on both.
            NotifyPropertyChanged("PageNumInfo");
            FirstPageLink = at.FirstPageLink;
            LastPageLink = at.LastPageLink;
            PrevPageLink = at.PrevPageLink;
            NextPageLink = at.NextPageLink;
            JumpToPageLink = at.JumpToPageLink;
            LinkToReadNewestReply = at.LinkToReadNewestReply;
            LinkToReadOriginalAuthorOnly = at.LinkToReadOriginalAuthorOnly;
            BrowsingMode = at.BrowsingMode;
            PageNumInfo = at.PageNumInfo;
            NotifyPropertyChanged("PageNumInfo");

            LinkToReadAllReplies = at.LinkToReadAllReplies;
            LinkToBookMark = at.LinkToBookMark;
        }

        public void EncodeTextProperties()
        {
            foreach (Article art in ArticleList)
            {
                art.EncodeTextProperties();
            }
        }

        public void DecodeTextProperties()
        {
            foreach (Article art in ArticleList)
            {
                art.DecodeTextProperties();
            }
        }




        /// <summary>
        /// 获取板块中所有帖子的总字数
        /// </summary>
        /// <param name="articles"></param>
        /// <returns></returns>
        private int GetTotalTextLength(ObservableCollection<Article> articles)
        {
            // Sums Content.Length over all posts; a null or empty collection gives 0.
            int textLength = 0;
            if (articles != null && articles.Count > 0)
            {
                foreach (Article art in articles)
                {
                    textLength += art.Content.Length;
                }
            }
            return textLength;
        }

        private void DeferredUpdateArticleList(ArticleThread at)
        {
            int ms = 100; // 设置为100ms比较合适，如果用内向其他出现崩溃情况，请尝试增大这个值

            //用定时器在10ms之后开始显示，间隔时间为50~100ms，如果小于这个范围，当手机处于空闲状态时，将导致界面问题.
            // 注意：timer指向的函数回调结束后该timer对象会被释放，所以必须循环调用传入的callback方法
            deferredUpdateTimer = new Timer(new TimerCallback(DeferredTimerCallback), at, 10, ms); //开始的时候快一些，这样第一个Article可以最快显示出来
            // The id is set only after the timer starts. A tick that arrives first finds the
            // source id null and returns, and the next 100 ms period takes over.
            at.deferredupdateTimerHashCode = deferredUpdateTimer.GetHashCode().ToString();  //确保一个Timer持续不断的更新完所有内容，所以每个Timer分配了唯一的ID。其他ID在chek的时候跳出回调。
            deferredupdateTimerHashCode = at.deferredupdateTimerHashCode;
            Logger.Log("Create deferred update timer,{0}", deferredUpdateTimer.GetHashCode());
        }
        /// <summary>
        /// Runs on a thread-pool thread at each tick and moves at most one post.
        /// </summary>
        private void DeferredTimerCallback(object state)
        {
            ArticleThread at;
            int contentLength;
            int nextMs;
            try
            {
                at = state as ArticleThread;
                // Runs off the UI thread; once the source list is empty the timer is stopped, so
                // the last tick only disposes, and only the timer that fed this source.
                if (at.ArticleList == null || at.ArticleList.Count == 0)
                {
                    if (at.deferredupdateTimerHashCode == deferredupdateTimerHashCode) DisposeTimer();
                    return;
                }

                // A disposed timer is compared as "null". The tick stops if the source has no id,
                // or if its id no longer names the current timer because a newer Update replaced
                // it.
                String timerId = deferredUpdateTimer == null ? "null" : deferredUpdateTimer.GetHashCode().ToString();
                if (at.deferredupdateTimerHashCode == null || (at.deferredupdateTimerHashCode != null && at.deferredupdateTimerHashCode != timerId))
                {
                    return;
                }

                // The post is captured before it is removed. Its add is queued to the UI thread,
                // while its removal from the source happens here at once.
                Article firstArt = at.ArticleList[0];
                contentLength = firstArt.Content.Length;
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        // 开启后台Timer线程，有可能导致较为严重的问题,所以在UI线程中再做一次判断
                        if (this.deferredupdateTimerHashCode == timerId)
                        {
                            firstArt.TotalTextLengthInCurrentPage = this.TotalTextLength;
                            this.ArticleList.Add(firstArt);
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
                at.ArticleList.RemoveAt(0);

                // The next interval follows the length of the post just queued, using integer
                // division. 1500 characters give 100 + 150 = 250 ms, 300 give 50 raised to 100,
                // and 4000 give 666 cut to 500. When no post is left the period stays unchanged,
                // and the next tick disposes the timer.
                if (at.ArticleList.Count > 0)
                {
                    // 显示的速度应该和文章的长度有关: (content.length - 600) / 6(ms)
                    // 最小100ms
                    // 最大500ms
                    nextMs = 100 + (contentLength - 600) / 6;
                    nextMs = Math.Min(500, nextMs);
                    nextMs = Math.Max(100, nextMs);
                    this.deferredUpdateTimer.Change(nextMs, nextMs);
                }
            }
            catch (Exception)
            {
                // Any failure in a tick stops the feed, and posts not yet moved stay in the
                // source.
                DisposeTimer();
            }
        }

        /// <summary>
        /// Disposes and drops the current timer if there is one. It does nothing when none is set,
        /// and it swallows exceptions from Dispose.
        /// </summary>
        private void DisposeTimer()
        {
            try
            {
                if (deferredUpdateTimer != null)
                {
                    Logger.Log("Dispose deferred update timer, {0}", deferredUpdateTimer.GetHashCode());
                    deferredUpdateTimer.Dispose();
                    deferredUpdateTimer = null;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
