/*
 * Builds the app's start panorama: on load it tries a login, titles the main item with the user
 * name or a not-logged-in label, binds the favorite boards list from the shared favorites view
 * model, and starts a daily version check. Menu and favorite selections become page navigations,
 * and a favorite's name and link are carried in the query string. OnNavigatedTo clears both
 * selections so the same entry can be tapped again after coming back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.Text;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;

namespace BrateRix
{
    public partial class MainPage : PhoneApplicationPage
    {
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Log("Mainpage loaded");
            try
            {
                //fetch favorite boards
                AccountManagerViewModel.SharedInstance.Login(false);
                // The header is chosen from IsDataLoaded as it stands right after Login(false)
                // returns, so the user name appears only when account data is already loaded at
                // that point.
                if (AccountManagerViewModel.SharedInstance.LoadingStatus.IsDataLoaded)
                {
                    MainPanoramaItem.Header = AccountManagerViewModel.SharedInstance.UserName;
                }
                else
                {
                    MainPanoramaItem.Header = "尚未登录";
                }

                // ItemsSource is set before LoadData is called. All steps share one try block, so
                // an exception from Login also skips this binding and the version check.
                FavoriteBoards_ListBox.ItemsSource = FavoriateBoardViewModel.SharedInstance.FavoriateBoards;
                FavoriateBoardViewModel.SharedInstance.LoadData();

                UpdateHelper.CheckVersionDaily(VersionCheckCallBack);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// UpdateHelper calls this with the reported version. The button change is queued on the UI
        /// dispatcher so it runs on the UI thread whichever thread delivers the callback. A version
        /// of 1 or less leaves the button as it is.
        /// </summary>
        private void VersionCheckCallBack(double version)
        {
            if (version > 1)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    updateButton.Visibility = System.Windows.Visibility.Visible;
                });
            }
        }

        //go to main page (BrateRixFocus or Hots or Settings)
        private void Main_Menus_List_Box_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string subpageUri = "";
            switch (Main_Menus_List_Box.SelectedIndex)
            {
                case 0: subpageUri = "/BrateRixFocus.xaml";
                    NavigationService.Navigate(new Uri(subpageUri, UriKind.Relative));
                    break;
                case 1: subpageUri = "/BrateRixReBang.xaml";
                    NavigationService.Navigate(new Uri(subpageUri, UriKind.Relative));
                    break;
                case 2: subpageUri = "/NavigatorView.xaml";
                    NavigationService.Navigate(new Uri(subpageUri, UriKind.Relative));
                    break;
                case 3: subpageUri = "/MyFavoriateView.xaml";
                    NavigationService.Navigate(new Uri(subpageUri, UriKind.Relative));
                    break;
                case 4: subpageUri = "/SettingsPage.xaml";
                    NavigationService.Navigate(new Uri(subpageUri, UriKind.Relative));
                    break;
                default: return;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Resetting to -1 lets a tap on the same item raise SelectionChanged again. The reset
            // itself raises SelectionChanged: the menu handler ignores it through its default
            // case, and the favorites handler ignores it because SelectedItem is then null.
            Main_Menus_List_Box.SelectedIndex = -1;
            FavoriteBoards_ListBox.SelectedIndex = -1;
            base.OnNavigatedTo(e);
        }

        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
                marketplaceDetailTask.Show();
            }
            catch (Exception)
            {                
            }
        }

        //跳转到我的收藏板块
        private void FavoriteBoards_ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                DiscussionBoard favBoard = FavoriteBoards_ListBox.SelectedItem as DiscussionBoard;
                if (favBoard != null)
                {
                    StringBuilder sb = new StringBuilder();
                    // Name and link each go through HttpUtility.UrlEncode so that characters such
                    // as & or = in them do not split the query, giving
                    // /ArticleListView.xaml?board=NAME&ArticleLink=LINK.
                    sb.AppendFormat("/ArticleListView.xaml?{0}={1}", "board", HttpUtility.UrlEncode(favBoard.Name));
                    sb.AppendFormat("&{0}={1}", "ArticleLink", HttpUtility.UrlEncode(favBoard.Link));
                    NavigationService.Navigate(new Uri(sb.ToString(), UriKind.RelativeOrAbsolute));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        //从我的收藏里面移除
        private void RemoveFavsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Finds the board name from the item template's layout: the button's parent Grid, that
            // grid's first child StackPanel, and the panel's second child TextBlock. Reordering
            // that template makes a cast return null, and this handler then throws.
            Grid itemGrid = (sender as Button).Parent as Grid;
            StackPanel infoPanel = itemGrid.Children[0] as StackPanel;
            string boardName = (infoPanel.Children[1] as TextBlock).Text;
            FavoriateBoardViewModel.SharedInstance.RemoveBoardFromFavoriate(boardName);
        }
    }
}
