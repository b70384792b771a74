/*
 * A navigator page shows two pivot lists, categorized boards and hot boards, each bound to a
 * singleton view model. A list loads its data when its pivot item loads, passing false, while the
 * app-bar refresh passes true for the pivot now selected. Choosing a board navigates to
 * BoardListView for directories or to ArticleListView otherwise, with the name and link
 * URL-encoded in the query string. Leaving the page hides network errors, and returning clears
 * both selections.
 */
namespace WelriTia.Braterix
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using Microsoft.Phone.Controls;
    using Microsoft.Phone.Shell;

    using HAP = HtmlAgilityPack;
    using WelriTia.Braterix.Utility;
    using WelriTia.Braterix.Models;
    using WelriTia.Braterix.ViewModels;
    using System.Text;

    public partial class NavigatorView : Control.MyPhoneApplicationPage
    {
        public NavigatorView()
        {
            InitializeComponent();

            this.Loaded += NavigatorView_Loaded;

            // The field initializer leaves vm_navigator null, so both singletons are set here each
            // time a page is built.
            if (vm_navigator == null)
            {
                this.vm_navigator = BrateRixNavigatorViewModel.Instance;
                this.vm_topBoards = ReBangViewModel.Instance;
            }

            // Each progress bar binds to its own view model, so each list shows its own loading
            // state.
            this.progressBar_category.DataContext = this.vm_navigator;
            this.progressBar_hotBoards.DataContext = this.vm_topBoards;

        }

        void NavigatorView_Loaded(object sender, RoutedEventArgs e)
        {
           
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            this.vm_navigator.ShowNetworkError = false; // 转出的时候，隐藏错误信息
            this.vm_topBoards.ShowNetworkError = false;

            base.OnNavigatedFrom(e);
        }

        private BrateRixNavigatorViewModel vm_navigator = null;
        private ReBangViewModel vm_topBoards;

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Clearing the selection lets a tap on the same board raise SelectionChanged again
            // after coming back.
            this.listBox_CategorizedBoard.SelectedIndex = -1;
            this.listBox_HotBoards.SelectedIndex = -1;

            base.OnNavigatedTo(e);
        }

        private void boardList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox si = sender as ListBox;
                if (si == null || si.SelectedItem == null) // 特别注意：当 TappedToRefresh（点页签两次刷新）时，si.SelectedItem == null，必须处理，否则报错
                    return;

                // IsDirectory picks the target page: category boards open BoardListView, others
                // open ArticleListView.
                var board = si.SelectedItem as DiscussionBoard;

                if (board.IsDirectory)
                {
                    StringBuilder link = new StringBuilder();
                    // Values are URL-encoded so characters such as & or = in a name or link do not
                    // split the query; the result is
                    // "/BoardListView.xaml?category=…&ArticleLink=…".
                    link.AppendFormat("/BoardListView.xaml?{0}={1}", "category", System.Net.HttpUtility.UrlEncode(board.Name));
                    link.AppendFormat("&{0}={1}", "ArticleLink", System.Net.HttpUtility.UrlEncode(board.Link)); // 在导航中传超长的url，由于字母过于连续，微软会自动换行，导致参数很多缺少
                    NavigationService.Navigate(new Uri(link.ToString(), UriKind.RelativeOrAbsolute));
                }
                else
                {
                    StringBuilder link = new StringBuilder();
                    link.AppendFormat("/ArticleListView.xaml?{0}={1}", "board", System.Net.HttpUtility.UrlEncode(board.Name));
                    link.AppendFormat("&{0}={1}", "ArticleLink", System.Net.HttpUtility.UrlEncode(board.Link)); // 在导航中传超长的url，由于字母过于连续，微软会自动换行，导致参数很多缺少
                    NavigationService.Navigate(new Uri(link.ToString(), UriKind.RelativeOrAbsolute));
                }

            }
            catch (Exception ex)
            {
                // Errors here, such as a selected item that is not a DiscussionBoard, are logged
                // instead of thrown.
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }

        private void pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            var currentPivotItem = e.Item;
            if (currentPivotItem == null)
                return;

            //////// 体验逻辑：确保当 横滑 Pivot Item时，若列表没内容则应该自动开始请求列表内容
            if (currentPivotItem == this.pivotItemCategorizedBoards)
            {
                // Passes false here, while appbar_refresh_Click passes true for the same list.
                this.vm_navigator.LoadData(false);

                // ItemsSource is set after LoadData is called, each time the pivot item loads.
                this.listBox_CategorizedBoard.ItemsSource = this.vm_navigator.BoardList;
            }
            else if (currentPivotItem == this.pivotItemHotBoards)
            {
                // Hot boards use the same pattern as categories, with the TopBoards category of
                // the top-rank view model.
                this.vm_topBoards.LoadData(TopRankPageCategory.TopBoards, false);

                this.listBox_HotBoards.ItemsSource = this.vm_topBoards.TopBoards;
            }
        }

        /// <summary>
        /// 刷新整个列表
        /// </summary>
        private void appbar_refresh_Click(object sender, EventArgs e)
        {
            // Only the visible list reloads; any pivot item other than the categorized one
            // refreshes hot boards.
            if (this.pivot.SelectedItem == this.pivotItemCategorizedBoards)
                this.vm_navigator.LoadData(true);
            else
                this.vm_topBoards.LoadData(TopRankPageCategory.TopBoards, true);
        }

        private void appbar_search_Click(object sender, EventArgs e)
        {
            try
            {
                try
                {
                    // Opens the search page; any failure in navigation is caught and ignored.
                    string uriSearch = string.Format("/SearchView.xaml");
                    Uri toUri = new Uri(uriSearch, UriKind.RelativeOrAbsolute);
                    NavigationService.Navigate(toUri);
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
            }
        }

    }

  
   
}
