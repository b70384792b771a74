/*
 * Runs the main feed page: a panorama with a feed item bound to the shared
 * WBGuangChangViewModel.Instance and a menu list that opens other pages. Arriving binds the view
 * model and restores the panorama index from page State; leaving unbinds it, caches its data and
 * saves the index. A tile launch (fromTile query) logs in, inserts a home button at the front of
 * the application bar and hooks the back key. Because that insertion shifts every button by one,
 * GetAppBarButton offsets its lookups while showHomeButton is set. The pin button creates or
 * deletes a start tile that reopens this page with fromTile=1.
 */
using System;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.IO;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.WeiBo;
using WelriTia.Braterix.ViewModels;
using System.ComponentModel;
using WelriTia.Utility;

namespace WelriTia.Braterix {
    public partial class WeiBoMainPage : MyPhoneApplicationPage {
        #region fields
        /// <summary>
        /// Key under which the selected panorama index is kept in page State between navigations.
        /// </summary>
        const string PanoramIndexKey = "PanoramIndex";
        /// <summary>
        /// Set only after AddHomeButton has inserted its button at position 0; it shifts app bar
        /// indices and turns on the back-key prompt.
        /// </summary>
        bool showHomeButton;
        #endregion

        #region initilize
        public WeiBoMainPage() {
            InitializeComponent();
            Loaded += new RoutedEventHandler(WeiBoMainPage_Loaded);
        }
        /// <summary>
        /// A failure while labelling the pin button is swallowed so the page still finishes
        /// loading.
        /// </summary>
        void WeiBoMainPage_Loaded(object sender, RoutedEventArgs e) {
            try {
                UpdatePinButton();
            } catch (Exception) {
            }
        }
        #endregion

        #region overrides
        /// <summary>
        /// Clearing the DataContexts drops the controls' bindings to the shared singleton before
        /// its data is cached. Removing the back handler here pairs with the subscription in
        /// OnNavigatedTo, so repeated visits keep only one handler attached.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e) {
            ArticleContentViewer.ClearLoadingStack();
            this.guangchangProgressBar.DataContext = null;
            this.WeiboListBox.DataContext = null;
            WBGuangChangViewModel.Instance.CacheData();
            Utilities.SaveState(this.State, PanoramIndexKey, this.panorama.SelectedIndex);
            if (showHomeButton) {
                BackKeyPress -= WeiboMainPage_BackKeyPress;
            }
            base.OnNavigatedFrom(e);
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e) {
            ArticleContentViewer.ClearLoadingStack();
            this.guangchangProgressBar.DataContext = WBGuangChangViewModel.Instance;
            this.WeiboListBox.DataContext = WBGuangChangViewModel.Instance;
            this.Main_Menus_List_Box.SelectedIndex = -1;

            // Defaults to 1 when nothing was saved; an out-of-range value, e.g. 5 with three
            // items, falls back to 0.
            int idx = Utilities.GetValue(this.State, PanoramIndexKey, 1);
            idx = ((idx >= 0) && idx < this.panorama.Items.Count) ? idx : 0;
            this.panorama.DefaultItem = this.panorama.Items[idx];
            // Only a restored index of 0 starts a non-forced load here; later switches to the feed
            // item load through panorama_SelectionChanged.
            if (idx==0) {
                WBGuangChangViewModel.Instance.LoadData(false);
            }

            UpdateTheme();
            // The showHomeButton check stops a return navigation from inserting a second home
            // button.
            if (NavigationContext.QueryString.ContainsKey("fromTile") && showHomeButton==false) {
                AccountManagerViewModel.SharedInstance.Login(false);
                AddHomeButton();
            }
            if (showHomeButton) {
                BackKeyPress += new EventHandler<CancelEventArgs>(WeiboMainPage_BackKeyPress);
            }
            base.OnNavigatedTo(e);
        }
        #endregion
       
        #region eventHandlers
        /// <summary>
        /// Refresh passes true, unlike the false used on arrival and on panorama switches.
        /// </summary>
        private void RefreshBtn_Click(object sender, EventArgs e) {
            WBGuangChangViewModel.Instance.LoadData(true);
        }

