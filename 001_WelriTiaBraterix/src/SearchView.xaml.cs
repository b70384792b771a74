/*
 * Runs board, article and author searches through a SearchViewModel and shows the results in one
 * of two list boxes. Tapping an entry opens the matching article or board page. The view model is
 * saved to the page State when the user leaves and read back on arrival; if none was saved, the
 * Loaded handler creates one and binds it as DataContext. The query parameters item and board
 * scope article and author searches and set the page title. Four app bar buttons page through
 * results: each passes a link from NavLinks to NavigateToLink, whose callback enables only the
 * buttons that have a link.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Text;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTia.Utility;
using WelriTia.Braterix.ViewModels;
using System.Windows.Navigation;
using WelriTia.Braterix.Models;

namespace WelriTia.Braterix
{
    public partial class SearchView : Control.MyPhoneApplicationPage
    {
        /// <summary>
        /// Restored from page State in OnNavigatedTo or created in SearchView_Loaded; every handler
        /// reads it.
        /// </summary>
        private SearchViewModel vm;

        // 是否是在具体的讨论区搜索帖子
        private string boardItemId;

        // the name of the current discussion board.
        private string boardName;

        /// <summary>
        /// Each value is cast to its ordinal and used as an index into ApplicationBar.Buttons, so
        /// the declaration order decides which button each name reaches.
        /// </summary>
        private enum IconButton
        {
            FirstPage,
            PrevPage,
            NextPage,
            LastPage
        }

        public SearchView()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(SearchView_Loaded);
            this.Unloaded += new RoutedEventHandler(SearchView_Unloaded);
        }

        private void SearchView_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void SearchView_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Keeps a view model restored by OnNavigatedTo and creates a new one only when
                // none was saved.
                if (vm == null)
                {
                    vm = new SearchViewModel();
                }

                // Reassigns only when the value differs, so a view model that is already bound is
                // left as it is.
                if (DataContext != vm)
                {
                    this.DataContext = vm;
                }

                // Sets the button states from any links the view model already holds, for example
                // after the user returns to the page.
                UpdateAppBar(vm.NavLinks);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                // Falls back to null, and SearchView_Loaded then creates a new view model.
                this.vm = Utilities.GetValue<SearchViewModel>(this.State, "SearchVM", null);

                this.boardItemId = Utilities.GetValue<string>(NavigationContext.QueryString, "item", null);
                this.boardName = Utilities.GetValue<string>(NavigationContext.QueryString, "board", null);

                // The title depends only on the board query parameter; boardItemId does not affect
                // it.
                if (!String.IsNullOrEmpty(boardName))
                {
                    this.PageTitle.Text = "版内搜索 - " + boardName;
                }
                else
                {
                    this.PageTitle.Text = "搜索所有讨论区";
                }

                // Clearing the selection lets the same thread be tapped again after coming back,
                // because SelectionChanged fires only when the selection changes.
                this.listBox_ArticleThreads.SelectedIndex = -1;

                base.OnNavigatedTo(e);
            }
            catch (Exception )
            {
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            try
            {
                // Copies the text box into the view model before it is saved, so the keywords come
                // back with it.
                vm.KeyWords = searchInput.Text;

                Utilities.SaveState(this.State, "SearchVM", this.vm);
                vm.ShowNetworkError = false;

                base.OnNavigatedFrom(e);
            }
            catch (Exception)
            {
            }
        }

        private void articleThreadList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox box = sender as ListBox;

                if (box == null || box.SelectedItem == null)
                {
                    return;
                }

                ArticleThreadInfo selectedThread = box.SelectedItem as ArticleThreadInfo;

                StringBuilder url = new StringBuilder();

                // Both values are URL-encoded so that characters such as & or = stay inside their
                // parameter; a title "A&B" becomes "A%26B".
                url.AppendFormat("/ArticleView.xaml?{0}={1}", "ArticleTitle", HttpUtility.UrlEncode(selectedThread.Title));
                url.AppendFormat("&{0}={1}", "ArticleLink", HttpUtility.UrlEncode(selectedThread.Link));

                this.NavigationService.Navigate(new Uri(url.ToString(), UriKind.RelativeOrAbsolute));
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// 数据加载完成后，刷新界面的回调函数
        /// </summary>
        private void LoadDataUICallBack(NavigationLinks links)
        {
            // 更新AppBar的状态
            UpdateAppBar(links);
        }

        /// <summary>
        /// 获取指定索引的图标按钮
        /// </summary>
        private ApplicationBarIconButton GetAppBarButton(IconButton buttonIndex)
        {
            // Stays null when the bar has fewer buttons than the index, and callers skip a null
            // button.
            ApplicationBarIconButton result = null;

            try
            {
                int i = (int)buttonIndex;

                if (i >= 0 && i < ApplicationBar.Buttons.Count)
                {
                    result = ApplicationBar.Buttons[(int)buttonIndex] as ApplicationBarIconButton;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// 更新AppBar的状态
        /// </summary>
        private void UpdateAppBar(NavigationLinks links)
        {
            // Queued on the UI dispatcher so the buttons are always changed on the UI thread,
            // whichever thread calls this.
            Deployment.Current.Dispatcher.BeginInvoke
            (
                new Action(

            () =>
            {
                ApplicationBarIconButton btn = null;

                // 更新页面导航按钮的状态
                if ((btn = GetAppBarButton(IconButton.PrevPage)) != null)
                {
                    // A null links object disables all four buttons; otherwise a button is enabled
                    // only when its link is non-empty, so links with NextPage set and PrevPage
                    // empty enable Next and disable Prev.
                    btn.IsEnabled = links == null ? false : !String.IsNullOrEmpty(links.PrevPage);
                }

                if ((btn = GetAppBarButton(IconButton.NextPage)) != null)
                {
                    btn.IsEnabled = links == null ? false : !String.IsNullOrEmpty(links.NextPage);
                }

                if ((btn = GetAppBarButton(IconButton.FirstPage)) != null)
                {
                    btn.IsEnabled = links == null ? false : !String.IsNullOrEmpty(links.FirstPage);
                }

                if ((btn = GetAppBarButton(IconButton.LastPage)) != null)
                {
                    btn.IsEnabled = links == null ? false : !String.IsNullOrEmpty(links.LastPage);
                }
            }

                )
            );
        }

        private void appbar_next_Click(object sender, EventArgs e)
        {
            try
            {
                // Does nothing until a search has produced links; the other three handlers have
                // the same guard.
                if (vm.NavLinks != null)
                {
                    NavToPage(vm.NavLinks.NextPage);
                }
            }
            catch (Exception)
            {
            }
        }

        private void appbar_prev_Click(object sender, EventArgs e)
        {
            try
            {
                if (vm.NavLinks != null)
                {
                    NavToPage(vm.NavLinks.PrevPage);
                }
            }
            catch (Exception)
            {
            }
        }

        private void appbar_first_Click(object sender, EventArgs e)
        {
            try
            {
                if (vm.NavLinks != null)
                {
                    NavToPage(vm.NavLinks.FirstPage);
                }
            }
            catch (Exception)
            {
            }
        }

        private void appbar_last_Click(object sender, EventArgs e)
        {
            try
            {
                if (vm.NavLinks != null)
                {
                    NavToPage(vm.NavLinks.LastPage);
                }
            }
            catch (Exception)
            {
            }
        }

        private void NavToPage(string pageLink)
        {
            try
            {
                if (!String.IsNullOrEmpty(pageLink))
                {
                    // Passes LoadDataUICallBack so the buttons are refreshed with the links of the
                    // page that was loaded.
                    vm.NavigateToLink(pageLink, LoadDataUICallBack);
                }
            }

            catch (Exception)
            {
            }
        }

        private void searchInput_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    // Moves focus off the text box before searching; the search still reads
                    // searchInput.Text, so it sees the typed words.
                    this.Focus();

                    // Null arguments are fine because searchBtn_Click uses neither of them.
                    searchBtn_Click(null, null);
                }
            }
            catch (Exception)
            {
            }
        }

        private void searchBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Stored in the view model so each search kind below reads the same keywords.
                vm.KeyWords = searchInput.Text;

                // The picker's string decides the search: 版块 searches boards into the board list,
                // while 帖子 and 作者 search articles or authors into the thread list; any other
                // selection does nothing.
                if (this.searchTypePicker.SelectedItem as string == "版块")
                {
                    this.listBox_ArticleThreads.Visibility = Visibility.Collapsed;

                    // Board search takes no board scope, unlike the two searches below.
                    vm.SearchBoard(LoadDataUICallBack);

                    this.listBox_DiscussionBoards.Visibility = Visibility.Visible;
                }
                else if (this.searchTypePicker.SelectedItem as string == "帖子")
                {
                    this.listBox_DiscussionBoards.Visibility = Visibility.Collapsed;

                    // boardItemId is null when the page was opened without an item parameter, and
                    // it is passed as is.
                    vm.SearchArticle(boardItemId, LoadDataUICallBack);

                    this.listBox_ArticleThreads.Visibility = Visibility.Visible;
                }
                else if (this.searchTypePicker.SelectedItem as string == "作者")
                {
                    this.listBox_DiscussionBoards.Visibility = Visibility.Collapsed;

                    vm.SearchAuthor(boardItemId, LoadDataUICallBack);

                    this.listBox_ArticleThreads.Visibility = Visibility.Visible;
                }
            }
            catch (Exception)
            {
            }
        }

        private void listBox_DiscussionBoards_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox box = sender as ListBox;

                if (box == null || box.SelectedItem == null)
                {
                    return;
                }

                var selectedBoard = box.SelectedItem as DiscussionBoard;

                StringBuilder url = new StringBuilder();

                // Encoded the same way as the thread link: the board name goes under board and its
                // link under ArticleLink.
                url.AppendFormat("/ArticleListView.xaml?{0}={1}", "board", HttpUtility.UrlEncode(selectedBoard.Name));
                url.AppendFormat("&{0}={1}", "ArticleLink", HttpUtility.UrlEncode(selectedBoard.Link));

                this.NavigationService.Navigate(new Uri(url.ToString(), UriKind.RelativeOrAbsolute));
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }
    }
}
