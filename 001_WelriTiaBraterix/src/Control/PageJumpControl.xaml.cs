/*
 * Shows a popup page-jump dialog over the current phone page and reports the result through
 * onJumpToEvent. Show saves and hides the host page's application bar, sizes the backdrop, fills
 * in the page numbers and hooks the page's hardware back key. Close undoes each of those steps, so
 * Show must run before Close for the saved bar visibility to mean anything. Both buttons close the
 * dialog first and then raise the event: the jump button passes the parsed page number and the
 * cancel button passes -1. Exceptions in each method are caught and dropped.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Shell;
using WelriTia.Utility;

namespace WelriTia.Braterix.Control
{   
    public partial class PageJumpControl : UserControl
    {
        /// <summary>
        /// Subscribers receive the page number the user typed, or -1 when the dialog was cancelled.
        /// </summary>
        public delegate void OnJumpingToPage(object sender, int pageNumber);

        /// <summary>
        /// Subtracted from the backdrop height in Show when the system tray is visible and fully
        /// opaque.
        /// </summary>
        private static double SystemTrayHeight = 32;

        /// <summary>
        /// A change calls OnCurPageNumberChanged, which rewrites the page label; the callback runs
        /// only when the new value differs from the old one.
        /// </summary>
        public static readonly DependencyProperty CurPageNumberProperty = DependencyProperty.Register("CurPageNumber", typeof(int), typeof(PageJumpControl), new PropertyMetadata(new PropertyChangedCallback(OnCurPageNumberChanged)));
        
        public static readonly DependencyProperty TotalPageNumberProperty = DependencyProperty.Register("TotalPageNumber", typeof(int), typeof(PageJumpControl), new PropertyMetadata(new PropertyChangedCallback(OnTotalPageNumberChanged)));

        // 跳转前所在的页面的AppBar是否可见
        private bool isAppBarVisible;

        public int CurPageNumber
        {
            get
            {
                return (int)GetValue(CurPageNumberProperty);
            }
            set
            {
                SetValue(CurPageNumberProperty, value);
            }
        }

        public int TotalPageNumber
        {
            get
            {
                return (int)GetValue(TotalPageNumberProperty);
            }
            set
            {
                SetValue(TotalPageNumberProperty, value);
            }
        }

        /// <summary>
        /// True while the popup is open; Close sets it to false.
        /// </summary>
        public bool isVisible
        {
            get { return popControl.IsOpen; }
        }

        public event OnJumpingToPage onJumpToEvent;

        public PageJumpControl()
        {
            InitializeComponent();
        }

        public void Show(int curPage, int totalPage)
        {
            try
            {
                PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;

                PhoneApplicationPage currentPage = rootFrame.Content as PhoneApplicationPage;

                // Remembered so Close can put the bar back to this state instead of always showing
                // it.
                this.isAppBarVisible = currentPage.ApplicationBar.IsVisible;

                currentPage.ApplicationBar.IsVisible = false;

                // With the tray visible at Opacity 1, the backdrop is SCREEN_HEIGHT minus 32; in
                // every other case it uses the full screen height.
                theBack.Height = (SystemTray.IsVisible && SystemTray.Opacity == 1) ? Constants.SCREEN_HEIGHT - SystemTrayHeight : Constants.SCREEN_HEIGHT;

                // Each assignment refreshes the label, so 3 and 10 give "页 (3/10)".
                CurPageNumber = curPage;
                TotalPageNumber = totalPage;

                popControl.IsOpen = true;

                this.Visibility = Visibility.Visible;

                if (currentPage != null)
                {
                    // While the dialog is open, the back key closes it instead of leaving the
                    // page; Close detaches this handler.
                    currentPage.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(currentPage_BackKeyPress);
                }
            }
            catch (Exception)
            {
            }
        }

        private void currentPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Cancelling keeps the user on the page, so only the dialog closes.
                e.Cancel = true;

                Close();
            }
            catch (Exception)
            {
            }
        }

        public void Close()
        {
            try
            {
                popControl.IsOpen = false;

                this.Visibility = Visibility.Collapsed;

                PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;

                PhoneApplicationPage currentPage = rootFrame.Content as PhoneApplicationPage;

                // Restores the visibility that Show captured.
                currentPage.ApplicationBar.IsVisible = this.isAppBarVisible;

                // A new delegate for the same instance and method compares equal, so this removes
                // the handler added in Show.
                currentPage.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(currentPage_BackKeyPress);
            }
            catch (Exception)
            {
            }
        }

        private void JumpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog closes before the input is checked, so invalid input leaves it closed
                // and shows a message instead.
                Close();

                if (onJumpToEvent != null)
                {
                    int i;

                    // Text that is not a number, or is out of range, fails here and no event is
                    // raised.
                    if (Int32.TryParse(pageNumInput.Text, out i))
                    {
                        int newPageNumber = Convert.ToInt32(pageNumInput.Text);

                        onJumpToEvent(this, newPageNumber);
                    }
                    else
                    {
                        Utilities.ShowMessage("提示", "页码输入错误", "确认");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();

                if (onJumpToEvent != null)
                {
                    // -1 tells subscribers that no jump was requested.
                    int newPageNumber = -1;

                    onJumpToEvent(this, newPageNumber);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both change handlers build the same text, so the label shows current over total
        /// whichever property changed.
        /// </summary>
        private void CurPageNumberChanged()
        {
            curPageLabel.Text = "页 (" + CurPageNumber.ToString() + "/" + TotalPageNumber.ToString() + ")";
        }

        private void TotalpageNumberChanged()
        {
            curPageLabel.Text = "页 (" + CurPageNumber.ToString() + "/" + TotalPageNumber.ToString() + ")";
        }

        private static void OnCurPageNumberChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((PageJumpControl)o).CurPageNumberChanged();
        }

        private static void OnTotalPageNumberChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((PageJumpControl)o).TotalpageNumberChanged();
        }

        private void pageNumInput_KeyDown(object sender, KeyEventArgs e)
        {
        }
    }
}
