/*
 * Shows the discussion boards under one category and lets the user open each entry. OnNavigatedTo
 * reads the category name and list link from the query string. The Loaded handler then binds a
 * navigator view model owned by this page and asks it to load that link. Picking a directory
 * reopens this page one level deeper, while picking a board opens the article list. The refresh
 * button forces a reload of the same link.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Models;
using System.Text;
using WelriTia.Utility;

namespace WelriTia.Braterix
{
    public partial class BoardListView : Control.MyPhoneApplicationPage
    {
        /// <summary>
        /// Created on the first Loaded and kept for the life of the page, so later Loaded events
        /// reuse it; it is a separate object from BrateRixNavigatorViewModel.Instance.
        /// </summary>
        BrateRixNavigatorViewModel vm_navigator = null;

        #region Event Handler

        string boardListLink;

        public BoardListView()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(BoardListView_Loaded);
        }

        void BoardListView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (vm_navigator == null)
            {
                vm_navigator = new BrateRixNavigatorViewModel();
                this.DataContext = vm_navigator;
            }
            if (boardListLink != null)
            {
                // Passing false lets LoadData return at once when this view model already holds
                // data, so coming back to the page does not fetch again.
                vm_navigator.LoadData(boardListLink, false);
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            string catName = HttpUtility.UrlDecode(Utilities.GetValue<string>(NavigationContext.QueryString, "category", null));
            boardListLink = HttpUtility.UrlDecode(Utilities.GetValue<string>(NavigationContext.QueryString, "ArticleLink", null));
            TitleBlock.Text = catName;
            // Clearing the selection lets the same entry be picked again after returning, because
            // SelectionChanged fires only when the selection actually changes.
            listBox_Boards.SelectedIndex = -1;
            base.OnNavigatedTo(e);
        }

        private void boardList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox lb = sender as ListBox;
                if (lb == null || lb.SelectedItem == null)
                {
                    return;
                }
                DiscussionBoard board = lb.SelectedItem as DiscussionBoard;
                if (board.IsDirectory)
                {
                    StringBuilder targetPageLink = new StringBuilder();
                    // A directory reopens this page with its own name and link, URL-encoded to
                    // match the decoding in OnNavigatedTo.
                    targetPageLink.AppendFormat("/BoardListView.xaml?{0}={1}", "category", HttpUtility.UrlEncode(board.Name));
                    targetPageLink.AppendFormat("&{0}={1}", "ArticleLink", HttpUtility.UrlEncode(board.Link));
                    NavigationService.Navigate(new Uri(targetPageLink.ToString(), UriKind.Relative));
                }
                else
                {
                    StringBuilder targetPageLink = new StringBuilder();
                    targetPageLink.AppendFormat("/ArticleListView.xaml?{0}={1}", "board", HttpUtility.UrlEncode(board.Name));
                    targetPageLink.AppendFormat("&{0}={1}", "ArticleLink", HttpUtility.UrlEncode(board.Link));
                    NavigationService.Navigate(new Uri(targetPageLink.ToString(), UriKind.Relative));
                }
            }
            catch (Exception x)
            {
                Logger.Log(x.ToString());
            }
        }

        private void appbar_refresh_Click(object sender, EventArgs e)
        {
            if (boardListLink != null)
            {
                vm_navigator.LoadData(boardListLink, true);
            }
        }
        #endregion
    }
}
