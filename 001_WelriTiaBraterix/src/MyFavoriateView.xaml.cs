/*
 * Shows a page with three pivot lists (favourite, recent and cached offline articles) and turns a
 * tap on any item into navigation to ArticleView.xaml, with the article's details in the query
 * string. The page's own view model serves the favourite and recent lists, while the cached list
 * is bound to OfflineReadingViewModel.SharedInstance. Application bar buttons act on whichever
 * pivot item is selected, and the offline pivot gets two extra buttons for downloading and
 * pausing. On each navigation to the page, list selections are cleared and the page colours are
 * checked against the theme and the night-mode setting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media;
using System.Windows.Resources;
using System.Text;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;
using WelriTia.Braterix.Control;

namespace WelriTia.Braterix
{
    public partial class MyFavoriateView : MyPhoneApplicationPage
    {
        /// <summary>
        /// Created once in the constructor and used by the favourite and recent handlers below.
        /// </summary>
        FavoriateArticleViewModel vm = null;
        /// <summary>
        /// Stays null until the first CheckNightMode call, then holds the night-mode setting that
        /// was last seen, so the theme is reapplied only when the setting changes.
        /// </summary>
        bool? nightModeEnabled = null;

        // Constructor
        public MyFavoriateView()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(MyFavoriateView_Loaded);

            if(null == vm)
            {
                vm = new FavoriateArticleViewModel();
            }

            // Page bindings resolve against vm; the cached list replaces this with its own
            // DataContext in the Loaded handler.
            this.DataContext = vm;
        }

        void MyFavoriateView_Loaded(object sender, RoutedEventArgs e)
        {
            // Favourites are reloaded each time the page raises Loaded, not just once at
            // construction.
            vm.LoadFavoriateData();

            // The cached list is bound to the shared offline instance rather than to vm, so its
            // items and check-box state come from that single object.
            listBox_cachedArticles.DataContext = OfflineReadingViewModel.SharedInstance;
            listBox_cachedArticles.ItemsSource = OfflineReadingViewModel.SharedInstance.CachedArticleWrappers;
         }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // A ListBox raises SelectionChanged only when the selection changes, so clearing it
            // lets a tap on the same item navigate again; the resulting null selection is ignored
            // by the handlers.
            listBox_favoriate.SelectedIndex = -1;
            listBox_recent.SelectedIndex = -1;
            listBox_cachedArticles.SelectedIndex = -1;

            Color cl1 = (this.Foreground as SolidColorBrush).Color;
            Color cl2 = (Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush).Color;

            // If the page foreground no longer matches the theme foreground brush, the page and
            // layout root are reset to PageBackgroundBrush and the theme foreground.
            if (cl1 != cl2)
            {
                Background = Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush;
                LayoutRoot.Background = Application.Current.Resources["PageBackgroundBrush"] as SolidColorBrush;
                Foreground = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
            }

            // Runs after the reset above, so a changed night-mode setting can still override these
            // brushes through ApplyTheme.
            CheckNightMode();

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Builds the query string from the tapped favourite or recent item. Each value is
        /// URL-encoded so an '&amp;' or '=' in a title or link cannot split the parameters; for
        /// example, the title "A&amp;B" is sent as "A%26B". ArticleLink carries the current page
        /// link and ArticleFirstPageLink the first-page link.
        /// </summary>
        private void boardList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox lb = sender as ListBox;
                if (null == lb || null == lb.SelectedItem)
                {
                    return;
                }

                FavoriateArticleWrapper selected = lb.SelectedItem as FavoriateArticleWrapper;

                StringBuilder url = new StringBuilder();
                url.AppendFormat("/ArticleView.xaml?{0}={1}",
                    "ArticleTitle", HttpUtility.UrlEncode(selected.Article.Title));

                url.AppendFormat("&{0}={1}",
                    "ArticleLink", HttpUtility.UrlEncode(selected.Article.CurrentPageLink));

                url.AppendFormat("&{0}={1}",
                    "ArticleFirstPageLink", HttpUtility.UrlEncode(selected.Article.Link));

                url.AppendFormat("&{0}={1}",
                    "FromFavoriateView", "1");

                this.NavigationService.Navigate(new Uri(url.ToString(), UriKind.RelativeOrAbsolute));
            }
            catch (System.Exception ex)
            {
                // Any failure, including a selected item that is not a FavoriateArticleWrapper, is
                // only logged, and no navigation happens.
                Logger.Log(ex.ToString());
            }
        }

        private void pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            var pivotItem = e.Item;
            if (null == pivotItem)
                return;

            // firstly, Check if we need to load cached recent articles
            if (pivotItem == pivotItemRecent)
            {
                // Recent articles are loaded only when their pivot item is loaded.
                vm.LoadRecentArticles();
            }

            UpdateAppBarButtons(); 
        }

        /// <summary>
        /// Requires the application bar to already hold at least two buttons, because the extra
        /// buttons are inserted at indexes 2 and 3.
        /// </summary>
        private void UpdateAppBarButtons()
        {
            if (pivot.SelectedItem == pivotItemOffline)
            {
                ApplicationBarIconButton downloadBtn = new ApplicationBarIconButton();
                downloadBtn.IconUri = new Uri("/Resources/Dark/appbar.download.rest.png", UriKind.Relative);
                downloadBtn.Text = "下载";

                this.ApplicationBar.Buttons.Insert(2, downloadBtn);

                downloadBtn.Click += downloadButton_Click;


                ApplicationBarIconButton pauseBtn = new ApplicationBarIconButton();
                pauseBtn.IconUri = new Uri("/Resources/Dark/appbar.transport.pause.rest.png", UriKind.Relative);
                pauseBtn.Text = "暂停";

                this.ApplicationBar.Buttons.Insert(3, pauseBtn);

                pauseBtn.Click += PauseDownloading_Click;
            }
            else
            {
                if (this.ApplicationBar.Buttons.Count == 4)
                {
                    // Index 3 is removed first so that index 2 still points at the download button
                    // when it is removed.
                    this.ApplicationBar.Buttons.RemoveAt(3);
                    this.ApplicationBar.Buttons.RemoveAt(2);
                }
            }
        }

        private void PauseDownloading_Click(object sender, EventArgs e)
        {
            if (pivot.SelectedItem == pivotItemOffline)
            {
                OfflineReadingViewModel.SharedInstance.PauseDownloadingArticles();
                // Check boxes are hidden after the action, which leaves selection mode.
                OfflineReadingViewModel.SharedInstance.HideCheckBox();
            }
        }

        private void downloadButton_Click(object sender, EventArgs e)
        {
            if (pivot.SelectedItem == pivotItemOffline)
            {
                OfflineReadingViewModel.SharedInstance.StartDownloadingArticles();
                OfflineReadingViewModel.SharedInstance.HideCheckBox();
            }
        }

        /// <summary>
        /// The article to remove comes from the DataContext of the context menu item, and the
        /// handler acts only while the favourites pivot is selected.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (pivot.SelectedItem != pivotItemFav)
            {
                return;
            }

            FavoriateArticleWrapper wrapper = (FavoriateArticleWrapper)(sender as MenuItem).DataContext;
            if (null != wrapper)
            {
                vm.RemoveArticleFromFavoriate(wrapper);
            }
        }

        /// <summary>
        /// Deletes the checked items of the current pivot's list and then hides its check boxes.
        /// </summary>
        private void deleteBtn_Click(object sender, System.EventArgs e)
        {
            if (pivot.SelectedItem == pivotItemFav)
            {
                vm.DeleteFavoriateArticles();
                vm.HideCheckBoxForFavoriateArticles();
            }
            else if (pivot.SelectedItem == pivotItemRecent)
            {
                vm.DeleteHistoryArticles();
                vm.HideCheckBoxForRecentArticles();
            }
            else if (pivot.SelectedItem == pivotItemOffline)
            {
                OfflineReadingViewModel.SharedInstance.DeleteCachedArticles();
                OfflineReadingViewModel.SharedInstance.HideCheckBox();
            }
        }

        /// <summary>
        /// Toggles check-box selection mode for the list of the current pivot.
        /// </summary>
        private void showCheckBoxBtn_Click(object sender, System.EventArgs e)
        {
            if (pivot.SelectedItem == pivotItemFav)
            {
                vm.ToggleCheckBoxForFavoriateArticles();
            }
            else if (pivot.SelectedItem == pivotItemRecent)
            {
                vm.ToggleCheckBoxForRecentArticles();
            }
            else if (pivot.SelectedItem == pivotItemOffline)
            {
                OfflineReadingViewModel.SharedInstance.ToggleCheckBoxVisibility();
            }
        }

        private void listBox_cachedArticles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox lb = sender as ListBox;
                if (null == lb || null == lb.SelectedItem)
                {
                    return;
                }

                CachedArticleWrapper selected = lb.SelectedItem as CachedArticleWrapper;
                // The item's position in the shared collection is sent as CachedArticleIndex; for
                // example, the third item gives 2, and an item not found gives -1.
                int index = OfflineReadingViewModel.SharedInstance.CachedArticleWrappers.IndexOf(selected);

                StringBuilder url = new StringBuilder();
                url.AppendFormat("/ArticleView.xaml?{0}={1}",
                   "ArticleTitle", HttpUtility.UrlEncode(selected.ArticleThread.Title));

                url.AppendFormat("&{0}={1}",
                    "ArticleLink", HttpUtility.UrlEncode(selected.ArticleThread.ArticleLink));

                // Both link parameters carry ArticleLink, and CurReadingPage is sent as the page
                // number.
                url.AppendFormat("&{0}={1}",
                   "ArticleFirstPageLink", HttpUtility.UrlEncode(selected.ArticleThread.ArticleLink));

                url.AppendFormat("&{0}={1}",
                  "CachedArticleIndex", index.ToString());

                url.AppendFormat("&{0}={1}",
                  "CachedArticleCurPageNum", selected.ArticleThread.CurReadingPage.ToString());

                this.NavigationService.Navigate(new Uri(url.ToString(), UriKind.RelativeOrAbsolute));
            }
            catch (System.Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// The first call only records the setting. Later calls apply the theme when the setting
        /// differs from the recorded value; for example, false recorded and then true read leads to
        /// ApplyTheme and true being stored.
        /// </summary>
        private void CheckNightMode()
        {
            bool updateTheme = false;

            if (false == nightModeEnabled.HasValue)
            {
                nightModeEnabled = SettingManager.EnableNightMode;
            }
            else
            {
                if (nightModeEnabled != SettingManager.EnableNightMode)
                {
                    nightModeEnabled = SettingManager.EnableNightMode;
                    updateTheme = true;
                }
            }

            if (updateTheme)
            {
                ApplyTheme();
            }
        }

        private void ApplyTheme()
        {
            // Unlike OnNavigatedTo, this uses PhoneBackgroundBrush and also recolours the
            // application bar.
            LayoutRoot.Background = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
            Background = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
            Foreground = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;

            ApplicationBar.BackgroundColor = (Color)Application.Current.Resources["AppBarBackgroundColor"];
        }
    }
}
