/*
 * Shows one thread page by page through an ArticlePageViewModel, loading either online links or a
 * downloaded offline copy. OnNavigatedTo rebuilds the view model from tombstoned State and reads
 * the query string, and the Loaded handler then starts the load. Each load reports back through
 * LoadDataUICallBack, which enables or disables app bar buttons and menu items by their fixed
 * positions. Scroll offset changes and the end of a scroll both lead to
 * RefreshContentViewerLayout, which tells every ArticleContentViewer inside the scroll viewer to
 * update its layout. OnNavigatedFrom saves the view model, scroll offset and any open full-text
 * view into State on forward navigation, and per-post buttons reply, message, share by email or
 * toggle author details.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Text;
using Microsoft.Phone.Controls;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Parsers;
using WelriTia.Utility;
using WelriTia.Braterix.Utility;
using System.Collections.Generic;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Windows.Threading;
using Microsoft.Advertising.Mobile.UI;

namespace WelriTia.Braterix
{
    public partial class ArticleView : MyPhoneApplicationPage
    {
        private const int DelayToHideAppBar = 6;
        // the index for cached article in offline mode
        int cachedArticleIndex;
        // the bookmakr page number for cached article in offline mode
        int cachedArticleBookmarkPageNumber;
        /// <summary>
        /// Created by OnNavigatedTo (from State or fresh) or by the Loaded handler, whichever runs
        /// first. Every handler below assumes it is set.
        /// </summary>
        private ArticlePageViewModel vm;
        /// <summary>
        /// When true, the flick and double-tap handlers return without doing anything.
        /// </summary>
        bool IsActionDialogOn;
        /// <summary>
        /// Copied from vm.ArticleThrd after the query string is applied. The favorites handler uses
        /// the title and falls back to the thread's title when it is empty.
        /// </summary>
        string title;
        string link;

        DispatcherTimer hideAppBarTimer;
        private object syncObject;
        /// <summary>
        /// Scroll offset restored from State. ArticleScrollViewer_LayoutUpdated scrolls to it once
        /// the content is tall enough, then sets it to 0 so the restore happens only once.
        /// </summary>
        private double _verticalOffset;
        /// <summary>
        /// Each value is a position in ApplicationBar.Buttons, so the order must match the order of
        /// the buttons in the app bar definition.
        /// </summary>
        private enum IconButton {
            Favoriate = 0,
            PrevPage,
            Jump,
            NextPage
        }

        /// <summary>
        /// Each value is a position in ApplicationBar.MenuItems and must follow the order of the
        /// menu items in the app bar definition.
        /// </summary>
        private enum MenuItem {
            NightMode = 0,
            Refresh,
            FirstPage,
            LastPage,
            ReadLouZhuOnly,
            OfflineMode,
            OpenInBrowser
        }

        int articleIndexToActOn;

        /// <summary>
        /// Offset at which the last offset-driven layout refresh happened. VerticalOffsetChanged
        /// measures each new offset against it.
        /// </summary>
        double CurrentScrollviewerOffsetY;

        /// <summary>
        /// Rebuilt from scratch on every layout refresh. Weak references do not keep viewers alive,
        /// and viewers that have been collected are skipped.
        /// </summary>
        private List<WeakReference> _articleViewerReferences;
        /// <summary>
        /// Set by a double-tap jump so that the refresh runs in the next LayoutUpdated, after the
        /// jump has taken effect. While it is set, refreshes triggered by scrolling are suppressed.
        /// </summary>
        private bool _refreshLayoutAtLayoutUpdatedEvent;
        /// <summary>
        /// Translation of the last completed manipulation. OnFlick reads its X to require a real
        /// horizontal drag of at least 80 units.
        /// </summary>
        private Point scrollViewTotalManipulationDelta;

        public ArticleView() {
            InitializeComponent();

            Loaded += ArticleView_Loaded;
            Unloaded += ArticleView_Unloaded;

            syncObject = new object();

            // Passes the static OnVerticalOffsetChanged as the callback for changes to
            // ArticleScrollViewer's VerticalOffset. That callback finds this page by walking up
            // the visual tree.
            Utilities.RegisterForNotification("VerticalOffset", ArticleScrollViewer, OnVerticalOffsetChanged);
        }

        /// <summary>
        /// Looks up the ScrollStates visual state group on the scroll viewer's template root (its
        /// first visual child), so the page learns when scrolling stops. If the template has no
        /// child yet, GetChild throws, and the exception is only logged.
        /// </summary>
        private void HookupScrollViewerVisualStateChangeEvent() {
            try {
                FrameworkElement child = VisualTreeHelper.GetChild(ArticleScrollViewer, 0) as FrameworkElement;
                if( child != null ) {
                    VisualStateGroup scrollingVisualStateGroup = Utilities.FindVisualState(child, "ScrollStates");
                    if( scrollingVisualStateGroup != null ) {
                        scrollingVisualStateGroup.CurrentStateChanging += new EventHandler<VisualStateChangedEventArgs>(ScrollViewerVisualStateGroup_CurrentStateChanging);
                    }
                }
            } catch( Exception ex ) {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Mirrors the hookup. Removing a newly created delegate works because delegates with the
        /// same target and method compare equal.
        /// </summary>
        private void UnHookupScrollViewerVisualStateChangeEvent() {
            try {
                FrameworkElement child = VisualTreeHelper.GetChild(ArticleScrollViewer, 0) as FrameworkElement;
                if( child != null ) {
                    VisualStateGroup scrollingVisualStateGroup = Utilities.FindVisualState(child, "ScrollStates");
                    if( scrollingVisualStateGroup != null ) {
                        scrollingVisualStateGroup.CurrentStateChanging -= new EventHandler<VisualStateChangedEventArgs>(ScrollViewerVisualStateGroup_CurrentStateChanging);
                    }
                }
            } catch( Exception ex ) {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Fires on the change from Scrolling to NotScrolling and refreshes with a delta of 0. It
        /// skips the refresh when a double-tap jump has already queued one for LayoutUpdated.
        /// </summary>
        private void ScrollViewerVisualStateGroup_CurrentStateChanging(object sender, VisualStateChangedEventArgs e) {
            // refresh the image layout after the scrollviewer has completed scrolling
            if( e.OldState.Name == "Scrolling" && e.NewState.Name == "NotScrolling" ) {
                if( !_refreshLayoutAtLayoutUpdatedEvent ) {
                    RefreshContentViewerLayout(0);
                }
            }
        }

        void ArticleView_Unloaded(object sender, RoutedEventArgs e) {
            try {
                // Loaded hooks the scroll states up again when the page is shown again.
                UnHookupScrollViewerVisualStateChangeEvent();
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Creates the view model and sets DataContext only if OnNavigatedTo has not already done
        /// so. Offline reading loads the cached page chosen in OnNavigatedTo, and online reading
        /// loads vm.CurLink with the flag false, where the refresh button passes true.
        /// </summary>
        void ArticleView_Loaded(object sender, RoutedEventArgs e) {
            try {
                if( SettingManager.MiniAppBar ) {
                    // A minimized app bar gets a larger bottom margin on the ad panel.
                    AdPanel.Margin = new Thickness(0, 2, 0, 31);
                }
                // 2012-2-10: move the call to LoadData to the Loaded event from the OnNavigatedTo event
                // in order to speed up the loading, becasue in OnNavigatedTo event, the reset of the page
                // will not get rendered until the OnNavigatedTo event ends
                if( vm == null ) {
                    vm = new ArticlePageViewModel();
                }
                if( DataContext == null ) {
                    DataContext = vm;
                }

                if( vm.ReadingInOfflineMode ) {
                    // when reading in offline mode
                    vm.LoadLocalData(this.cachedArticleBookmarkPageNumber, LoadDataUICallBack); // if do not have network access, load cached page
                } else {
                    vm.LoadData(vm.CurLink, false, LoadDataUICallBack);
                }
                // Updates the bar right away from whatever NavLinks the view model holds now. The
                // callback given to the load updates it again with the links that load reports.
                UpdateAppBar(vm.NavLinks);

                HookupScrollViewerVisualStateChangeEvent();

            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Runs before Loaded. The view model comes from State when it was tombstoned, otherwise it
        /// is created new, and the query string then overrides the thread's title, link and
        /// first-page link.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e) {
            try {
                // clear cached image list
                Control.ArticleContentViewer.ClearLoadingStack();

                // restore from tombstone
                if( vm == null ) {
                    vm = Utilities.GetValue<ArticlePageViewModel>(State, "ArticleVM", null);
                    if( vm == null ) {
                        vm = new ArticlePageViewModel();
                    }
                    DataContext = vm;
                }

                // Called on every navigation here, including for a freshly created view model.
                // BeforeSerialization in OnNavigatedFrom is its counterpart.
                vm.AfterSerialization();

                // Query values arrive already decoded. A missing key yields null.
                vm.ArticleThrd.Title = Utilities.GetValue<string>(NavigationContext.QueryString, @"ArticleTitle", null);
                vm.ArticleThrd.Link = Utilities.GetValue<string>(NavigationContext.QueryString, @"ArticleLink", null);
                vm.ArticleFirstPageLink = Utilities.GetValue<string>(NavigationContext.QueryString, @"ArticleFirstPageLink", null);
                // True only when the value is exactly "1". A missing key defaults to "0", so the
                // flag is false.
                vm.IsFromFavoriateView = Utilities.GetValue<string>(NavigationContext.QueryString, @"FromFavoriateView", "0") == "1";

                // The key being present is enough to switch to offline mode, even when its value
                // is negative. In that case no cached article is selected and the bookmark page
                // keeps its previous value. Example: index 3, no cached current page and
                // CachedArticleCurPageNum=5 gives bookmark page 5. A non-numeric value makes
                // Convert.ToInt32 throw, and the outer catch then skips every later step.
                if( NavigationContext.QueryString.ContainsKey("CachedArticleIndex") ) {
                    cachedArticleIndex = Convert.ToInt32(Utilities.GetValue<string>(NavigationContext.QueryString, @"CachedArticleIndex", @"-1"));
                    if( cachedArticleIndex >= 0 ) {
                        // 读取下载的离线文章
                        vm.SetCachedArticle(cachedArticleIndex);
                        if( vm.CachedArticleCurPageNumber == null ) {
                            // 如果没有缓存的当前页码，则读取传递过来的
                            this.cachedArticleBookmarkPageNumber = Convert.ToInt32(Utilities.GetValue<string>(NavigationContext.QueryString, @"CachedArticleCurPageNum", @"0"));
                        } else {
                            // 如果缓存了当前页面，则使用该页面，而不是书签页面
                            this.cachedArticleBookmarkPageNumber = vm.CachedArticleCurPageNumber.Value;
                        }
                    }
                    vm.ReadingInOfflineMode = true;
                    // This flag is set on the image wrapper type, not on an instance, so it
                    // applies to every image. Both branches set it so that a value from an earlier
                    // visit does not carry over.
                    NewImageWrapper2.ManualLoadImageInOfflineReadingMode = true;
                } else {
                    vm.ReadingInOfflineMode = false;
                    NewImageWrapper2.ManualLoadImageInOfflineReadingMode = false;
                }

                title = vm.ArticleThrd.Title;
                link = vm.ArticleThrd.Link;

                // A default of 0 means LayoutUpdated restores nothing.
                this._verticalOffset = Utilities.GetValue<double>(State, "VerticalOffset", 0);

                // parameters for full text view
                string fullTextContent = StringUtilities.DecodeFrom64(Utilities.GetValue<string>(State, "FullTextViewText", null));
                // The full-text view is reopened only when both the text and a page index of 0 or
                // more were saved. The keys are removed so that a later return to this page does
                // not reopen it.
                int pageNumber = Utilities.GetValue<int>(State, "FullTextViewPageNum", -1);
                if( null != fullTextContent && pageNumber >= 0 ) {
                    State.Remove("FullTextViewText");
                    State.Remove("FullTextViewPageNum");
                    FullTextViewModel.SharedInstance.Text = fullTextContent;
                    fullTextControl.Show(pageNumber);
                }

                // Follows the mini app bar setting on each arrival, the same setting that changes
                // the ad margin in the Loaded handler.
                ApplicationBar.Mode = SettingManager.MiniAppBar ? ApplicationBarMode.Minimized : ApplicationBarMode.Default;

                base.OnNavigatedTo(e);
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// State is written only for NavigationMode.New, that is, when leaving for another page
        /// that may later come back here. The full-text text is Base64-encoded here and decoded in
        /// OnNavigatedTo, so the two must stay paired.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e) {
            try {
                Control.ArticleContentViewer.ClearLoadingStack();

                if( e.NavigationMode == System.Windows.Navigation.NavigationMode.New ) {
                    vm.BeforeSerialization();

                    // save the article vm
                    Utilities.SaveState(State, "ArticleVM", vm);
                    this._verticalOffset = ArticleScrollViewer.VerticalOffset;
                    // save the vertical offset
                    Utilities.SaveState(State, "VerticalOffset", this._verticalOffset);

                    // parameters for full text view
                    if( fullTextControl.isVisible ) {
                        Utilities.SaveState(State, "FullTextViewText", StringUtilities.EncodeTo64(FullTextViewModel.SharedInstance.Text));
                        Utilities.SaveState(State, "FullTextViewPageNum", FullTextViewModel.SharedInstance.CurPageIndex);
                    }
                }
                // Cleared on every navigation away, whatever the mode.
                vm.ShowNetworkError = false;
                
                base.OnNavigatedFrom(e);
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Passed to every load, page move and jump, so the app bar follows the links each of them
        /// reports.
        /// </summary>
        private void LoadDataUICallBack(NavigationLinks links) {
            UpdateAppBar(links);
        }

        /// <summary>
        /// Returns null when the position is past the end of the bar. For example, with only three
        /// buttons NextPage (3) gives null, and callers skip null items.
        /// </summary>
        private ApplicationBarIconButton GetAppBarButton(IconButton buttonIndex) {
            ApplicationBarIconButton btn = null;
            try {
                int buttonindex = (int)buttonIndex;
                if( buttonindex >= 0 && buttonindex < ApplicationBar.Buttons.Count )
                    btn = ApplicationBar.Buttons[(int)buttonIndex] as ApplicationBarIconButton;
            } catch( Exception ) {
            }
            return btn;
        }

        private ApplicationBarMenuItem GetAppBarMenuItem(MenuItem itemIndex) {
            ApplicationBarMenuItem item = null;
            try {
                int itemindex = (int)itemIndex;
                if( itemindex >= 0 && itemindex < ApplicationBar.MenuItems.Count ) {
                    item = ApplicationBar.MenuItems[(int)itemIndex] as ApplicationBarMenuItem;
                }
            } catch( Exception ) {
            }
            return item;
        }

        /// <summary>
        /// BeginInvoke queues the work on the UI thread, so vm state is read when the queued
        /// delegate runs, not when this method is called. First, last, previous and next are
        /// enabled only for non-empty links. A null links object disables them all.
        /// </summary>
        private void UpdateAppBar(NavigationLinks links) {
            // use Devdispatcher because the call can be from LoadDataUICallBack
            Deployment.Current.Dispatcher.BeginInvoke(() => {
                try {
                    ApplicationBarMenuItem menuItem = null;
                    if( ( menuItem = GetAppBarMenuItem(MenuItem.FirstPage) ) != null ) {
                        menuItem.IsEnabled = links != null && !string.IsNullOrEmpty(links.FirstPage);
                    }
                    if( ( menuItem = GetAppBarMenuItem(MenuItem.LastPage) ) != null ) {
                        menuItem.IsEnabled = links != null && !string.IsNullOrEmpty(links.LastPage);
                    }
                    if( ( menuItem = GetAppBarMenuItem(MenuItem.ReadLouZhuOnly) ) != null ) {
                        // The label depends on the current browsing mode, and readLouZhuOnly_Click
                        // loads the link for the other mode. Both this item and the offline item
                        // are disabled while reading offline.
                        menuItem.Text = vm.ArticleThrd.BrowsingMode == ArticleBrowseMode.AllReplies ? @"只看楼主的回帖" : @"查看所有回帖";
                        menuItem.IsEnabled = vm.ReadingInOfflineMode ? false : true;
                    }
                    if( ( menuItem = GetAppBarMenuItem(MenuItem.OfflineMode) ) != null ) {
                        menuItem.IsEnabled = vm.ReadingInOfflineMode ? false : true;
                    }


                    ApplicationBarIconButton btn = null;
                    if( ( btn = GetAppBarButton(IconButton.Favoriate) ) != null ) {
                        // Favorites need loaded data, navigation links and online reading all at
                        // once.
                        btn.IsEnabled = vm.LoadingStatus.IsDataLoaded && links != null && !vm.ReadingInOfflineMode;
                    }
                    if( ( btn = GetAppBarButton(IconButton.PrevPage) ) != null ) {
                        btn.IsEnabled = links != null && !string.IsNullOrEmpty(links.PrevPage);
                    }
                    if( ( btn = GetAppBarButton(IconButton.NextPage) ) != null ) {
                        btn.IsEnabled = links != null && !string.IsNullOrEmpty(links.NextPage);
                    }
                    if( ( btn = GetAppBarButton(IconButton.Jump) ) != null ) {
                        if( vm.ArticleThrd.BrowsingMode == ArticleBrowseMode.AllReplies ) {
                            // In AllReplies mode, jumping needs more than one page and a jump
                            // link. In OriginalAuthorOnly mode it is always enabled, and in any
                            // other mode the button keeps its previous state.
                            btn.IsEnabled = vm.ArticleThrd.TotalPages > 1 && !string.IsNullOrEmpty(vm.ArticleThrd.JumpToPageLink);
                        } else if( vm.ArticleThrd.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly ) {
                            btn.IsEnabled = true;
                        }
                    }
                } catch( Exception ) {
                }
            }
            );
        }

        /// <summary>
        /// Stores the first-page link, falling back to vm.CurLink when NavLinks has none, together
        /// with the current link, so the bookmark points to the thread and to the place being read.
        /// The online bookmark is added only when logged in.
        /// </summary>
        private void appbar_addToFavs_Click(object sender, EventArgs e) {
            try {
                // get the top page link of the current read page
                string firstPageLink = vm.CurLink;
                if( vm.NavLinks != null && !string.IsNullOrEmpty(vm.NavLinks.FirstPage) ) {
                    firstPageLink = vm.NavLinks.FirstPage;
                }

                string curLink = vm.CurLink;
                string articleTitle = title;

                if( string.IsNullOrEmpty(articleTitle) ) {
                    articleTitle = vm.ArticleThrd.Title;
                }
                // insert/update the record in the local database
                FavoriateArticleManager.SharedInstance.UpdateArticleAsync(articleTitle, firstPageLink, curLink, true);
                // display infomation
                App.SharedInstance.NotificationControl.Display("提示", "成功将本文添加到本地书签", null);
                // add the new record to online favorite
                if( AccountManagerViewModel.SharedInstance.HasLoggedIn() ) {
                    vm.AddOnlineBookMark(null);
                }
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Opens the page picker with the current and total page. The chosen page comes back
        /// through pageJumpControl_onJumpToEvent.
        /// </summary>
        private void JumpToBtn_Click(object sender, EventArgs e) {
            try {
                pageJumpControl.Show(vm.ArticleThrd.CurPageNumber, vm.ArticleThrd.TotalPages);
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Reloads the current link with the flag true, where the initial load passes false.
        /// </summary>
        private void RefreshBtn_Click(object sender, EventArgs e) {
            try {
                vm.LoadData(vm.CurLink, true, LoadDataUICallBack);
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Scrolls to the top right after asking for the previous page, before its content has
        /// necessarily arrived.
        /// </summary>
        private void PrevPageBtn_Click(object sender, EventArgs e) {
            try {
                vm.PrevPage(LoadDataUICallBack);
                ArticleScrollViewer.ScrollToVerticalOffset(0);
            } catch( Exception ) {
            }
        }

        private void NextPageBtn_Click(object sender, EventArgs e) {
            try {
                vm.NextPage(LoadDataUICallBack);
                ArticleScrollViewer.ScrollToVerticalOffset(0);
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Offline reading jumps to page 1 of the cached copy. Online reading loads the thread's
        /// first-page link with the flag true.
        /// </summary>
        private void FirstPageMenu_Click(object sender, EventArgs e) {
            try {
                if( vm.ReadingInOfflineMode ) {
                    vm.JumpToPage(1, LoadDataUICallBack);
                } else {
                    vm.LoadData(vm.ArticleThrd.FirstPageLink, true, LoadDataUICallBack);
                }
                ArticleScrollViewer.ScrollToVerticalOffset(0);
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Offline reading jumps to the cached copy's TotalPages. Online reading loads
        /// LastPageLink, here with the flag false.
        /// </summary>
        private void LastPageMenu_Click(object sender, EventArgs e) {
            try {
                if( vm.ReadingInOfflineMode ) {
                    vm.JumpToPage(vm.ArticleThrd.TotalPages, LoadDataUICallBack);
                } else {
                    vm.LoadData(vm.ArticleThrd.LastPageLink, false, LoadDataUICallBack);
                }
                ArticleScrollViewer.ScrollToVerticalOffset(0);
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Needs a logged-in account and otherwise shows a message. It loads the link for the
        /// opposite mode of the current one, and does nothing when that link is null.
        /// </summary>
        private void readLouzhuOnly_Click(object sender, EventArgs e) {
            try {
                if( vm == null || vm.ArticleThrd == null )
                    return;

                if( !AccountManagerViewModel.SharedInstance.HasLoggedIn() ) {
                    Utilities.ShowMessage(@"提示", "必须登录后才能使用只看楼主功能，您还没有登录或登录已经过期，请重新登录", "确认");
                    return;
                }

                string navLink = vm.ArticleThrd.BrowsingMode == ArticleBrowseMode.AllReplies ? vm.ArticleThrd.LinkToReadOriginalAuthorOnly : vm.ArticleThrd.LinkToReadAllReplies;
                if( navLink != null ) {
                    vm.LoadData(navLink, false, LoadDataUICallBack);
                    ArticleScrollViewer.ScrollToVerticalOffset(0);
                }
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Ignored while a dialog, the page picker or the full image is shown, or when gestures are
        /// off. Only horizontal flicks count, with a speed of at least 300 and a drag of at least
        /// 80. Example: angle 170, velocity -900, drag -120 goes to the next page. An angle near
        /// 180 (155 to 205) means a flick to the left and moves to the next page only if a next
        /// link exists. An angle near 0 (335 to 25) moves to the previous page without checking for
        /// a link.
        /// </summary>
        void OnFlick(object sender, FlickGestureEventArgs e) {
            if( IsActionDialogOn || pageJumpControl.isVisible || !SettingManager.EnableGesture
                || fullImageControl.Visibility == System.Windows.Visibility.Visible )
                return;
            try {
                if( e.Direction == System.Windows.Controls.Orientation.Horizontal ) {
                    // Angle is in the range [0, 360], with 0 to the right
                    double a = e.Angle;
                    Logger.Log("Velocity=" + e.HorizontalVelocity);
                    if( Math.Abs(e.HorizontalVelocity) < 300 || Math.Abs(scrollViewTotalManipulationDelta.X) < 80 ) // weed out accidental touching
                        return;

                    if( a > 155 && a < 205 ) {
                        if( vm != null && vm.NavLinks != null && !string.IsNullOrEmpty(vm.NavLinks.NextPage) )
                            NextPageBtn_Click(null, null);
                    } else if( ( a > 335 && a <= 360 ) || ( a >= 0 && a < 25 ) ) {
                        PrevPageBtn_Click(null, null);
                    }
                }
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// The tap position is taken relative to the root visual. Below 250 it jumps to the top,
        /// above 550 it jumps to the bottom, and in between, including exactly 250 or 550, nothing
        /// happens. The two jumps need gestures enabled and set the flag so the layout refresh runs
        /// after the jump.
        /// </summary>
        private void ArticleScrollViewer_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e) {
            try {
                Logger.Log("double tapping");
                if( IsActionDialogOn || pageJumpControl.isVisible )
                    return;

                // get the tap position
                Point pt = e.GetPosition(Application.Current.RootVisual);
                if( pt.Y < 250 && SettingManager.EnableGesture ) { // disable double tap when gesture is not enabled
                    ArticleScrollViewer.ScrollToVerticalOffset(0);
                    _refreshLayoutAtLayoutUpdatedEvent = true;
                } else if( pt.Y > 250 && pt.Y < 550 ) {
                } else if( pt.Y > 550 && SettingManager.EnableGesture ) { // disable double tap when gesture is not enabled
                    ArticleScrollViewer.ScrollToVerticalOffset(ArticleScrollViewer.ScrollableHeight);
                    _refreshLayoutAtLayoutUpdatedEvent = true;
                }
            } catch( Exception ) {
            }
        }

        private void ArticleScrollViewer_Tap(object sender, System.Windows.Input.GestureEventArgs e) {
        }

        private void OpenInBrowserMenu_Click(object sender, EventArgs e) {
            try {
                WebBrowserTask webBrowserTask = new WebBrowserTask();
                // RelativeOrAbsolute lets any link string through. Any failure in building or
                // showing the task is swallowed.
                webBrowserTask.Uri = new Uri(vm.CurLink, UriKind.RelativeOrAbsolute);
                webBrowserTask.Show();
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a page is accepted when it is in 1..TotalPages
        /// in AllReplies mode, or when it is any positive number in OriginalAuthorOnly mode.
        /// Example: with 10 pages, page 12 is ignored in AllReplies mode but loaded in
        /// OriginalAuthorOnly mode.
        /// </summary>
        void pageJumpControl_onJumpToEvent(object sender, int pageNumber) {
            try {
                if( pageNumber > 0 && pageNumber <= vm.ArticleThrd.TotalPages && vm.ArticleThrd.BrowsingMode == ArticleBrowseMode.AllReplies ||
                    pageNumber > 0 && vm.ArticleThrd.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly ) {
                    vm.JumpToPage(pageNumber, LoadDataUICallBack);
                    ArticleScrollViewer.ScrollToVerticalOffset(0);
                }
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Runs after each layout pass. A restored offset waits until ScrollableHeight exceeds it,
        /// for example a saved 3000 waits for more than 3000 scrollable units, and is then applied
        /// once. A refresh queued by a double tap runs here with a delta of 0 and clears the flag.
        /// </summary>
        private void ArticleScrollViewer_LayoutUpdated(object sender, EventArgs e) {
            try {
                if( _verticalOffset > 0 ) {
                    if( ArticleScrollViewer.ScrollableHeight > _verticalOffset ) {
                        ArticleScrollViewer.ScrollToVerticalOffset(_verticalOffset);
                        _verticalOffset = 0;
                        }
                }

                if( _refreshLayoutAtLayoutUpdatedEvent ) {
                    RefreshContentViewerLayout(0d);
                    _refreshLayoutAtLayoutUpdatedEvent = false;
                }

            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Walks from the button to its StackPanel, then to the author bar Border, then to that
        /// Border's parent StackPanel, and toggles the second child's visibility. Any other tree
        /// shape ends in the catch with nothing toggled.
        /// </summary>
        private void ActionButton_Click(object sender, RoutedEventArgs e) {
            try {
                Border borderAuthorInfo = null;
                Border borderAuthorBar;

                FrameworkElement element = (sender as Button).Parent as StackPanel;
                if( element != null ) {
                    element = element.Parent as Border;
                }

                borderAuthorBar = element as Border;
                if( borderAuthorBar != null ) {
                    borderAuthorInfo = (borderAuthorBar.Parent as StackPanel).Children[1] as Border;
                }


                if( borderAuthorInfo != null ) {
                    if( borderAuthorInfo.Visibility == System.Windows.Visibility.Collapsed ) {
                        borderAuthorInfo.Visibility = System.Windows.Visibility.Visible;
                    } else {
                        borderAuthorInfo.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Opens the full-text view at page 0. OnNavigatedFrom saves its text and page if it is
        /// still visible.
        /// </summary>
        private void OnViewFullText(object sender, string text) {
            try {
                FullTextViewModel.SharedInstance.Text = text;
                fullTextControl.Show(0);
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Collects every ArticleContentViewer under the scroll viewer, and the list is rebuilt on
        /// each call. Failures are logged and leave the list as far as it got.
        /// </summary>
        private void BuildWeakReferenceToArticleViewers() {
            try {
                // Build weak references to ArticleContentViewer controls within the listbox
                if( _articleViewerReferences == null ) {
                    _articleViewerReferences = new List<WeakReference>(20);
                } else {
                    _articleViewerReferences.Clear();
                }
                List<DependencyObject> articleViewers = Utilities.FindControls(ArticleScrollViewer, typeof(Control.ArticleContentViewer));
                if( articleViewers != null && articleViewers.Count > 0 ) {
                    Control.ArticleContentViewer articleViewer;
                    WeakReference weakRef;
                    foreach( DependencyObject listBoxItem in articleViewers ) {
                        articleViewer = listBoxItem as Control.ArticleContentViewer;
                        weakRef = new WeakReference(articleViewer, false);
                        _articleViewerReferences.Add(weakRef);
                    }
                }
            } catch( Exception ex ) {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// A static callback, so it walks up the visual tree from the sender to the first element
        /// whose type name is ArticleView and forwards the change to that instance. Nothing happens
        /// if no such ancestor exists.
        /// </summary>
        private static void OnVerticalOffsetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            for( DependencyObject parent = sender;
                 parent != null;
                 parent = VisualTreeHelper.GetParent(parent) ) {
                if( parent.GetType().Name == "ArticleView" ) {
                    (parent as ArticleView).VerticalOffsetChanged(sender, e);
                    return;
                }
            }
        }

        /// <summary>
        /// Acts only when the offset has moved more than 800 from the last recorded value. Example:
        /// recorded 0, a new offset of 500 is ignored, and a new offset of 900 records 900 and
        /// refreshes with delta 900. The delta is taken before the recorded value is updated.
        /// </summary>
        protected void VerticalOffsetChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) {
            try {
                double newVerticalOffset = ArticleScrollViewer.VerticalOffset;
                double verticleOffsetDelta = (newVerticalOffset - CurrentScrollviewerOffsetY);

                // weed out funny movement
                if( Math.Abs(newVerticalOffset - CurrentScrollviewerOffsetY) > 800 ) {
                    CurrentScrollviewerOffsetY = newVerticalOffset;
                } else {
                    return;
                }
                if( !_refreshLayoutAtLayoutUpdatedEvent ) {
                    RefreshContentViewerLayout(verticleOffsetDelta);
                }
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Rebuilds the weak references and then passes the same delta to each viewer still alive.
        /// Scroll stops and double-tap jumps pass 0.
        /// </summary>
        private void RefreshContentViewerLayout(double verticleOffsetDelta) {
            try {
                BuildWeakReferenceToArticleViewers();

                double curScrollViewOffset = ArticleScrollViewer.VerticalOffset;
                Control.ArticleContentViewer articleViewer;
                foreach( WeakReference weakRef in _articleViewerReferences ) {
                    articleViewer = weakRef.Target as Control.ArticleContentViewer;
                    if( articleViewer != null ) {
                        articleViewer.UpdateArticleContentViewerLayout(verticleOffsetDelta);
                    }
                }
            } catch( Exception ) {
            }
        }

        private void settingsMenu_Click(object sender, EventArgs e) {
            try {
                string uri = @"/SettingsPage.xaml";
                NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Prefers JumpToPageLink and falls back to vm.CurLink, and shows a notice when both are
        /// empty. In OriginalAuthorOnly mode the current page comes from the p parameter of the
        /// link and the total from the p parameter of LinkToReadNewestReply. A parameter that does
        /// not parse keeps the thread's own value, so link ...&amp;p=3 gives current page 3.
        /// </summary>
        private void saveToLocalDisk_Click(object sender, EventArgs e) {
            if (vm == null || vm.ArticleThrd == null)
                return;

            string link = string.IsNullOrEmpty(vm.ArticleThrd.JumpToPageLink) ? vm.CurLink : vm.ArticleThrd.JumpToPageLink;
            if (string.IsNullOrEmpty(link)) {
                App.SharedInstance.NotificationControl.Display("提示", "请在当前页面加载完毕之后再加入离线浏览", null);
            } else {
                int curPageNumber = vm.ArticleThrd.CurPageNumber;
                int totalPageNumber = vm.ArticleThrd.TotalPages;
                // if browsing mode is OriginalAuthorOnly, need to get the total page number and first page number
                if (vm.ArticleThrd.BrowsingMode == ArticleBrowseMode.OriginalAuthorOnly) {
                    int pn;
                    string pnStr = Utilities.GetQueryParameter(link, "p");
                    if (int.TryParse(pnStr, out pn)) curPageNumber = pn;
                    string tpnStr = Utilities.GetQueryParameter(vm.ArticleThrd.LinkToReadNewestReply, "p");
                    if (int.TryParse(tpnStr, out pn)) totalPageNumber = pn;
                }

                OfflineReadingViewModel.SharedInstance.CacheNewArticle(vm.ArticleThrd.Title, link, curPageNumber, totalPageNumber, vm.ArticleThrd.BrowsingMode);
                App.SharedInstance.NotificationControl.Display("提示", "此帖已加入下载队列，您可以在【我的收藏】页面查看下载进度或离线阅读", null);
            }
        }

        /// <summary>
        /// Saved for OnFlick, which checks the horizontal part against its minimum drag.
        /// </summary>
        private void ArticleScrollViewer_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e) {
            scrollViewTotalManipulationDelta = e.TotalManipulation.Translation;
        }

        private void nightModeMenu_Click(object sender, EventArgs e) {
            try {
                SettingManager.EnableNightMode = !SettingManager.EnableNightMode;
                ThemeManager.ApplyCustomColorTheme(true);
                // this line is needed, because manipulating resource object will not clear the cached resource brush/color
                this.Background = Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush;
                this.LayoutRoot.Background = Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush;
                this.Foreground = Application.Current.Resources["PageForegroundBrush"] as SolidColorBrush;

                App.SharedInstance.NotificationControl.Display("提示", "部分页面内容可能不会及时更新显示颜色，请退出到本App的主页面再重新浏览版面或帖子", null);

                // Restyles author bars and the app bar that already exist, which the resource swap
                // above does not reach.
                ApplyTheme();
            } catch( Exception ) {
            }
        }

        /// <summary>
        /// Only elements currently in the visual tree under the scroll viewer are restyled. Each
        /// Border named authorBarBorder gets the author bar brush, and the first Button inside it
        /// gets the reply button border brush.
        /// </summary>
        void ApplyTheme() {
            // apply theme scheme
            List<DependencyObject> borders = Utilities.FindControlsRecursively(ArticleScrollViewer, typeof(Border));
            foreach( DependencyObject obj in borders ) {
                Border b = obj as Border;
                if( b != null ) {
                    if( b.Name == "authorBarBorder" ) {
                        b.Background = Application.Current.Resources["ArticlePageAuthorBarBackgroundBrush"] as SolidColorBrush;
                        DependencyObject btn = Utilities.FindControl(b, typeof(Button));
                        if( btn != null ) {
                            Button btn1 = btn as Button;
                            if( btn1 != null ) {
                                btn1.BorderBrush = Application.Current.Resources["ArticlePageReplyButtonBorderBrush"] as SolidColorBrush;
                            }
                        }
                    }
                }
            }

            this.ApplicationBar.BackgroundColor = (Color)Application.Current.Resources["AppBarBackgroundColor"];
        }

        /// <summary>
        /// The button's DataContext is the post's Article. The reply link is URL-encoded so it
        /// stays a single query parameter.
        /// </summary>
        private void ReplyButton_Click(object sender, RoutedEventArgs e) {
            Button btn = sender as Button;
            Article article = btn.DataContext as Article; // get the data bound to the source row

            string postLink = article.LinkToReply;

            Uri navTo = new Uri("/PostNewArticle.xaml?type=reply&link=" + HttpUtility.UrlEncode(postLink), UriKind.RelativeOrAbsolute);
            NavigationService.Navigate(navTo);
        }

        

        /// <summary>
        /// The author name is URL-encoded into the sendTo parameter in the same way.
        /// </summary>
        private void SendMessageButton_Click(object sender, RoutedEventArgs e) {
            Button btn = sender as Button;
            Article article = btn.DataContext as Article; // get the data bound to the source row

            string author = article.Author;

            string uri = @"/SendNewMessage.xaml?sendTo=" + HttpUtility.UrlEncode(author);
            NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        /// <summary>
        /// Builds an email for the tapped post. The thread link has idwriter, key and chk set to
        /// "0", followed by title, author and time. Parsed content then adds text as is, links and
        /// images by Link, and large images by Link2. Each element, of any type, is followed by
        /// AppendLine("\n"), which leaves a blank line between elements, and the To field is left
        /// empty.
        /// </summary>
        private void ShareButton_Click(object sender, RoutedEventArgs e) {
            Button btn = sender as Button;
            Article article = btn.DataContext as Article; // get the data bound to the source row

            EmailComposeTask emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = "";
            emailComposeTask.Subject = vm.ArticleThrd.Title;

            StringBuilder bodyStr = new StringBuilder();
            // append the URL link of the article
            string postLink = Utilities.SetQueryParameter(vm.ArticleThrd.Link, "idwriter", "0");
            postLink = Utilities.SetQueryParameter(postLink, "key", "0");
            postLink = Utilities.SetQueryParameter(postLink, "chk", "0");
            bodyStr.AppendFormat("原文链接: {0}\n\n", postLink);
            // append the header
            bodyStr.AppendLine("标题: " + vm.ArticleThrd.Title);
            bodyStr.AppendLine("作者: " + article.Author);
            bodyStr.AppendLine("时间: " + article.PublishTime);
            bodyStr.AppendLine();
            // append the main body content
            ArticleContentParser acp = new ArticleContentParser();
            acp.Parse(article.Content);
            foreach( ArticleContentElement t in acp.Elements ) {
                if( t.ElementType == ArticleContentElementType.Text ) {
                    bodyStr.Append(t.Text);
                } else if( t.ElementType == ArticleContentElementType.Link || t.ElementType == ArticleContentElementType.Image ) {
                    bodyStr.Append(t.Link);
                }  else if (t.ElementType == ArticleContentElementType.LargeImage) {
                    bodyStr.Append(t.Link2);
                }
                bodyStr.AppendLine("\n");

            }

            emailComposeTask.Body = bodyStr.ToString();

            emailComposeTask.Show();
        }




    }
}
