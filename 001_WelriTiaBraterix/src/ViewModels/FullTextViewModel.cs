/*
 * Splits a long text into screen-sized pages and returns any page's substring by index. A caller
 * assigns Text, then calls LoadData with a callback. ProcessText builds an off-screen TextBlock
 * styled from the article-body settings, and BreakPages measures one page per dispatcher callback,
 * appending (start, length) pairs to PageCursors. The callback receives the page count every fifth
 * page, and once more with true when the text runs out. GetPageContent then cuts pages out of Text
 * using those pairs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

using Microsoft.Phone.Info;

using WelriTia.Utility;
using WelriTia.Braterix.Utility;


namespace WelriTia.Braterix.ViewModels
{
    //长帖  全文式

    public class FullTextViewModel : PageViewModelBase
    {
        private static FullTextViewModel _instance;
        /// <summary>
        /// Built on the first read if none exists; assigning null makes the next read create a
        /// fresh, empty instance.
        /// </summary>
        public static FullTextViewModel SharedInstance
        {
            get
            {
                if (_instance == null) _instance = new FullTextViewModel();
                return _instance;
            }

            set { _instance = value; }
        }

        private bool isDataLoaded;

        //存储每一页的括起点(CursorBegin 和 CursorEnd)
        private List<KeyValuePair<int, int>> PageCursors { get; set; }

        private LongArticlePaginationCallBack paginationCallBack;//用于告诉UI分页结束

        /// <summary>
        /// Set by the Text setter and cleared by LoadData, so paging runs once per assignment, even
        /// when the same string is assigned again.
        /// </summary>
        private bool newTextAssigned; //标识Text的内容是否被重新赋值了

        private string text; //全部文本内容
        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
                newTextAssigned = true;
            }
        }

        /// <summary>
        /// Counts only the pages measured so far, so the total grows while paging is still queued.
        /// </summary>
        public int TotalPages
        {
            get
            {
                return this.PageCursors.Count;
            }
        }

        public int CurPageIndex { get; set; }

        public FullTextViewModel()
        {
            isDataLoaded = false;

            this.PageCursors = new List<KeyValuePair<int, int>>();
        }

        //加载数据，需要确保【Text】属性被赋值
        public void LoadData(LongArticlePaginationCallBack callBack)
        {
            // Without a fresh Text assignment this call does nothing, and the new callback is not
            // stored either.
            if (newTextAssigned)
            {
                this.paginationCallBack = callBack;
                ProcessText();

                newTextAssigned = false;
            }
        }

        //根据页码来获取该页的内容。
        public string GetPageContent(int pageIndex)
        {
            string strPageContent = "";
            try
            {
                int startIndex = 0;
                int range = 0;
                // A positive index past the measured pages leaves start and length at 0, which
                // yields "" and still sets CurPageIndex. A negative index throws in the list
                // indexer, so the catch returns "" and CurPageIndex stays unchanged.
                if (this.PageCursors.Count > pageIndex)
                {
                    KeyValuePair<int, int> kv = this.PageCursors[pageIndex];
                    startIndex = kv.Key;
                    range = kv.Value;
                }
                strPageContent = this.Text.Substring(startIndex, range);
                this.CurPageIndex = pageIndex;
            }
            catch (Exception ex)
            {

            }
            return strPageContent;
        }

        private void ProcessText()
        {
            //测量出一页来有多少字，需要考虑字体大小
            TextBlock textBlock = new TextBlock();
            // A page is this 450 width by the 680 height in BreakPages, measured with the
            // ArticleBodyFont size.
            textBlock.Width = 450; //页面宽度
            textBlock.FontSize = (double)Application.Current.Resources["ArticleBodyFont"];
            if (SettingManager.FontFamily == MyFontFamily.Default)
            {
                textBlock.Language = System.Windows.Markup.XmlLanguage.GetLanguage("zh-CN");
            }
            textBlock.TextWrapping = TextWrapping.Wrap;
            textBlock.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            // Medium spacing uses ArticleBodyLineHeight and any other setting uses 5 less;
            // BlockLineHeight makes every line exactly that tall.
            textBlock.LineHeight = (SettingManager.LineSpace == MyLineSpace.Medium) ? (double)Application.Current.Resources["ArticleBodyLineHeight"] : (double)Application.Current.Resources["ArticleBodyLineHeight"] - 5;
            int startIndex = 0;
            // A new list, so a chain still queued for the previous text stops instead of adding to it.
            this.PageCursors = new List<KeyValuePair<int, int>>();

            BreakPages(startIndex, textBlock);
            isDataLoaded = true;
        }

        private void BreakPages(int startIndex, TextBlock textBlock)
        {
            double pageHeight = 680;
            List<KeyValuePair<int, int>> pageCursors = this.PageCursors;

            // Each page is measured in its own queued UI-thread callback, which then queues the
            // next page, so paging proceeds between other UI work rather than blocking it.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (pageCursors != this.PageCursors) return; // a newer text is being paged
                //测量该页应有的文本内容
                int pageRange = FullTextViewModel.GetPageRange(textBlock, pageHeight, this.text, startIndex);
                this.PageCursors.Add(new KeyValuePair<int, int>(startIndex, pageRange));
                startIndex += pageRange;

                double used = (Int64)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage") / 1024 / 1024;
                Logger.Log("Memory Used: " + used);

                // With 12 pages in total, the callback fires with false at 5 and at 10, then with
                // (12, true) after the last page.
                if ((this.PageCursors.Count > 0) && (this.PageCursors.Count % 5 == 0) && this.paginationCallBack != null)
                {
                    //触发该事件，告诉UI层可以分页了
                    this.paginationCallBack(this.PageCursors.Count, false);
                }

                if (startIndex < this.text.Length)
                {
                    BreakPages(startIndex, textBlock);
                }
                else if (this.paginationCallBack != null)
                {
                    //分页都完成了之后，再触发该事件
                    this.paginationCallBack(this.PageCursors.Count, true);
                }                
            });

        }

        /// <summary>
        /// Counts the characters from startIndex that fill pageHeight. First it grows a prefix 400
        /// characters at a time until it is at least pageHeight tall or reaches the text's end.
        /// Then it narrows that length with a binary search that moves its bounds by 5.
        /// </summary>
        public static int GetPageRange(TextBlock textBlock, double pageHeight, string text, int startIndex)//测量一个页面应该有多少个文字的空间
        {
            int range = text.Length;

            //先假设这一屏能显示的内容
            int guessRange = 0;

            double size = 0;
            while ((size < pageHeight) && (guessRange < (range - startIndex)))
            {
                guessRange += 400;
                if (guessRange > (range - startIndex))
                {
                    guessRange = (range - startIndex);
                }
                textBlock.Text = text.Substring(startIndex, guessRange);
                size = textBlock.ActualHeight; //有时候这个长度会大于pageHeight
            }

            //二分查找方式找出pageHeight约等于textBlock.ActualHeight时候的字符个数。
            int tRange = guessRange;
            int h = 0;
            while (h <= tRange)
            {
                int middle = (tRange + h) / 2;
                textBlock.Text = text.Substring(startIndex, middle);
                size = textBlock.ActualHeight;
                if (size == pageHeight)
                {
                    guessRange = middle;
                    break;
                }
                else if (size > pageHeight)
                {
                    tRange = middle - 5;
                    guessRange = tRange;
                }
                else if (size < pageHeight)
                {
                    //规避无限循环。。否则容易导致内存溢出。。
                    h = middle + 5;
                }
            }

            return guessRange;
        }
    }

}
