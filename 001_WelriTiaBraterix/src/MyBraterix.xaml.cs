/*
 * Builds a page with two pivot items, bookmarked articles and private messages, both backed by one
 * MyBraterixViewModel. Every load goes through the view model with a callback that receives
 * NavigationLinks. The page uses those links to enable the four paging app bar buttons, but only
 * when the pivot item that asked for the load is still selected. The app bar buttons pick the
 * bookmark or the message list by the selected pivot item. The menu gains two message items on the
 * messages pivot and loses them again on the bookmark pivot. Night mode is checked again on every
 * navigation to the page.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using System.Text;

namespace WelriTia.Braterix
{
    public partial class MyBraterix : MyPhoneApplicationPage
    {
        /// <summary>
        /// Each value is cast to int, giving 0 to 3, and passed to GetAppBarButton to find the
        /// matching paging button.
        /// </summary>
        public enum IconButton
        {
            FirstPage,
            PreviousPage,
            NextPage,
            LastPage
        }
        /// <summary>
        /// Created once in MyBraterix_Loaded and kept afterwards, because Loaded can fire again
        /// when the page re-enters the visual tree.
        /// </summary>
        private MyBraterixViewModel vm;

        /// <summary>
        /// Null means the setting has not been sampled yet. Otherwise it holds the night-mode value
        /// the page's colors were last set from.
        /// </summary>
        private bool? nightModeEnabled;

        public MyBraterix()
        {

            InitializeComponent();
            Loaded += new RoutedEventHandler(MyBraterix_Loaded);           
        }

        void MyBraterix_Loaded(object sender, RoutedEventArgs e)
        {
            // The guard keeps a second Loaded event from building a new view model and throwing
            // away the loaded data.
            if (vm == null)
            {
                vm = new MyBraterixViewModel();
                // Loads the first bookmark list with a null link and a false flag. The paging
                // handlers pass a link instead of null, and RefreshMenu_Click passes true for the
                // flag.
                vm.LoadBookmarkedArticles(null, false, LoadDataUICallBack);
                this.DataContext = vm;
            }

            Logger.Log("Page Loaded");
           
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // The network error flag is cleared when the page is left, so it does not carry over
            // to the next visit.
            vm.ShowNetworkError = false;
            base.OnNavigatedFrom(e);
        }
       
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Clearing the selection lets the same article or message raise SelectionChanged again
            // after the user comes back to this page.
            listBox_BookmarkedArticles.SelectedIndex = -1;
            listBox_Messages.SelectedIndex = -1;

            // Checked on every arrival, so a night-mode change made on another page is applied
            // when the user returns here.
            CheckNightMode();
            base.OnNavigatedTo(e);
        }

        private void Pivot_LoadingPivotItem(object sender, PivotItemEventArgs e)
        {
         

        }

        private void Pivot_UnloadedPivotItem(object sender, PivotItemEventArgs e)
        {
        
        }

        /// <summary>
        /// Whenever a pivot item finishes loading, its list is reloaded and the paging buttons are
        /// set at once from the links the view model already holds. The load callback corrects them
        /// once new links arrive.
        /// </summary>
        private void Pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            PivotItem item = e.Item;
            if (item == null)
            {
                return;
            }

            if (item == this.pivotItemBookmark)
            {
                this.vm.LoadBookmarkedArticles(null, false, LoadDataUICallBack);
                UpdateAppBar(this.vm.NavLinks);
            }
            else if (item == this.pivotItemMessages)
            {
                this.vm.LoadMessages(null, false, LoadMessageDataUICallBack);
                UpdateAppBar(this.vm.MessageNavLinks);
            }

            UpdateAppMenu();
        }

        void SetPivotItemVisibility(PivotItem item, Visibility visibility)
        {
        }

        #region 界面设置

        private void CheckNightMode()
        {
            bool colorToggled = false;

            // The first call only records the setting, without restyling. After that, the theme is
            // applied again only when the setting has changed. For example, stored false with the
            // setting now true stores true and calls ApplyTheme, and the next call with the
            // setting still true does nothing.
            if (!this.nightModeEnabled.HasValue)
            {
                this.nightModeEnabled = SettingManager.EnableNightMode;
                return;
            }

            if (this.nightModeEnabled.Value != SettingManager.EnableNightMode)
            {
                this.nightModeEnabled = SettingManager.EnableNightMode;
                colorToggled = true;
            }

            if (colorToggled)
            {
                ApplyTheme();
            }
        }

        private void ApplyTheme()
        {
            // The brushes and app bar color are read again from application resources, so the page
            // takes on whatever values those resources hold at that moment.
            this.LayoutRoot.Background = Application.Current.Resources["PhoneBackgroundBrush"] as System.Windows.Media.SolidColorBrush;
            this.Background = Application.Current.Resources["PhoneBackgroundBrush"] as System.Windows.Media.SolidColorBrush;
            this.Foreground = Application.Current.Resources["PhoneForegroundBrush"] as System.Windows.Media.SolidColorBrush;

            this.ApplicationBar.BackgroundColor = (Color)Application.Current.Resources["AppBarBackgroundColor"];
        }

        #endregion

        #region 按钮事件处理

        /// <summary>
        /// 第一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FirstPageBtn_Click(object sender, EventArgs e)
        {
            // Each paging handler acts on the list of the selected pivot item, using the
            // navigation links that the view model stores separately for bookmarks and for
            // messages.
            if (this.pivot.SelectedItem == this.pivotItemBookmark)
            {
                this.vm.LoadBookmarkedArticles(this.vm.NavLinks.FirstPage, false, LoadDataUICallBack);
            }
            else
            {
                this.vm.LoadMessages(this.vm.MessageNavLinks.FirstPage, false, LoadMessageDataUICallBack);
            }
        }

        /// <summary>
        /// PrevPage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrevPageBtn_Click(object sender, EventArgs e)
        {
            if (this.pivot.SelectedItem == this.pivotItemBookmark)
            {
                this.vm.LoadBookmarkedArticles(this.vm.NavLinks.PrevPage, false, LoadDataUICallBack);
            }
            else
            {
                // For messages, going back uses the view model's GoBack instead of a previous-page
                // link.
                this.vm.GoBack(LoadMessageDataUICallBack);
            }
        }

        /// <summary>
        /// NextPage
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void NextPageBtn_Click(object sender, EventArgs e)
        {
            if (this.pivot.SelectedItem == this.pivotItemBookmark)
            {
                this.vm.LoadBookmarkedArticles(this.vm.NavLinks.NextPage, false, LoadDataUICallBack);
            }
            else
            {
                this.vm.LoadMessages(this.vm.MessageNavLinks.NextPage, false, LoadMessageDataUICallBack);
            }
        }

        /// <summary>
        /// 最后一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LastPageBtn_Click(object sender, EventArgs e)
        {
            if (this.pivot.SelectedItem == this.pivotItemBookmark)
            {
                this.vm.LoadBookmarkedArticles(this.vm.NavLinks.LastPage, false, LoadDataUICallBack);
            }
            else
            {
                this.vm.LoadMessages(this.vm.MessageNavLinks.LastPage, false, LoadMessageDataUICallBack);
            }
        }

        /// <summary>
        /// 刷新
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshMenu_Click(object sender, EventArgs e)
        {
            // Refresh passes null with true, where the first load and pivot reloads pass false.
            if (this.pivot.SelectedItem == this.pivotItemBookmark)
            {
                this.vm.LoadBookmarkedArticles(null, true, LoadDataUICallBack);
            }
            else
            {
                this.vm.LoadMessages(null, true, LoadMessageDataUICallBack);
            }
        }

        #endregion

        #region PrivateMessage

       
        void listBox_Messages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        #endregion

        #region Bookmark
       

        /// <summary>
        /// Tapping a bookmark opens ArticleView. The title and link are URL-encoded so that
        /// characters such as &amp; or = inside them cannot break the query string. For example, a
        /// title "A&amp;B" is sent as "A%26B".
        /// </summary>
        void listBox_BookmarkedArticles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ListBox listBox = sender as ListBox;
                if (listBox == null || listBox.SelectedItem == null)
                {
                    return;
                }

                string linkEncoded = null;
                string titleEncoded = null;
                
                OnlineBookMarkedArticle article = listBox.SelectedItem as OnlineBookMarkedArticle;
                if (article != null)
                {
                    linkEncoded = HttpUtility.UrlEncode(article.Link);
                    titleEncoded = HttpUtility.UrlEncode(article.Title);

                    StringBuilder sb = new StringBuilder("");
                    sb.Append("/ArticleView.xaml?");
                    sb.Append("ArticleTitle=" + titleEncoded);
                    sb.Append("&ArticleLink=" + linkEncoded);
                    NavigationService.Navigate(new Uri(sb.ToString(), UriKind.Relative));
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// The load may finish after the user has moved to the other pivot item. The check stops
        /// bookmark links from setting the buttons while messages are shown.
        /// </summary>
        private void LoadDataUICallBack(NavigationLinks links)
        {
            if (pivot.SelectedItem == pivotItemBookmark)
            {
                UpdateAppBar(links);
            }
        }

        /// <summary>
        /// This does the same check as LoadDataUICallBack for the messages pivot item, so late
        /// message results cannot change the buttons on the bookmark item.
        /// </summary>
        private void LoadMessageDataUICallBack(NavigationLinks links)
        {
            if (pivot.SelectedItem == pivotItemMessages)
            {
                UpdateAppBar(links);
            }
        }

        #endregion

        #region ApplicationBar
        /// <summary>
        /// Each button is enabled only when the data has loaded, links is not null, and the link
        /// that button follows exists. The loaded flag read here is
        /// LoadingStatus_BookmarkedArticles for both pivot items.
        /// </summary>
        private void UpdateAppBar(NavigationLinks links)
        {
            try
            {
                ApplicationBarIconButton button = null;
                // A button that GetAppBarButton does not find, returned as null, is skipped.
                if ((button = GetAppBarButton((int)IconButton.FirstPage)) != null)
                {
                    button.IsEnabled = this.vm.LoadingStatus_BookmarkedArticles.IsDataLoaded && links != null && links.FirstPage != null;
                }

                if ((button = GetAppBarButton((int)IconButton.PreviousPage)) != null)
                {
                    button.IsEnabled = this.vm.LoadingStatus_BookmarkedArticles.IsDataLoaded && links != null && links.PrevPage != null;
                }

                if ((button = GetAppBarButton((int)IconButton.NextPage)) != null)
                {
                    button.IsEnabled = this.vm.LoadingStatus_BookmarkedArticles.IsDataLoaded && links != null && links.NextPage != null;
                }

                if ((button = GetAppBarButton((int)IconButton.LastPage)) != null)
                {
                    button.IsEnabled = this.vm.LoadingStatus_BookmarkedArticles.IsDataLoaded && links != null && links.LastPage != null;
                }
            }
            catch (Exception)
            {

            }
        }

        private void UpdateAppMenu()
        {
            // The work is queued on the UI dispatcher, so the menu changes run after the current
            // handler has finished.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                ApplicationBarMenuItem menuItem = null;
                if (this.pivot.SelectedItem == this.pivotItemBookmark)
                {
                    // This removes items from the end down to index 1 and keeps item 0. With 3
                    // items, i=3 removes index 2, i=2 removes index 1, and the loop stops at i=1.
                    for (int i = this.ApplicationBar.MenuItems.Count; i > 1; i--)
                    {
                        this.ApplicationBar.MenuItems.RemoveAt(i - 1);
                    }
                }
                else if (this.pivot.SelectedItem == this.pivotItemMessages)
                {
                    int count = this.ApplicationBar.MenuItems.Count;
                    // A count of 1 means the message items have not been added yet, so both are
                    // added. A count of 3 means they are already there, and only the switch label
                    // is updated. The label names the other box: while "received" is shown, it
                    // reads 发件箱.
                    if (count == 1)
                    {
                        string msgBoxName = this.vm.MessageBoxName == "received" ? "发件箱" : "收件箱";
                        menuItem = new ApplicationBarMenuItem(msgBoxName);
                        menuItem.Click += new EventHandler(menuItemSwitchMessageBox_Click);
                        this.ApplicationBar.MenuItems.Add(menuItem);

                        menuItem = new ApplicationBarMenuItem("发送消息");
                        menuItem.Click += new EventHandler(menuItemNewMessage_Click);
                        this.ApplicationBar.MenuItems.Add(menuItem);
                    }
                    else if (count == 3)
                    {
                        string msgBoxName = this.vm.MessageBoxName == "received" ? "发件箱" : "收件箱";
                        menuItem = this.ApplicationBar.MenuItems[1] as ApplicationBarMenuItem;
                        menuItem.Text = msgBoxName;
                    }
                }
            });
        }

        private void menuItemSwitchMessageBox_Click(object sender, EventArgs e)
        {
            // After the view model switches boxes, the menu is rebuilt so that the switch item's
            // label names the other box again.
            this.vm.SwitchMessageBox(LoadMessageDataUICallBack);
            UpdateAppMenu();
        }

        private void menuItemNewMessage_Click(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder("");
            // The sendTo value is left empty, so the message page opens with no recipient filled
            // in.
            sb.Append("/SendNewMessage.xaml?sendTo=");

            NavigationService.Navigate(new Uri(sb.ToString(), UriKind.Relative));
        }
        #endregion

        #region Others
        void ReplyButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            Button replyButton = sender as Button;
            // The button's DataContext is the message row it sits in, which gives the author to
            // reply to.
            BraterixMessage message = replyButton.DataContext as BraterixMessage;
            if (message != null)
            {
                string targetUser = message.Author;
                // The author name is URL-encoded so that any special characters survive the query
                // string.
                string nextUrl = "/SendNewMessage.xaml?sendTo=" + HttpUtility.UrlEncode(targetUser);
                NavigationService.Navigate(new Uri(nextUrl, UriKind.Relative));
            }
        }

        private void DeleteBookMarkMenuItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem deleteBookMarkMenuItem = sender as MenuItem;
            OnlineBookMarkedArticle article = deleteBookMarkMenuItem.DataContext as OnlineBookMarkedArticle;
            // Only bookmarks that carry a LinkToDelete can be removed. The callback then refreshes
            // the paging buttons for the bookmark list.
            if (article != null && article.LinkToDelete != null)
            {
                vm.DeleteBookmark(article.LinkToDelete, LoadDataUICallBack);
            }
        }
        #endregion
    }

}
