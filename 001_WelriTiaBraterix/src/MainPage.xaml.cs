/*
 * Drives the app's main panorama page. On Loaded it tries a login, titles the panorama with the
 * user name or a fixed text, binds and loads the favourite boards, and starts a daily version
 * check and a network check. Selecting a menu entry or a favourite board navigates to another
 * page. OnNavigatedTo clears both list selections so the same item can be tapped again, and
 * rebuilds icons and background when the theme's background brush has changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.Models;
using System.Text;
using WelriTia.Braterix.ViewModels;
using System.Windows.Media;

using System.Windows.Media.Imaging;
using Microsoft.Phone;
using Microsoft.Phone.Tasks;
using WelriTia.Braterix.Control;
using WelriTia.Utility;

namespace WelriTia.Braterix
{
    public partial class MainPage : MyPhoneApplicationPage
    {
        public Boolean UpdateUIUponThemeChanged { get; set; }

        public MainPage()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(MainPage_Loaded);
        }

        /// <summary>
        /// Entrance to the app. Necessary data are initialized here
        /// </summary>
        void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.Log("Mainpage loaded");
            try
            {
                // The header is chosen once, right after Login(false) returns, so it shows the
                // user name only if IsDataLoaded is already true then; a login that finishes later
                // does not update the header here.
                AccountManagerViewModel.SharedInstance.Login(false);
                if (AccountManagerViewModel.SharedInstance.LoadingStatus.IsDataLoaded)
                {
                    MainPanoramaItem.Header = AccountManagerViewModel.SharedInstance.UserName;
                }
                else
                {
                    MainPanoramaItem.Header = "尚未登录";
                }

                this.FavoriteBoards_ListBox.ItemsSource = FavoriateBoardViewModel.SharedInstance.FavoriateBoards;
                FavoriateBoardViewModel.SharedInstance.LoadData();

                // VersionCheckCallBack receives the version number that the check reports.
                UpdateHelper.CheckVersionDaily(VersionCheckCallBack);

                ConnectionManager.Instance.CheckNetworkAvailability();

            }
            catch (Exception)
            {

            }


        }

        private void VersionCheckCallBack( double version)
        {
            // CurVersion is parsed with the invariant culture, so "2.2" reads as 2.2 whatever the
            // phone's decimal separator is; a reported 2.3 then exceeds it and, on Mango, the
            // update button is shown.
            double current = Convert.ToDouble(Constants.CurVersion, System.Globalization.CultureInfo.InvariantCulture);
            if (version > current && WindowsPhoneVersionHelper.SharedInstance.IsMango)
            {
                // The visibility change is posted to the dispatcher so the button is changed on
                // the UI thread.
                System.Windows.Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        this.updateButton.Visibility = Visibility.Visible;
                    });
            }
        }

        /// <summary>
        /// Navigating to other pages from the main page
        /// </summary>
        private void Main_Menus_List_Box_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string urlPath = null;
            // Indexes 0 to 6 follow the order of the menu items; any other index, including the -1
            // set by OnNavigatedTo, navigates nowhere.
            switch (Main_Menus_List_Box.SelectedIndex)
            {
                case 0:
                    urlPath = "/BrateRixFocus.xaml";
                    NavigationService.Navigate(new Uri(urlPath, UriKind.Relative));
                    break;
                case 1:
                    urlPath = "/BrateRixRebang.xaml";
                    NavigationService.Navigate(new Uri(urlPath, UriKind.Relative));
                    break;
                case 2:
                    urlPath = "/NavigatorView.xaml";
                    NavigationService.Navigate(new Uri(urlPath, UriKind.Relative));
                    break;
                case 3:
                    urlPath = "/WeiBoMainPage.xaml";
                    NavigationService.Navigate(new Uri(urlPath, UriKind.Relative));
                    break;
                case 4:
                    urlPath = "/MyFavoriateView.xaml";
                    NavigationService.Navigate(new Uri(urlPath, UriKind.Relative));
                    break;
                case 5:
                    urlPath = "/MyBraterix.xaml";
                    NavigationService.Navigate(new Uri(urlPath, UriKind.Relative));
                    break;
                case 6:
                    urlPath = "/SettingsPage.xaml";
                    NavigationService.Navigate(new Uri(urlPath, UriKind.Relative));
                    break;
                default:
                   
                    break;
            }
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Resetting to -1 also raises SelectionChanged, which then hits the default case here
            // and finds no selected board in the favourites handler.
            Main_Menus_List_Box.SelectedIndex = -1;
            this.FavoriteBoards_ListBox.SelectedIndex = -1;
            CheckThemeChange();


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

        private void FavoriteBoards_ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // SelectedItem is null after the reset to -1, so the as-cast and null check skip
                // navigation in that case.
                DiscussionBoard selectedBoard = this.FavoriteBoards_ListBox.SelectedItem as DiscussionBoard;
                if (selectedBoard != null)
                {

                    StringBuilder urlBuilder = new StringBuilder();
                    // Name and link are URL-encoded so characters such as & or = in them cannot
                    // break the query string; they are passed under NavKey_Board_Name and
                    // NavKey_Link.
                    urlBuilder.AppendFormat("/ArticleListView.xaml?{0}={1}", Constants.NavKey_Board_Name, HttpUtility.UrlEncode(selectedBoard.Name));
                    urlBuilder.AppendFormat("&{0}={1}", Constants.NavKey_Link, HttpUtility.UrlEncode(selectedBoard.Link)); 
                    NavigationService.Navigate(new Uri(urlBuilder.ToString(), UriKind.RelativeOrAbsolute));


                }

            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }

        }

        private void RemoveFavsBtn_Click(object sender, RoutedEventArgs e)
        {

            // The board name is found through the item template's layout: the button's parent
            // Grid, its first child StackPanel, then that panel's second child TextBlock; changing
            // that layout makes this lookup throw.
            StackPanel par = ((((sender as Button).Parent) as Grid).Children[0] as StackPanel);
            TextBlock txt = par.Children[1] as TextBlock;
            string boardName = txt.Text;
            FavoriateBoardViewModel.SharedInstance.RemoveBoardFromFavoriate(boardName);
        }


        /// <summary>
        /// Reloads every menu icon from the URI strings in the current resources, clears the old
        /// brush's image, then assigns the resource brush that CheckThemeChange compares against.
        /// </summary>
        private void UpdateUI()
        {
            UpdateImage(hotimage, "BrateRixFocusIcon");
            UpdateImage(rebangImg, "RankingIcon");
            UpdateImage(boardImg, "BrowseForumIcon");
            UpdateImage(favoriateImg, "FavoriateIcon");
            UpdateImage(settingsImg, "SettingsIcon");
            UpdateImage(myBraterixImg, "MyBraterixIcon");
            UpdateImage(microBlogImg, "MicroBlogIcon");
            (this.panoramaControl.Background as ImageBrush).ImageSource = null; 
            this.panoramaControl.Background = Application.Current.Resources["PanoramaBackgroundImg"] as ImageBrush;
        }

        private void UpdateImage(Image img, string staticResourceKey)
        {
            try
            {
                BitmapImage image = new BitmapImage();
                // A missing resource key gives a null string, so the Uri constructor throws before
                // Source is touched, and the catch leaves the old image in place.
                image.UriSource = new Uri(Application.Current.Resources[staticResourceKey] as string, UriKind.RelativeOrAbsolute);
                img.Source = null;
                img.Source = image;
            }
            catch (Exception)
            {

            }
        }
        private void CheckThemeChange()
        {
            ImageBrush imgBrush = Application.Current.Resources["PanoramaBackgroundImg"] as ImageBrush;
            // The comparison is by reference: the UI is rebuilt only when the resources hold a
            // different brush object than the one currently set as the background.
            if (this.panoramaControl.Background != imgBrush)
            {
                UpdateUI();
            }
        }
    }


}
