/*
 * Shows candidate strings for a text box and writes the chosen one over a saved selection range.
 * UpdateCharacters fills the list with one entry per candidate plus a trailing "..." entry, and
 * records the selection start and length that a later pick replaces, so it has to run before a
 * pick can insert anything. Picking the trailing entry asks ChineseIME for more candidates instead
 * of inserting text. The switch button flips the chineseInput flag that ChineseInputEnabled also
 * reads and writes, and swaps the button's icon to match.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelriTia.Utility;
using System.Collections.Generic;

namespace WelriTia.Braterix.Control
{
    public partial class ChineseIMEBar : UserControl
    {
        private TextBox textBox;
        /// <summary>
        /// Range captured by UpdateCharacters; charList_SelectionChanged replaces exactly this
        /// range in the text box with the picked text.
        /// </summary>
        private int textBoxSelStart;
        private int textBoxSelLength;
        private bool chineseInput;

        public bool ChineseInputEnabled
        {
            get { return chineseInput; }
            set { chineseInput = value; }
        }

        public ChineseIMEBar(TextBox textBox)
        {
            InitializeComponent();

            this.textBox = textBox;
        }

        /// <summary>
        /// This is used in the input mode
        /// </summary>
        /// <param name="chars"></param>
        public void UpdateCharacters(List<string> chars, int textBoxSelStart, int textBoxSelLength)
        {
            charList.Items.Clear();
            foreach (string ch in chars)
            {
                TextBlock text = new TextBlock();
                text.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x71, 0xBE, 0xE2));
                text.FontSize = 30.0;
                text.Margin = new Thickness(15, 0, 15, 0);
                text.Text = ch;
                charList.Items.Add(text);
            }
            // The "..." entry is appended even when chars is empty, so the list always ends with
            // it and the selection handler treats the last index as a request for more candidates.
            TextBlock end = new TextBlock();
            end.Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0x71, 0xBE, 0xE2));
            end.FontSize = 30.0;
            end.Margin = new Thickness(20, 0, 15, 0);
            end.Text = "...";
            charList.Items.Add(end);

            this.textBoxSelStart = textBoxSelStart;
            this.textBoxSelLength = textBoxSelLength;

            // Items[0] always exists here because the "..." entry was just added.
            charList.ScrollIntoView(charList.Items[0]);
        }

        public void ClearCharacters()
        {
            charList.Items.Clear();
        }

        private void inputSwitchBtn_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Logger.Log("Switch input ");
            chineseInput = !chineseInput;
            if (chineseInput)
                inputSwitchBtn.Source = new BitmapImage(new Uri("/Resources/cn.png", System.UriKind.Relative));
            else
                inputSwitchBtn.Source = new BitmapImage(new Uri("/Resources/en.png", System.UriKind.Relative));

            ChineseIME.ResetPinyinBar();
            ChineseIME.KeepInputBar = true;
            textBox.Focus();
        }

        private void charList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = charList.SelectedIndex;
            // Index -1 also arrives when this handler resets SelectedIndex further down, so that
            // second call stops here.
            if (index == -1 || index >= charList.Items.Count)
                return;
            Logger.Log("Selected");
            // Count above 2 means at least two candidates before "..."; with one candidate plus
            // "...", picking "..." inserts nothing and only clears the selection.
            if (index == charList.Items.Count - 1 && charList.Items.Count > 2)
            {
                ChineseIME.QueryAdditionalPinyin();
            }
            else if (index != charList.Items.Count - 1)
            {
                TextBlock tb = charList.Items[index] as TextBlock;
                if (tb != null)
                {
                    // Example: saved start 5 and length 3, pick "你好": characters 5 to 7 are
                    // replaced, then the caret is put at 7 with nothing selected.
                    textBox.SelectionStart = textBoxSelStart;
                    textBox.SelectionLength = textBoxSelLength;
                    textBox.SelectedText = tb.Text;
                    textBox.SelectionLength = 0;
                    textBox.SelectionStart = textBoxSelStart + tb.Text.Length;
                    ChineseIME.ResetPinyinBar();
                }
            }

            // Clearing the selection lets the same entry be picked again; it raises this handler
            // once more with index -1.
            charList.SelectedIndex = -1;

            ChineseIME.KeepInputBar = true;
            textBox.Focus();
        }
    }
}
