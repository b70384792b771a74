/*
 * Shows one discussion board's thread list and keeps its application bar in step with the loaded
 * page. OnNavigatedTo restores the view model from page State and builds the board from the query
 * string; Loaded then binds the view model, asks it to load a link and passes LoadDataUICallBack,
 * which enables or disables the bar entries from the returned navigation links. OnNavigatedFrom
 * clears DataContext, detaches the view model's callbacks and saves it back into State. When the
 * page is opened from a pinned tile, AddHomeButton inserts an extra button and menu item, and
 * GetAppBarButton and GetAppBarMenuItem shift every index by one through showHomeButton.
 */
namespace WelriTia.Braterix
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Navigation;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Net.NetworkInformation;
    using Microsoft.Phone.Shell;
    using WelriTia.Braterix.Utility;
    using WelriTia.Braterix.ViewModels;
    using WelriTia.Utility;

    public partial class ArticleListView : WelriTia.Braterix.Control.MyPhoneApplicationPage
    {
        /// <summary>
        /// Null between OnNavigatedFrom and the next OnNavigatedTo; OnNavigatedTo refills it from
        /// State, and Loaded creates a new one if State held none.
        /// </summary>
        ViewModels.ArticleListViewModel vm;
        /// <summary>
        /// Built in OnNavigatedTo from the query string and used by Loaded as the fallback link,
        /// and by search, favourites and tile pinning.
        /// </summary>
        Models.DiscussionBoard board = null;
        /// <summary>
        /// Found on Loaded and used by NavToPage to jump back to the top; it may stay null, which
        /// NavToPage checks.
        /// </summary>
        private ScrollViewer scrollViewer;
        /// <summary>
        /// Set true only by AddHomeButton; from then on app bar indexes are offset by one and the
        /// back key handler is attached on each navigation.
        /// </summary>
        private bool showHomeButton = false;
        /// <summary>
        /// Null until the first CheckNightMode, which only records the setting; later calls compare
        /// against it to detect a change.
        /// </summary>
        private bool? nightModeEnabled = null;
        /// <summary>
        /// Only wires Loaded and Unloaded; loading is left to Loaded so that it runs after
        /// OnNavigatedTo has set vm and board.
        /// </summary>
        public ArticleListView()
        {
            try
            {
                InitializeComponent();
                this.Loaded += new RoutedEventHandler(ArticleListView_Loaded);
                this.Unloaded += new RoutedEventHandler(ArticleListView_Unloaded);
            }
            catch (Exception) { }
        }

        ~ArticleListView()
        {
            Logger.Log("ArticleListView finilized");
        }

        /// <summary>
        /// Detaches only itself; the Loaded handler stays attached, so it runs again each time the
        /// page is shown.
        /// </summary>
        void ArticleListView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Unloaded -= new RoutedEventHandler(ArticleListView_Unloaded);
            }
            catch (Exception) { }
        }

        void ArticleListView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                scrollViewer = Utilities.FindScrollerViewer(this.listBox_ArticleThreads) as ScrollViewer;

                if (this.vm == null)
                {
                    this.vm = new ViewModels.ArticleListViewModel();
                }

                if (this.DataContext != this.vm)
                {
                    this.DataContext = this.vm;
                }

                // Uses the view model's curLink when it has one, otherwise the board link taken
                // from the query string.
                string boardLink = vm.curLink == null ? board.Link : vm.curLink;
                this.vm.LoadData(boardLink, false, LoadDataUICallBack);
                // Applies the links the view model already holds right away, before the load
                // started above reports back through LoadDataUICallBack.
                UpdateAppBar(vm.NavLinks);
                UpdatePinToStartMenu();
            }
            catch (Exception)
            {
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            try
            {
                // Null when nothing was saved, in which case Loaded creates a new view model; a
                // restored one gets AfterSerialization to pair with BeforeSerialization in
                // OnNavigatedFrom.
                this.vm = Utilities.GetValue<ViewModels.ArticleListViewModel>(State, "ArticleListVM", null);
                if (vm != null)
                {
                    vm.AfterSerialization();
                }
                // Both values are URL-decoded here because PinToStart_Click and the callers encode
                // them into the query string.
                string boardName = HttpUtility.UrlDecode(Utilities.GetValue<string>(this.NavigationContext.QueryString, "board", null));
                string boardLink = HttpUtility.UrlDecode(Utilities.GetValue<string>(this.NavigationContext.QueryString, "ArticleLink", null));
                board = new Models.DiscussionBoard(boardName, boardLink);

                TitleBlock.Text = boardName;
                // Clearing the selection lets a tap on the same thread raise SelectionChanged
                // again after coming back to this page.
                this.listBox_ArticleThreads.SelectedIndex = -1;

                // The showHomeButton check keeps a second home button from being added when this
                // page instance is navigated to again.
                if (this.NavigationContext.QueryString.ContainsKey("fromTile") && !showHomeButton)
                {
                    AccountManagerViewModel.SharedInstance.Login(false);
                    // The main page that loads the saved boards is skipped; 收藏版块 checks and rewrites them.
                    FavoriateBoardViewModel.SharedInstance.LoadData();
                    AddHomeButton();
                }

                if (showHomeButton)
                {
                    // Attached on each arrival and detached in OnNavigatedFrom, so only one
                    // handler is active at a time.
                    this.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(ArticleListView_BackKeyPress);
                }

                if (this.DataContext == null)
                {
                    this.DataContext = this.vm;
                }

                // When the page foreground no longer matches the theme resource, backgrounds and
                // foreground are reset from the resource brushes.
                if (((SolidColorBrush)this.Foreground).Color != (Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush).Color)
                {
                    this.Background = Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush;
                    LayoutRoot.Background = Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush;
                    this.Foreground = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
                }

                CheckNightMode();

                base.OnNavigatedTo(e);
            }
            catch (Exception) { }
        }
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                // NOTE 设置 DataContext 为空是为了防止用户 back 键返回上一页的时候刷新数据。
                // NOTE 同时也是为了下面页面能响应 OnNavigatedTo 事件加载数据(即使返回键)。
                // NOTE 如果把 LoadData 放在 Constructor，会遇到上面问题。
                if (showHomeButton)
                {
                    this.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(ArticleListView_BackKeyPress);
                }
                // Callbacks are cleaned before BeforeSerialization and SaveState, so the saved
                // view model holds no reference back to this page.
                this.DataContext = null;
                vm.CleanupCallBacks();
                vm.BeforeSerialization();
                Utilities.SaveState(State, "ArticleListVM", vm);
                // NOTE 是为了下次进此页面能显示进度
                vm.ShowNetworkError = false;
                // Dropping the reference makes the next OnNavigatedTo take the copy saved in
                // State.
                vm = null;
                base.OnNavigatedFrom(e);
            }
            catch (Exception) { }
        }

        private void articleThreadList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox listBox = sender as ListBox;
                // SelectedItem is null when OnNavigatedTo resets SelectedIndex to -1, and that
                // change must not navigate.
                if (listBox == null || listBox.SelectedItem == null)
                {
                    return;
                }
                Models.ArticleThreadInfo info = listBox.SelectedItem as Models.ArticleThreadInfo;
                StringBuilder sb = new StringBuilder();
                // Title and link are URL-encoded so characters such as & or = inside them cannot
                // split the query string.
                sb.AppendFormat("/ArticleView.xaml?{0}={1}", "ArticleTitle", HttpUtility.UrlEncode(info.Title));
                sb.AppendFormat("&{0}={1}", "ArticleLink", HttpUtility.UrlEncode(info.Link));

                this.NavigationService.Navigate(new Uri(sb.ToString(), UriKind.Relative));
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Passed to every view model load so the bar follows each newly loaded page.
        /// </summary>
        private void LoadDataUICallBack(NavigationLinks links)
        {
            UpdateAppBar(links);
        }

        /// <summary>
        /// Positions in ApplicationBar.Buttons without the home button; with it, GetAppBarButton
        /// adds one, e.g. PrevPage 1 becomes 2.
        /// </summary>
        enum IconButton
        {
            Refresh = 0,
            PrevPage = 1,
            NextPage = 2,
            Search = 3
        };

        /// <summary>
        /// Values start at 1, so menu position 0 has no name here; GetAppBarMenuItem adds one when
        /// the home button is shown.
        /// </summary>
        enum MenuItem
        {
            FirstPage = 1,
            NewArticle = 2,
            PinToStart = 3
        };

        /// <summary>
        /// Returns null for an index outside the current button list; every caller checks for null
        /// before using the result.
        /// </summary>
        ApplicationBarIconButton GetAppBarButton(IconButton buttonIndex)
        {
            ApplicationBarIconButton button = null;
            try
            {
                int iIndex = (int)buttonIndex;
                if (showHomeButton)
                {
                    iIndex++;
                }

                if (iIndex >= 0 && iIndex < ApplicationBar.Buttons.Count)
                {
                    button = ApplicationBar.Buttons[iIndex] as ApplicationBarIconButton;
                }
            }
            catch (Exception) { }

            return button;
        }

        /// <summary>
        /// AddHomeButton inserts a search item at position 0, so FirstPage 1 becomes 2 once
        /// showHomeButton is true.
        /// </summary>
        ApplicationBarMenuItem GetAppBarMenuItem(MenuItem itemIndex)
        {
            ApplicationBarMenuItem item = null;
            try
            {
                int iIndex = (int)itemIndex;
                if (showHomeButton)
                {
                    iIndex++;
                }

                if (iIndex >= 0 && iIndex < ApplicationBar.MenuItems.Count)
                {
                    item = ApplicationBar.MenuItems[iIndex] as ApplicationBarMenuItem;
                }
            }
            catch (Exception) { }

            return item;
        }

        /// <summary>
        /// Posted to the dispatcher because the callback may arrive off the UI thread; vm is read
        /// when the lambda runs, not when it is queued.
        /// </summary>
        private void UpdateAppBar(NavigationLinks links)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    ApplicationBarMenuItem item = null;
                    if ((item = GetAppBarMenuItem(MenuItem.FirstPage)) != null)
                    {
                        // Null links or an empty FirstPage disable the entry, e.g. a page with no
                        // first-page link greys out that menu item.
                        item.IsEnabled = (links != null && !string.IsNullOrEmpty(links.FirstPage)) ? true : false;
                    }

                    if ((item = GetAppBarMenuItem(MenuItem.NewArticle)) != null)
                    {
                        // New article and search are enabled only once the view model reports its
                        // data as loaded.
                        item.IsEnabled = vm.LoadingStatus.IsDataLoaded;
                    }

                    ApplicationBarIconButton button = null;
                    if ((button = GetAppBarButton(IconButton.PrevPage)) != null)
                    {
                        button.IsEnabled = (links != null && !string.IsNullOrEmpty(links.PrevPage)) ? true : false;
                    }
                    if ((button = GetAppBarButton(IconButton.NextPage)) != null)
                    {
                        button.IsEnabled = (links != null && !string.IsNullOrEmpty(links.NextPage)) ? true : false;
                    }

                    if ((button = GetAppBarButton(IconButton.Search)) != null)
                    {
                        button.IsEnabled = vm.LoadingStatus.IsDataLoaded;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                }
            });
        }

        private void appbar_search_Click(object sender, System.EventArgs e)
        {
            try
            {
                try
                {
                    string itemId = vm.GetCurrentDiscussionBoardItemId();
                    // Builds a relative search URI carrying the view model's item id and the
                    // encoded board name.
                    string navUri = string.Format("/SearchView.xaml?item={0}&{1}={2}", HttpUtility.UrlEncode(itemId), "board", HttpUtility.UrlEncode(board.Name));
                    Uri uri = new Uri(navUri, UriKind.Relative);
                    this.NavigationService.Navigate(uri);
                }
                catch (Exception) { }
            }
            catch (Exception) { }
        }

        private void appbar_refresh_Click(object sender, System.EventArgs e)
        {
            try
            {
                this.vm.RefreshData(LoadDataUICallBack);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Next uses the NextPage link through NavToPage, while previous goes through the view
        /// model's NavigateBack instead of the PrevPage link.
        /// </summary>
        private void appbar_next_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (vm.NavLinks != null)
                {
                    NavToPage(vm.NavLinks.NextPage);
                }
            }
            catch (Exception) { }
        }

        private void appbar_prev_Click(object sender, System.EventArgs e)
        {
            try
            {
                this.vm.NavigateBack(LoadDataUICallBack);
            }
            catch (Exception) { }
        }

        private void ApplicationBarMenuItem_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Hands the current board to the shared favourites view model.
                FavoriateBoardViewModel.SharedInstance.AddBoardToFavoriate(board);
            }
            catch (Exception) { }
        }

        private void FirstPageMenu_Click(object sender, System.EventArgs e)
        {
            try
            {
                if (vm.NavLinks != null)
                {
                    NavToPage(vm.NavLinks.FirstPage);
                }
            }
            catch (Exception) { }
        }

        private void newArticleMenu_Click(object sender, System.EventArgs e)
        {
            try
            {
                string link = vm.ComposeNewArticleLink;
                // Nothing happens when the loaded page gave the view model no compose link.
                if (string.IsNullOrEmpty(link))
                {
                    return;
                }
                Uri uri = new Uri("/PostNewArticle.xaml?type=composenew&link=" + System.Net.HttpUtility.UrlEncode(link), UriKind.Relative);
                this.NavigationService.Navigate(uri);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Empty links are ignored; otherwise the page is loaded and the list is scrolled back to
        /// the top.
        /// </summary>
        private void NavToPage(string pageLink)
        {
            try
            {
                if (!string.IsNullOrEmpty(pageLink))
                {
                    this.vm.LoadData(pageLink, false, LoadDataUICallBack);
                    if (this.scrollViewer != null)
                    {
                        this.scrollViewer.ScrollToVerticalOffset(0.0f);
                    }
                }
            }
            catch (Exception) { }
        }

        private void AddHomeButton()
        {
            try
            {
                ApplicationBarIconButton homeBtn = new ApplicationBarIconButton();
                homeBtn.IconUri = new Uri("/Resources/Dark/home.png", UriKind.Relative);
                homeBtn.Text = "首页";

                // remove "search" button first, then insert home button as first item
                ApplicationBar.Buttons.RemoveAt((int)IconButton.Search);
                // The removal above must come before this insert, because it uses Search's index
                // from before the list shifts by one.
                ApplicationBar.Buttons.Insert(0, homeBtn);
                homeBtn.Click += new EventHandler(NavigateToHomePage);

                // insert "search" button and menu item back
                ApplicationBarMenuItem searchMenuItem = new ApplicationBarMenuItem();
                searchMenuItem.Text = "查询";
                searchMenuItem.Click += new EventHandler(appbar_search_Click);
                // Search moves from the buttons to menu position 0, which is the shift
                // GetAppBarMenuItem's +1 follows.
                ApplicationBar.MenuItems.Insert(0, searchMenuItem);

                // Set last, so if a step above throws, the indexes stay unshifted.
                showHomeButton = true;
            }
            catch (Exception) { }
        }

        private void NavigateToHomePage(object sender, EventArgs e)
        {
            try
            {
                string mainPageUri = @"/MainPage.xaml";
                this.NavigationService.Navigate(new Uri(mainPageUri, UriKind.Relative));
            }
            catch (Exception) { }
        }

        private void UpdatePinToStartMenu()
        {
            try
            {
                // The name is encoded the same way as in the tile URI built by PinToStart_Click,
                // so the Contains match can find that tile.
                string boardName = HttpUtility.UrlEncode(board.Name);
                string boardLink = board.Link;

                var curTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("board=" + boardName));
                if (curTile != null)
                {
                    // Called from Loaded and after an unpin; a pin leaves the app, so its label is
                    // updated on the next Loaded.
                    GetAppBarMenuItem(MenuItem.PinToStart).Text = "从手机主页删除";
                }
                else
                {
                    // The menu item is looked up through GetAppBarMenuItem, so the label lands on
                    // the right entry whether or not the home button was added.
                    GetAppBarMenuItem(MenuItem.PinToStart).Text = "添加到手机主页";
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Without a tile for this board, creates one whose URI carries board, ArticleLink and
        /// fromTile=1, which OnNavigatedTo checks to add the home button. With a tile, asks for
        /// confirmation and deletes it.
        /// </summary>
        private void PinToStart_Click(object sender, System.EventArgs e)
        {
            try
            {
                string boardName = HttpUtility.UrlEncode(board.Name);
                string boardLink = HttpUtility.UrlEncode(board.Link);
                var curTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("board=" + boardName));
                if (curTile == null)
                {
                    StandardTileData data = new StandardTileData
                    {
                        Title = board.Name,
                        BackgroundImage = new Uri("/Resources/Tile-173x173.png", UriKind.Relative),
                        BackTitle = "天涯社区",
                        BackContent = board.Name
                    };

                    StringBuilder sb = new StringBuilder();
                    sb.AppendFormat("/ArticleListView.xaml?{0}={1}", "board", HttpUtility.UrlEncode(board.Name));
                    sb.AppendFormat("&{0}={1}&fromTile=1", "ArticleLink", HttpUtility.UrlEncode(board.Link));
                    ShellTile.Create(new Uri(sb.ToString(), UriKind.Relative), data);
                }
                else
                {
                    int? iResult = Utilities.ShowMessage("提示", "从手机主页删除快捷图标", new string[] { "确认", "取消" });
                    // Any result other than 0, the first button, leaves the tile in place.
                    if (((int)iResult != 0))
                    {
                        return;
                    }

                    curTile.Delete();
                    // The label is refreshed right after deleting; pinning leaves the page, so
                    // that case is handled on the next Loaded.
                    UpdatePinToStartMenu();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        void ArticleListView_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (showHomeButton)
                {
                    int? iResult = Utilities.ShowMessage("提示", " ", new string[] { "退出程序", "返回主页面" });
                    // Only the second choice cancels the back press and goes to the main page; any
                    // other answer lets back proceed.
                    if (iResult == 1)
                    {
                        e.Cancel = true;
                        NavigateToHomePage(null, null);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Takes the text between "item=" and the next "&amp;" in the board link, and returns
        /// "test" when that comes back empty.
        /// </summary>
        string GetDiscussionBoardID()
        {
            string discussID = "";
            try
            {
                //http://bbs.braterix.cn/list.jsp?item=588&grade=0&order=1
                discussID = WelriTia.Utility.String_Extention.Substring(board.Link, "item=", "&");
                if (string.IsNullOrEmpty(discussID))
                {
                    discussID = "test";
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }

            return discussID;
        }

        /// <summary>
        /// Example: the first visit records false; if night mode is then switched on and the user
        /// returns, true differs from false, the new value is stored and ApplyTheme runs.
        /// </summary>
        private void CheckNightMode()
        {
            bool updateTheme = false;
            if(!nightModeEnabled.HasValue)
            {
                nightModeEnabled = SettingManager.EnableNightMode;
                return;
            }

            if (nightModeEnabled.Value != SettingManager.EnableNightMode)
            {
                nightModeEnabled = SettingManager.EnableNightMode;
                updateTheme = true;
            }

            if (updateTheme)
            {
                ApplyTheme();
            }
        }

        private void ApplyTheme()
        {
            // Takes whatever brushes the application resources hold at this moment.
            LayoutRoot.Background = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
            this.Background = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
            // Foreground is set from the foreground brush resource.
            this.Foreground = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
            // The resource is cast to Color, so it has to be stored as a Color and not as a brush.
            this.ApplicationBar.BackgroundColor = (Color)Application.Current.Resources["AppBarBackgroundColor"];
        }
    }
}