        /// <summary>
        /// SelectedIndex is reset to -1 on arrival and on panorama switches, which raises this
        /// event again; the early return ignores that reset, and the reset lets the same entry be
        /// tapped twice.
        /// </summary>
        private void Main_Menus_List_Box_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (this.Main_Menus_List_Box.SelectedIndex == -1) {
                return;
            }
            string uri = "/WeiboMyPage.xaml";
            // Indexes 0 to 2 pick a page; any other index keeps the WeiboMyPage default.
            switch (this.Main_Menus_List_Box.SelectedIndex) {
                case 0:
                    uri = "/WeiboMyPage.xaml";
                    break;
                case 1:
                    uri = "/WeiboPaihang.xaml";
                    break;
                case 2:
                    uri = "/SettingsPage.xaml";
                    break;
            }
            this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        /// <summary>
        /// Refresh and new-post buttons are enabled only while the feed item is selected; other
        /// items disable them and clear the menu selection.
        /// </summary>
        private void panorama_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            ApplicationBarIconButton refreshButton = GetAppBarButton(IconButton.Refresh);
            ApplicationBarIconButton newWeiboButton = GetAppBarButton(IconButton.NewWeibo);
            if (e.AddedItems[0] == this.panoramaItem_Guangchang) {
                WBGuangChangViewModel.Instance.LoadData(false);
                refreshButton.IsEnabled = true;
                newWeiboButton.IsEnabled = true;
                return;
            }
            this.Main_Menus_List_Box.SelectedIndex = -1;
            refreshButton.IsEnabled = false;
            newWeiboButton.IsEnabled = false;
        }

        /// <summary>
        /// The document's ForwardLink is URL-encoded into the link parameter that WeiboPostNew
        /// decodes; any exception, including a missing document, is swallowed.
        /// </summary>
        private void WeiboContentViewer_ForwardButtonClick(object sender, RoutedEventArgs e) {
            try {
                WeiBoDocument weibo = null;
                WeiboContentViewer viewer = sender as WeiboContentViewer;
                if (viewer!=null) {
                    weibo = viewer.DataContext as WeiBoDocument;
                }
                string uri = "/WeiboPostNew.xaml?type=forward&link=" + HttpUtility.UrlEncode(weibo.ForwardLink);
                NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            } catch (Exception) {
            }
        }
        /// <summary>
        /// Same flow as forwarding, but sends type=reply with the ReviewsPageLink.
        /// </summary>
        private void WeiboContentViewer_ReviewButtonClick(object sender, RoutedEventArgs e) {
            try {
                WeiBoDocument weibo = null;
                WeiboContentViewer viewer = sender as WeiboContentViewer;
                if (viewer != null) {
                    weibo = viewer.DataContext as WeiBoDocument;
                }
                string uri = "/WeiboPostNew.xaml?type=reply&link=" + HttpUtility.UrlEncode(weibo.ReviewsPageLink);
                NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            } catch (Exception) {
            }
        }
        /// <summary>
        /// A new post carries a fixed compose address as its link, which WeiboPostNew later passes
        /// to SubmitNewWeibo.
        /// </summary>
        private void appbar_new_Click(object sender, EventArgs e) {
            try {
                string uri = "/WeiboPostNew.xaml?type=new&link=" + HttpUtility.UrlEncode("http://3g.braterix.cn/tw/compose.jsp");
                NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            } catch (Exception) {
            }
        }
        #endregion

        #region privates
        /// <summary>
        /// The app bar is customised only when the theme brush differs from the current background,
        /// so returns with an unchanged theme skip it.
        /// </summary>
        private void UpdateTheme() {
            ImageBrush background = Application.Current.Resources["PanoramaBackgroundImg"] as ImageBrush;
            if (this.panorama.Background != background) {
                this.panorama.Background = background;
                CustomizeAppBar();
            }
        }
        /// <summary>
        /// When ShowMessage returns 1 the back press is cancelled and the page goes to MainPage
        /// instead; any other result lets the back navigation proceed.
        /// </summary>
        void WeiboMainPage_BackKeyPress(object sender, CancelEventArgs e) {
            try {
                if (showHomeButton) {
                    int? choice = Utilities.ShowMessage("提示", " ", "退出程序", "返回主页面");
                    if (choice.Value == 1) {
                        e.Cancel = true;
                        NavigateToHomePage(null, null);
                    }
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Declaration order matches button positions without the home button: Refresh 0, NewWeibo
        /// 1, PinToStart 2.
        /// </summary>
        private enum IconButton { Refresh, NewWeibo, PinToStart };
        /// <summary>
        /// With the home button present, PinToStart (2) maps to index 3. Returns null when the
        /// index falls outside the bar's button count or the lookup throws.
        /// </summary>
        ApplicationBarIconButton GetAppBarButton(IconButton buttonIndex) {
            ApplicationBarIconButton iconButton = null;
            try {
                int idx = (int)buttonIndex;
                if (showHomeButton) {
                    idx++;
                }
                if (idx >= 0 && idx < base.ApplicationBar.Buttons.Count) {
                    iconButton = base.ApplicationBar.Buttons[idx] as ApplicationBarIconButton;
                }
            } catch (Exception) {
            }
            return iconButton;
        }

        /// <summary>
        /// showHomeButton is set last, so index shifting in GetAppBarButton starts only once the
        /// insert has succeeded.
        /// </summary>
        private void AddHomeButton() {
            try {
                ApplicationBarIconButton homeBtn = new ApplicationBarIconButton();
                homeBtn.IconUri = new Uri("/Resources/Dark/home.png", UriKind.Relative);
                homeBtn.Text = "首页";
                this.ApplicationBar.Buttons.Insert(0, homeBtn);
                homeBtn.Click += new EventHandler(NavigateToHomePage);
                this.showHomeButton = true;
            } catch (Exception) {
            }
        }
        private void NavigateToHomePage(object sender, EventArgs e) {
            try {
                string uri = "/MainPage.xaml";
                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            } catch (Exception) {
            }
        }
        /// <summary>
        /// Labels the button "pin" when no active tile's URI contains the page name, otherwise
        /// "unpin".
        /// </summary>
        private void UpdatePinButton() {
            try {
                var shellTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("WeiBoMainPage.xaml"));
                var appbarButton = GetAppBarButton(IconButton.PinToStart);
                if (shellTile == null && appbarButton != null) {
                    appbarButton.Text = "pin";
                    appbarButton.IconUri = new Uri("/Resources/Dark/appbar.pin.png", UriKind.RelativeOrAbsolute);
                } else {
                    appbarButton.Text = "unpin";
                    appbarButton.IconUri = new Uri("/Resources/Dark/appbar.unpin.png", UriKind.RelativeOrAbsolute);
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// A missing tile is created with the fromTile=1 query that OnNavigatedTo reacts to. An
        /// existing tile is deleted only when the confirmation returns 0, after which the button
        /// label is refreshed.
        /// </summary>
        private void PinBtn_Click(object sender, EventArgs e) {
            try {
                var shellTile = ShellTile.ActiveTiles.
                    FirstOrDefault(x => x.NavigationUri.ToString().Contains("WeiBoMainPage.xaml?fromTile=1"));
                if (shellTile == null) {
                    var tileData = new StandardTileData() {
                        Title = "天涯微博",
                        BackgroundImage = new Uri("/Resources/mBlog-Tile.png", UriKind.RelativeOrAbsolute),
                    };
                    string tileUri = "/WeiBoMainPage.xaml?fromTile=1";
                    ShellTile.Create(new Uri(tileUri, UriKind.RelativeOrAbsolute), tileData);
                } else {
                    int? choice = Utilities.ShowMessage("提示", "从开始页面删除【天涯微博】快捷图标?", "确认", "取消");
                    if (choice.Value == 0) {
                        shellTile.Delete();
                        UpdatePinButton();
                    }
                }
            } catch (Exception) {
            }
        }
        #endregion
    }
}
