/*
 * Offers Chinese input for a TextBox through one popup candidate bar. All state is static, so
 * there is at most one bar and one pinyin span at a time. Focus opens the popup and hooks the
 * box's key-down events. Each letter or backspace rebuilds the pinyin from the text between the
 * span start and the caret, then queues a remote lookup and cancels the one before it. The lookup
 * callback pulls quoted candidates out of the response and hands them to the bar on the UI thread.
 * Other keys, lost focus or unloading reset the span, and the last two also close the bar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using WelriTia.Utility;


using System.Windows.Documents;



namespace WelriTia.Braterix.Control
{
    public class ChineseIME
    {
        /// <summary>
        /// Held while the bar is built and while the dispatched delegates clear or fill it.
        /// </summary>
        static private object syncObject = new object();
        /// <summary>
        /// The lookup currently queued, if any. It is cancelled before a new one is queued and set
        /// to null once a response has been parsed.
        /// </summary>
        private static WebRequestHelper webRequest = null;

        
        /// <summary>
        /// The open popup, or null when no bar is shown. ShowInputBar refuses to make a second one,
        /// and ClosePopup sets this back to null.
        /// </summary>
        private static Popup _popup = null;

              

        /// <summary>
        /// Text index where the current pinyin starts, or -1 when no pinyin is being typed. The
        /// first letter after a reset sets it.
        /// </summary>
        private static int PinyinStartIndex = -1;
        /// <summary>
        /// Length of the pinyin last sent for lookup, passed to the bar together with its
        /// candidates; -1 after a reset.
        /// </summary>
        private static int PinyinLength = -1;
        private static string Pinyin;
        /// <summary>
        /// Paging state for QueryAdditionalPinyin. The offset grows by 20 for each further page of
        /// the same pinyin, and a new pinyin sets it back to 0.
        /// </summary>
        private static int offset = 0;
        private static int count = 20;

        /// <summary>
        /// Set to true to keep the bar open through the next lost focus. OnLostFocus reads it once
        /// and then sets it back to false.
        /// </summary>
        public static bool KeepInputBar = false;


        /// <summary>
        /// Show input bar
        /// </summary>
        /// <param name="textBox"></param>
        public static void ShowInputBar(TextBox textBox)
        {

            try
            {
                if (_popup != null)
                {
                    return;
                }             

                _popup = new Popup();
                _popup.Height = 60;
                // Building the bar also hooks the box's key-down and unload events.
                _popup.Child = CreateIMEBar(textBox);
                _popup.VerticalOffset = 340;
                _popup.HorizontalOffset = 0;
                _popup.IsOpen = true;              
            }
            catch (Exception)
            {
            }

        }


        public static void DismissInputBar()
        {
            // The reset comes first, so a pending lookup is cancelled before the popup it would
            // fill goes away.
            ResetPinyinBar();
            ClosePopup();
        }

        public static void OnGotFocus(TextBox textBox)
        {
            if (Utility.SettingManager.EnableChineseIME)
            {
                ShowInputBar(textBox);
            }
        }
        public static void OnLostFocus(TextBox textBox)
        {
            // A tap on the bar takes the focus first; the bar then sets KeepInputBar and gives the
            // focus back, so the bar is closed only after that tap has been handled.
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                if (!KeepInputBar)
                {
                    DismissInputBar();
                }
                KeepInputBar = false;
            });
        }


        public static void ResetPinyinBar()
        {
            PinyinStartIndex = -1;
            PinyinLength = -1;
            Pinyin = null;
            ChineseIME.offset = 0;
            // A lookup still in flight would fill the bar again with candidates for the old pinyin.
            if (webRequest != null)
            {
                webRequest.Cancel();
            }

            // The bar is cleared through the dispatcher, under the same lock the lookup callback
            // holds to fill it, so a clear and a fill run one after the other.
            Deployment.Current.Dispatcher.BeginInvoke(delegate
            {
                lock (syncObject)
                {
                    ChineseIMEBar pbar = GetIMEBar();
                    if (pbar != null)
                    {
                        pbar.ClearCharacters();
                    }
                }
            });
        }

        public static void QueryAdditionalPinyin()
        {
            // Does nothing until a pinyin has been looked up. Example: after two calls for one
            // pinyin, requests have gone out with offsets 20 and 40, and offset holds 40.
            if (!string.IsNullOrEmpty(Pinyin))
            {
                QueryPinyin(Pinyin, offset + 20, count);
                ChineseIME.offset += 20;
            }
        }

        static void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are ignored unless the bar is open and has Chinese input switched on.
            ChineseIMEBar pbar = GetIMEBar();
            if (pbar == null || !pbar.ChineseInputEnabled)
            {
                return;
            }


            TextBox txtbox = sender as TextBox;
            string pinyin = "";
            Logger.Log("OnKeyDown " + (sender as TextBox).SelectionStart.ToString() + ", key=" + e.Key);
            // KeyDown comes before the key changes the text, so curPos is the caret position
            // before this key.
            int curPos = txtbox.SelectionStart;

            if (e.Key >= Key.A && e.Key <= Key.Z)
            {
                // The first letter after a reset marks where the pinyin begins.
                if (PinyinStartIndex == -1)
                {
                    PinyinStartIndex = txtbox.SelectionStart;
                }

                //get pinyin
                txtbox.SelectionStart = PinyinStartIndex;
                // The typed span plus the pressed letter makes the new pinyin. Example: with start
                // 5 and the caret at 7 after typing n and i, key H gives ni + h = nih.
                txtbox.SelectionLength = curPos - PinyinStartIndex;
                pinyin = txtbox.SelectedText + e.Key.ToString().ToLower();
                // The caret is put back with nothing selected, so the letter is still inserted at
                // curPos and replaces nothing.
                txtbox.SelectionStart = curPos;
                txtbox.SelectionLength = 0;

                Logger.Log("Pyinin=" + pinyin);

                ChineseIME.QueryPinyin(pinyin);
            }
            else if (e.Key == Key.Back)
            {
                // Deleting the only pinyin letter ends the pinyin. Example: start 5 with the caret
                // at 6 means only one letter is left.
                if (curPos <= PinyinStartIndex + 1)
                {
                    ResetPinyinBar();
                }
                else if (PinyinStartIndex > -1)
                {
                    //get pinyin
                    txtbox.SelectionStart = PinyinStartIndex;
                    // On backspace the span is taken one character shorter, since the character
                    // being deleted is still in the text at this point.
                    txtbox.SelectionLength = curPos - PinyinStartIndex - 1;
                    pinyin = txtbox.SelectedText;
                    txtbox.SelectionStart = curPos;
                    txtbox.SelectionLength = 0;

                    Logger.Log("Pyinin=" + pinyin);

                    ChineseIME.QueryPinyin(pinyin);
                }
            }
            else
            {
                // Any key other than a letter or backspace ends the pinyin and empties the bar.
                ResetPinyinBar();
            }
        }

        private static void QueryPinyin(string pinyin)
        {
            // A new pinyin starts paging again from the first page.
            ChineseIME.Pinyin = pinyin;
            ChineseIME.offset = 0;
            ChineseIME.count = 20;

            QueryPinyin(pinyin, 0, 20);
        }

        private static void QueryPinyin(string pinyin, int offset, int count)
        {
            try
            {
                // The length is stored even for an empty pinyin, which then queues no request.
                PinyinLength = pinyin.Length;
                if (pinyin.Length == 0)
                {
                    return;
                }

                string url = "http://olime.baidu.com/py";
                url += "?py=" + pinyin;
                url += "&rn=" + offset.ToString();
                url += "&pn=" + count.ToString(); ;

                HttpRequestData requestData = new HttpRequestData(url);
                requestData.AllowRedirect = false;

                // Only the newest lookup may fill the bar, so an older one still running is
                // cancelled.
                if (webRequest != null)
                {
                    webRequest.Cancel();
                }

                // Queued at high priority; PinyinQueryCallback handles the response.
                webRequest = WebRequestManager.Instance.QueueRequest(PinyinQueryCallback, requestData, WebRequestPriority.High);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callback method for the pinyin candidate lookup.
        /// </summary>
        /// <param name="request">The request object.</param>
        private static void PinyinQueryCallback(WebRequestHelper request)
        {
            // A missing response shows a message box and leaves the bar as it was.
            if (request.ResponseData.Response == null)
            {
                Utilities.ShowMessage(" ", "网络连接失败", "确认");
                return;
            }

            try
            {
                Logger.Log("Data downloaded, converting GB2312 to Unicode...");
                byte[] inputBytes = request.ResponseData.Response.ToArray();
                // The response bytes are decoded with the GBK reader before the text is searched.
                string s1 = GBKEncoding.GBKEncoder.Read(inputBytes, 0, inputBytes.Length);

                List<string> characters = new List<string>(20);

                // Collect every quoted candidate in the response.
                int StartIndex = 0;
                int EndIndex = 0;

                // Each pass takes the text between one quote and the next as a candidate, then
                // continues after the closing quote. Example: the text a"x"b"y"c yields x and y. A
                // quote without a partner ends the loop.
                while ((StartIndex = s1.IndexOf("\"", StartIndex)) != -1)
                {
                    EndIndex = s1.IndexOf("\"", StartIndex + 1);
                    if (EndIndex == -1)
                    {
                        break;
                    }

                    string character = s1.Substring(StartIndex + 1, EndIndex - StartIndex - 1);
                    characters.Add(character);

                    //Next search
                    StartIndex = EndIndex + 1;
                }

                
                // The bar is a UI element, so the list is handed over on the dispatcher under
                // syncObject, together with the span start and length.
                Deployment.Current.Dispatcher.BeginInvoke(delegate
                {
                    lock (syncObject)
                    {
                        ChineseIMEBar pbar = GetIMEBar();
                        if (pbar != null)
                        {
                            pbar.UpdateCharacters(characters, PinyinStartIndex, PinyinLength);
                        }
                    }
                });


                // Clearing the reference marks that no lookup is pending.
                webRequest = null;
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Returns null when no popup is open or when its child is not a bar.
        /// </summary>
        private static ChineseIMEBar GetIMEBar()
        {
            ChineseIMEBar pbar = null;

            if (_popup != null)
            {
                pbar = _popup.Child as ChineseIMEBar;
            }

            return pbar;
        }

        private static void ClosePopup()
        {
            if (_popup != null)
            {
                _popup.IsOpen = false;
                _popup.Child = null; //important for avoid multiple popup in phone
                _popup = null;
            }
        }

        private static ChineseIMEBar CreateIMEBar(System.Windows.Controls.TextBox textBox)
        {
            lock (syncObject)
            {
                ChineseIMEBar bar = new ChineseIMEBar(textBox);
                // Registered with handledEventsToo set to true, so keys reach the handler even
                // when the TextBox itself has already handled them.
                textBox.AddHandler(System.Windows.UIElement.KeyDownEvent, new KeyEventHandler(OnTextBoxKeyDown), true);

                // Unloading the box resets and closes the bar.
                textBox.Unloaded += new RoutedEventHandler(textBox_Unloaded);

                return bar;
            }
        }

        static void textBox_Unloaded(object sender, RoutedEventArgs e)
        {
            DismissInputBar();
        }
    }
}
