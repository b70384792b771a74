/*
 * Shows a full text as pages in a popup, with paging work and page content coming from the shared
 * FullTextViewModel. Show hides the host page's app bar, resets the paging state and queues
 * LoadData with PaginationCallBack. That callback shows the requested page once enough pages exist
 * and sets the navigation buttons when paging ends. The buttons, horizontal flicks and the
 * page-jump control all read pages from the same view model. Previous and next hold the new text
 * in newText and start a slide storyboard, whose Completed handler puts that text in place. Close
 * undoes Show, including the back-key handler Show added.
 */
#pragma warning disable 1591

namespace WelriTia.Braterix.Control
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;
    using System.Windows.Media.Animation;
    using WelriTia.Braterix.Utility;
    using WelriTia.Braterix.ViewModels;
    using System.ComponentModel;

    public partial class FullTextControl : UserControl
    {
        /// <summary>
        /// Taken off the backdrop height while the system tray is visible and fully opaque; a
        /// screen height of 800 would give a backdrop of 768.
        /// </summary>
        private static double SystemTrayHeight = 32;

        /// <summary>
        /// Text of the page being moved to, held until the slide-out storyboard completes, so the
        /// old text stays on screen while it animates.
        /// </summary>
        private string newText;

        /// <summary>
        /// Zero-based page index passed to Show; it is shown once pagination has processed past it.
        /// </summary>
        private int initialPage = 0;

        /// <summary>
        /// Makes sure PaginationCallBack loads the initial page into the text block only once per
        /// Show, although the callback fires many times.
        /// </summary>
        private bool hasSetInitialPage = false;

        /// <summary>
        /// Last pan translation of the scroll viewer, saved on ManipulationCompleted and read by
        /// OnFlick to drop short swipes.
        /// </summary>
        private System.Windows.Point scrollViewTotalManipulationDelta;

        public string FullText
        {
            get { return (string)GetValue(FullTextProperty); }
            set { this.SetValue(FullTextProperty, value); }
        }

        public static readonly DependencyProperty FullTextProperty =
            DependencyProperty.Register("FullText", typeof(string), typeof(FullTextControl),
            new PropertyMetadata(OnFullTextPropertyChanged));

        public int CurPageNumber
        {
            get { return (int)GetValue(CurPageNumberProperty); }
            set { this.SetValue(CurPageNumberProperty, value); }
        }

        public static readonly DependencyProperty CurPageNumberProperty =
            DependencyProperty.Register("CurPageNumber", typeof(int), typeof(FullTextControl),
            new PropertyMetadata(OnCurPageNumberChanged));

        public int TotalPageNumber
        {
            get { return (int)GetValue(TotalPageNumberProperty); }
            set { this.SetValue(TotalPageNumberProperty, value); }
        }

        public static readonly DependencyProperty TotalPageNumberProperty =
            DependencyProperty.Register("TotalPageNumber", typeof(int), typeof(FullTextControl),
            new PropertyMetadata(OnTotalPageNumberChanged));

        /// <summary>
        /// Reports whether the popup is open, not the control's Visibility.
        /// </summary>
        public bool isVisible
        {
            get
            {
                return popControl.IsOpen;
            }
        }

        public FullTextControl()
        {
            InitializeComponent();
            Loaded += FullTextControl_Loaded;
        }

        /// <summary>
        /// Applies the user's font and line spacing from SettingManager; any line spacing other
        /// than Medium uses the resource line height minus 5.
        /// </summary>
        void FullTextControl_Loaded(object sender, RoutedEventArgs e)
        {
            var fontFamily = SettingManager.FontFamily == MyFontFamily.DengXian ? "DengXian" : "Segoe WP";
            this.textBlock1.FontFamily = new FontFamily(fontFamily);
            if (SettingManager.LineSpace == MyLineSpace.Medium)
                this.textBlock1.LineHeight = (double)Application.Current.Resources["ArticleBodyLineHeight"];
            else
                this.textBlock1.LineHeight = (double)Application.Current.Resources["ArticleBodyLineHeight"] - 5;
        }

        public void Show(int curPage)
        {
            try
            {
                // If the root visual is not a frame or the page has no app bar, the exception is
                // caught and the rest of Show, including opening the popup, does not run.
                var frame = Application.Current.RootVisual as PhoneApplicationFrame;
                var currentPage = frame.Content as PhoneApplicationPage;
                currentPage.ApplicationBar.IsVisible = false;

                this.theBack.Height = (SystemTray.IsVisible && SystemTray.Opacity == 1) ? Constants.SCREEN_HEIGHT - SystemTrayHeight : Constants.SCREEN_HEIGHT;
                // Cleared so text from an earlier Show is not seen while the new pagination runs.
                this.textBlock1.Text = "";
                this.initialPage = curPage;

                this.pageNumberBlock.Text = "正在分页 ...";
                this.hasSetInitialPage = false;
                
                // BeginInvoke queues LoadData behind the code below, so the popup opens and the
                // status text appears before paging work starts.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        FullTextViewModel.SharedInstance.LoadData(PaginationCallBack);
                    });

                popControl.IsOpen = true;
                this.Visibility = System.Windows.Visibility.Visible;
                // The matching unsubscribe is in Close.
                if (currentPage != null) // 当前页面响应返回按键
                    currentPage.BackKeyPress += currentPage_BackKeyPress;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Called repeatedly while paging runs. The requested page is shown once, on the first call
        /// whose processed count includes initialPage, so reading can start before paging ends.
        /// </summary>
        void PaginationCallBack(int curProcessedPages, bool finished)
        {
            // curProcessedPages is a count and initialPage an index, so page index 2 is shown once
            // the count reaches 3.
            if (curProcessedPages > this.initialPage && this.hasSetInitialPage == false)
            {
                this.textBlock1.Text = FullTextViewModel.SharedInstance.GetPageContent(this.initialPage);
                this.hasSetInitialPage = true;
            }

            if (!finished)
            {
                // Progress text shows the current page over the pages processed so far; with index
                // 0 and 5 pages done it begins "1/5".
                this.pageNumberBlock.Text = (FullTextViewModel.SharedInstance.CurPageIndex + 1).ToString() + "/" + curProcessedPages.ToString() + "  正在分页 ...， 已处理" + curProcessedPages.ToString() + "页";
            }
            else
            {
                this.pageNumberBlock.Text = (FullTextViewModel.SharedInstance.CurPageIndex + 1).ToString() + "/" + curProcessedPages.ToString();
                // Button states are set only when paging has finished, and UpdateAppBar then
                // replaces the counter text with its own format.
                this.UpdateAppBar(); // 更新
            }

            this.UpdateLayout();
        }

        public void Close()
        {
            try
            {
                // The popup and Visibility are set back to the state they had before Show.
                this.popControl.IsOpen = false;
                this.Visibility = System.Windows.Visibility.Collapsed;

                var frame = Application.Current.RootVisual as PhoneApplicationFrame;
                var currentPage = frame.Content as PhoneApplicationPage;
                currentPage.ApplicationBar.IsVisible = true;

                // Removes the handler Show added, so a later Show does not leave two of them.
                currentPage.BackKeyPress -= currentPage_BackKeyPress; // 反注册

            }
            catch (Exception)
            {
            }
            
        }

        void currentPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // While the jump control is visible this handler does nothing, so the back press
                // is not cancelled here; otherwise it is cancelled and only the popup closes.
                if (!this.pageJumpControl.isVisible)
                {
                    e.Cancel = true; // 优先处理页跳转，没的话再处理文件跳转
                    this.Close();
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
                this.Close();
            }
            catch (Exception)
            {
            }
        }
    

        private void FullTextChanged()
        {
        }

        private void CurPageNumberChanged()
        {

        }

        private void TotalpageNumberChanged()
        {

        }

        /// <summary>
        /// The static dependency-property callbacks pass the change on to the instance methods of
        /// the changed control.
        /// </summary>
        private static void OnFullTextPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((FullTextControl)o).FullTextChanged();
        }

        private static void OnCurPageNumberChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((FullTextControl)o).CurPageNumberChanged();
        }

        private static void OnTotalPageNumberChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((FullTextControl)o).TotalpageNumberChanged();
        }

        #region 处理分页

        /// <summary>
        /// Button states come from the view model's page index; with one page all are off, and with
        /// 5 pages at index 4 first, previous and jump are on while next and last are off.
        /// </summary>
        void UpdateAppBar()
        {
            try
            {
                FullTextViewModel vm = FullTextViewModel.SharedInstance;
                this.firstPageBtn.IsEnabled = vm.TotalPages > 1 && vm.CurPageIndex != 0;
                this.lastPageBtn.IsEnabled = vm.TotalPages > 1 && vm.CurPageIndex != vm.TotalPages - 1;
                this.prevPageBtn.IsEnabled = vm.TotalPages > 1 && vm.CurPageIndex != 0;
                this.nextPageBtn.IsEnabled = vm.TotalPages > 1 && vm.CurPageIndex != vm.TotalPages - 1;
                this.jumpPageBtn.IsEnabled = vm.TotalPages > 1;

                // Overwrites the progress text left by PaginationCallBack with a plain
                // "current/total" counter.
                this.pageNumberBlock.Text = string.Format("第{0}/{1}页", vm.CurPageIndex + 1, vm.TotalPages);
            }
            catch (Exception)
            {
            }
        }

        private void firstPageBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FullTextViewModel vm = FullTextViewModel.SharedInstance;
                if (vm.TotalPages > 0)
                {
                    // First, last and jump set the text directly with no slide animation, then
                    // scroll back to the top.
                    this.textBlock1.Text = vm.GetPageContent(0);
                    this.UpdateAppBar(); // 更新
                    this.ArticleScrollViewer.ScrollToVerticalOffset(0);
                }
            }
            catch (Exception)
            {
            }
        }

        private void prevPageBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FullTextViewModel vm = FullTextViewModel.SharedInstance;
                // Keeps index - 1 inside the page range; at index 0 nothing happens.
                if (vm.CurPageIndex > 0 && vm.CurPageIndex <= vm.TotalPages - 1)
                {
                    this.newText = vm.GetPageContent(vm.CurPageIndex - 1);
                    // The text block is not changed here; slideRightOut_Completed puts newText in
                    // place after the animation.
                    this.slideRightOut.Begin();
                    this.UpdateAppBar(); // 更新
                    this.ArticleScrollViewer.ScrollToVerticalOffset(0);
                }
            }
            catch (Exception)
            {
            }
        }

        private void jumpPageBtn_Click(object sender, RoutedEventArgs e)
        {
            // The jump control offers pages 1 to TotalPages and returns its choice as a one-based
            // number through pageJumpControl_onJumpToEvent.
            this.pageJumpControl.Show(1, FullTextViewModel.SharedInstance.TotalPages);
        }

        private void nextPageBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FullTextViewModel vm = FullTextViewModel.SharedInstance;
                // Moves only when a later page exists; at the last index nothing happens.
                if (vm.CurPageIndex >= 0 && vm.CurPageIndex < vm.TotalPages - 1)
                {
                    this.newText = vm.GetPageContent(vm.CurPageIndex + 1);
                    this.slideLeftOut.Begin();
                    this.UpdateAppBar(); // 更新
                    this.ArticleScrollViewer.ScrollToVerticalOffset(0);
                }
            }
            catch (Exception)
            {
            }
        }

        private void lastPageBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                FullTextViewModel vm = FullTextViewModel.SharedInstance;
                if (vm.TotalPages > 0)
                {
                    this.textBlock1.Text = vm.GetPageContent(vm.TotalPages - 1);
                    this.UpdateAppBar(); // 更新
                    this.ArticleScrollViewer.ScrollToVerticalOffset(0);
                }
            }
            catch (Exception)
            {
            }
        }

        private void pageJumpControl_onJumpToEvent(object sender, int pageNumber)
        {
            try
            {
                FullTextViewModel vm = FullTextViewModel.SharedInstance;
                // The one-based page number is checked against TotalPages, then changed to a
                // zero-based index for GetPageContent.
                if (pageNumber > 0 && pageNumber <= vm.TotalPages)
                {
                    this.textBlock1.Text = vm.GetPageContent(pageNumber - 1);
                    this.UpdateAppBar(); // 更新
                    this.ArticleScrollViewer.ScrollToVerticalOffset(0);
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 支持手势

        /// <summary>
        /// Marking these gestures handled stops them from routing on past the popup.
        /// </summary>
        private void OnTap(object sender, GestureEventArgs e)
        {
            e.Handled = true;
        }

        private void OnDoubleTap(object sender, GestureEventArgs e)
        {
            e.Handled = true;
        }

        private void OnHold(object sender, GestureEventArgs e)
        {
            e.Handled = true;
        }

        private void OnFlick(object sender, FlickGestureEventArgs e)
        {
            e.Handled = true;
            // Flicks are marked handled but ignored while the jump control is open or gestures are
            // turned off in settings.
            if (this.pageJumpControl.isVisible || !SettingManager.EnableGesture)
                return;

            try
            {
                if (e.Direction == Orientation.Horizontal)
                {
                    // Both checks below must pass: horizontal velocity of at least 300 and a
                    // recorded pan of at least 80 either way; a 250 velocity or a 60-pixel pan is
                    // dropped.
                    double angle = e.Angle;

                    //体验不好。 当一个短促垂直的手势触发水平的手势时，当位移比较小经常产生误判。修正一下。
                    if (Math.Abs(e.HorizontalVelocity) < 300 || Math.Abs(scrollViewTotalManipulationDelta.X) < 80)
                        return;

                    // An angle of 170 goes to the next page, 350 or 10 goes to the previous page,
                    // and other angles do nothing.
                    if (angle > 160 && angle < 200) // 先判断angle较合适，这样像垂直方向的歪也适应了。
                    {
                        nextPageBtn_Click(null, null);
                    }
                    else if ((angle > 340 && angle <= 360) || (angle >= 0 && angle < 20))
                    {
                        prevPageBtn_Click(null, null);
                    }
                }
            }
            catch (Exception)
            { }
        }
        #endregion

        private void slideLeftOut_Completed(object sender, EventArgs e)
        {
            // Canvas.Left is set back to 0 so the text block starts at its home position for the
            // next animation.
            this.textBlock1.Text = this.newText;
            textBlock1.SetValue(Canvas.LeftProperty, 0.0);
        }

        private void slideRightOut_Completed(object sender, EventArgs e)
        {
            this.textBlock1.Text = this.newText;
            textBlock1.SetValue(Canvas.LeftProperty, 0.0);
        }

        private void ArticleScrollViewer_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            // Saved for OnFlick; Handled stays false so the scroll viewer's own handling goes on.
            scrollViewTotalManipulationDelta = e.TotalManipulation.Translation;
            e.Handled = false;
        }
    }
}
