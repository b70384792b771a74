/*
 * Code-behind for a Pivot page with three ranking lists: main board, sub board and city board.
 * Each list is filled through the shared ReBangViewModel. When a pivot item loads, the page asks
 * the view model for that item's category and shows its list; when the item unloads, the list is
 * hidden. Tapping an article opens ArticleView with the article's title and link. When the page is
 * opened from its start tile, it logs in, puts a home button first on the app bar and hooks the
 * back key. The showHomeButton flag then shifts every app bar button index by one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using System.Windows.Media;
using WelriTia.Utility.Control;
using Microsoft.Phone.Tasks;
using System.Text;
using WelriTia.Braterix.Utility;
using System.ComponentModel;
using Microsoft.Phone.Info;

namespace WelriTia.Braterix
{
    public partial class BrateRixRebang : Control.MyPhoneApplicationPage
    {
        #region Constructor

        public BrateRixRebang()
        {
            InitializeComponent();
            // Loaded can fire again each time the page re-enters the visual tree, so the handler
            // below must tolerate repeated calls.
            this.Loaded += new RoutedEventHandler(BrateRixRebang_Loaded);
        }

        private void BrateRixRebang_Loaded(object sender, RoutedEventArgs e)
        {
            // The view model is fetched and bound only on the first Loaded; later Loaded events
            // reuse it and only refresh the pin button.
            if (vm == null)
            {
                vm = ReBangViewModel.Instance;
                DataContext = vm;
            }

            // Runs on every Loaded so the pin/unpin label matches the tiles that exist when the
            // page appears.
            UpdatePinButton();
            Logger.Log("Page Loaded");
        }

        #endregion

        #region Mehtods

        #region Event Handlers

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            vm.ShowNetworkError = false;
            if (showHomeButton)
            {
                // OnNavigatedTo adds this handler on every visit with the home button shown, so
                // removing it here keeps at most one subscription.
                BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(BraterixRebang_BackKeyPress);
            }

            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Clearing all three selections lets the same article be tapped again after coming
            // back; the resulting SelectionChanged with no selected item is ignored by
            // articleList_SelectionChanged.
            listBox_CityBoard.SelectedIndex = -1;
            listBox_SubBoard.SelectedIndex = -1;
            listBox_MainBoard.SelectedIndex = -1;

            // Only the presence of the key matters; the tile created in PinBtn_Click carries
            // fromTile=1.
            if (this.NavigationContext.QueryString.ContainsKey("fromTile"))
            {
                // The showHomeButton guard makes the login and home-button insertion happen once
                // per page instance, even across repeated tile launches.
                if (!showHomeButton)
                {
                    AccountManagerViewModel.SharedInstance.Login(false);
                    AddHomeButton();
                } 
            }

            if (showHomeButton)
            {
                BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(BraterixRebang_BackKeyPress);
            }

            CheckNightMode();
            base.OnNavigatedTo(e);
        }

        private void articleList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox listBox = sender as ListBox;
                // Returns on a cleared selection, such as the one OnNavigatedTo causes by setting
                // SelectedIndex to -1.
                if (listBox == null || listBox.SelectedItem == null)
                {
                    return;
                }

                string link = null;
                string title = null;
                ArticleThreadInfo article = listBox.SelectedItem as ArticleThreadInfo;
                if (article != null)
                {
                    // Both values are URL-encoded so characters such as '&' or '=' inside a title
                    // or link cannot split the query string. Items that are not ArticleThreadInfo
                    // are ignored.
                    link = System.Net.HttpUtility.UrlEncode(article.Link);
                    title = System.Net.HttpUtility.UrlEncode(article.Title);

                    StringBuilder sb = new StringBuilder("/ArticleView.xaml?");
                    sb.Append("ArticleTitle=" + title);
                    sb.Append("&ArticleLink=" + link);

                    this.NavigationService.Navigate(new System.Uri(sb.ToString(), UriKind.Relative));
                }
            }
            catch (Exception)
            {
            }
        }

        private void Pivot_LoadingPivotItem(object sender, PivotItemEventArgs e)
        {
            // Intentionally does nothing; loading happens in Pivot_LoadedPivotItem.
            return;
        }

        private void Pivot_UnloadedPivotItem(object sender, PivotItemEventArgs e)
        {
            PivotItem item = e.Item;
            if (item != null)
            {
                // Hides the list of a pivot item once it leaves view; Pivot_LoadedPivotItem makes
                // it visible again.
                SetPivotItemVisibility(item, Visibility.Collapsed);
            }
        }

        private void Pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            Logger.Log("PivotItem loaded");
            PivotItem item = e.Item;
            if (item == null)
            {
                return;
            }

            TopRankPageCategory category = GetCurrentDisplayedCategory(item);
            // Passes false for the second argument, while RefreshBtn_Click passes true for the
            // same category.
            vm.LoadData(category, false);
            SetPivotItemVisibility(item, Visibility.Visible);
        }

        private TopRankPageCategory GetCurrentDisplayedCategory(PivotItem item)
        {
            // Any item that is not one of the three pivot items, including null, falls back to
            // MainBoard.
            TopRankPageCategory category = TopRankPageCategory.MainBoard;
            if (item == pivotItemMainBoard)
            {
                category = TopRankPageCategory.MainBoard;
            }
            else if (item == pivotItemSubBoard)
            {
                category = TopRankPageCategory.SubBoard;
            }
            else if (item == pivotItemCityBoard)
            {
                category = TopRankPageCategory.CityBoard;
            }

            return category;
        }

        private void SetPivotItemVisibility(PivotItem item, Visibility visibility)
        {
            if (item == pivotItemMainBoard)
            {
                this.listBox_MainBoard.Visibility = visibility;
            }
            else if (item == pivotItemSubBoard)
            {
                this.listBox_SubBoard.Visibility = visibility;
            }
            else if (item == pivotItemCityBoard)
            {
                this.listBox_CityBoard.Visibility = visibility;
            }
        }

        private ApplicationBarIconButton GetAppBarButton(IconButton buttonIndex)
        {
            ApplicationBarIconButton btn = null;
            try
            {
                // The enum values are positions without the home button. AddHomeButton inserts at
                // 0, so every index moves up by one; for example, PinToStart 1 becomes button 2.
                // An out-of-range index yields null.
                int index = (int)buttonIndex;
                if (showHomeButton)
                {
                    index++;
                }

                if (index >= 0 && index < ApplicationBar.Buttons.Count)
                {
                    btn = ApplicationBar.Buttons[index] as ApplicationBarIconButton;
                }

            }
            catch (Exception)
            {
            }

            return btn;
        }

        private void AddHomeButton()
        {
            try
            {
                ApplicationBarIconButton homeBtn = new ApplicationBarIconButton();
                homeBtn.IconUri = new System.Uri("/Resources/Dark/home.png", UriKind.Relative);
                homeBtn.Text = "首页";
                // Inserting at position 0 is what GetAppBarButton compensates for when
                // showHomeButton is true.
                ApplicationBar.Buttons.Insert(0, homeBtn);
                homeBtn.Click += new EventHandler(NavigateToHomePage);
                // Set only after the insert succeeded; if anything above throws, the flag stays
                // false and button indexes are not shifted.
                showHomeButton = true;
            }
            catch (Exception)
            {
            }
        }

        private void NavigateToHomePage(object sender, EventArgs e)
        {
            try
            {
                string url = "/MainPage.xaml";
                NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
            catch (Exception)
            {
            }
        }

        private void UpdatePinButton()
        {
            try
            {
                // Matches any tile whose navigation URI contains the page name, whatever its query
                // string.
                ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("BrateRixRebang.xaml"));


                ApplicationBarIconButton btn = GetAppBarButton(IconButton.PinToStart);
                // Shows "pin" only when no matching tile exists; otherwise the button offers to
                // unpin.
                if (tile == null && btn != null)
                {
                    btn.Text = "pin to start";
                    btn.IconUri = new System.Uri("/Resources/Dark/appbar.pin.png", UriKind.RelativeOrAbsolute);
                }
                else
                {
                    btn.Text = "unpin from start";
                    btn.IconUri = new System.Uri("/Resources/Dark/appbar.unpin.png", UriKind.RelativeOrAbsolute);
                }
            }
            catch (Exception)
            {
            }
        }

        private void PinBtn_Click(object sender, EventArgs e)
        {
            try
            {

                // Looks for the tile this page creates; with no tile, one is created, and with
                // one, the user is asked before it is deleted.
                ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("BrateRixRebang.xaml?fromTile=1"));
                if (tile == null)
                {
                    StandardTileData NewTileData = new StandardTileData
                    {
                        Title = "天涯热榜",
                        BackgroundImage = new Uri("/Resources/ranking-tile.png", UriKind.RelativeOrAbsolute),
                    };

                    // The fromTile=1 query is what OnNavigatedTo later detects to add the home
                    // button.
                    string uri = "/BrateRixRebang.xaml?fromTile=1";
                    ShellTile.Create(new Uri(uri, UriKind.RelativeOrAbsolute), NewTileData);
                }
                else
                {
                    int? result = Utilities.ShowMessage("提示", "从开始页面删除【天涯热榜】快捷图标?", new string[] { "确认", "取消" });
                    // Index 0 is the first (confirm) button of the prompt; any other answer leaves
                    // the tile in place.
                    if (result.Value == 0)
                    {
                        tile.Delete();
                        // Refreshes the button label after deletion so it reads "pin to start"
                        // again.
                        UpdatePinButton();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void RefreshBtn_Click(object sender, EventArgs e)
        {
            // SelectedItem cast to PivotItem can be null, in which case
            // GetCurrentDisplayedCategory returns MainBoard.
            TopRankPageCategory category = GetCurrentDisplayedCategory(this.pivot.SelectedItem as PivotItem);
            vm.LoadData(category, true);
        }

        private void BraterixRebang_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (showHomeButton)
                {
                    // Button 0 is "exit", button 1 is "return to main page". Only choice 1 cancels
                    // the back navigation and goes to MainPage; any other result lets the back key
                    // proceed.
                    int? result = Utilities.ShowMessage("提示", " ", new string[] { "退出程序", "返回主页面" });
                    if (result.Value == 1)
                    {
                        e.Cancel = true;
                        NavigateToHomePage(null, null);
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        private void CheckNightMode()
        {
            bool shouldUpdate = false;
            // The first call only records the setting without applying the theme. Later calls
            // reapply it only when the setting changed. For example: null, then true is recorded;
            // next visit the setting is false, so false is stored and ApplyTheme runs.
            if (nightModeEnabled == null)
            {
                nightModeEnabled = SettingManager.EnableNightMode;
            }
            else if (nightModeEnabled.Value != SettingManager.EnableNightMode)
            {
                nightModeEnabled = SettingManager.EnableNightMode;
                shouldUpdate = true;
            }

            if (shouldUpdate)
            {
                ApplyTheme();
            }
        }
        private void ApplyTheme()
        {
            // Rereads the brushes and the app bar color from application resources, so the page
            // takes on whatever values those resources hold now.
            LayoutRoot.Background = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
            Background = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
            Foreground = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
            ApplicationBar.BackgroundColor = (Color)Application.Current.Resources["AppBarBackgroundColor"];
        }

        #endregion

        #endregion


        /// <summary>
        /// True once the home button is on the app bar; it drives index shifting, back-key handling
        /// and the once-only tile setup.
        /// </summary>
        bool showHomeButton = false;
        /// <summary>
        /// Positions of the app bar buttons as laid out without the home button; GetAppBarButton
        /// adds one when the home button is present.
        /// </summary>
        public enum IconButton
        {
            Refresh = 0, PinToStart = 1
        }
        ReBangViewModel vm = null;
        /// <summary>
        /// Null until the first CheckNightMode call; afterwards it holds the night-mode setting
        /// last applied to this page.
        /// </summary>
        bool? nightModeEnabled = null;
    }
}
