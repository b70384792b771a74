/*
 * Shows two pivot tabs of microblog posts, a home feed and the user's own posts, both backed by
 * one WeiboMyPageViewModel. Loading a tab or pressing refresh asks the view model to load the
 * selected tab. The view model is given LoadDataUICallBack, which enables the application bar's
 * paging buttons and menu items from that tab's NavigationLinks. The paging handlers pass the
 * chosen first, previous, next or last link back to the same load methods. The forward, reply and
 * new-post actions navigate to WeiboPostNew.xaml with a type and an encoded link, and most
 * handlers swallow exceptions silently.
 */
using System;
using System.Windows;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.WeiBo;
using WelriTia.Utility;
using Microsoft.Phone.Tasks;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Threading;

namespace WelriTia.Braterix
{
    public partial class WeiboMyPage : MyPhoneApplicationPage
    {
        /// <summary>
        /// Created on the first navigation to this page and kept afterwards, so loaded data and
        /// paging links survive leaving and returning.
        /// </summary>
        WeiboMyPageViewModel vm;
        public WeiboMyPage()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(WeiboMyPage_Loaded);
        }
        void WeiboMyPage_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// The UI callback is cleared while the page is hidden and reattached in OnNavigatedTo; the
        /// network-error flag is reset.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            ArticleContentViewer.ClearLoadingStack();
            vm.ShowNetworkError = false;
            vm.UICallBack = null;
            base.OnNavigatedFrom(e);
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            if (vm == null)
            {
                vm = new WeiboMyPageViewModel();
            }
            vm.UICallBack = LoadDataUICallBack;
            ArticleContentViewer.ClearLoadingStack();            
            // Assigned only when empty, so returning to the page keeps the existing binding.
            if(DataContext==null){
                DataContext = vm;
            }
            base.OnNavigatedTo(e);
        }
        private void Pivot_LoadedPivotItem(object sender, Microsoft.Phone.Controls.PivotItemEventArgs e)
        {
            try
            {
                Logger.Log("PivotItem loaded");
                var item = e.Item;
                if (item == null)
                    return;

                // This tab loads the user's posted items. Both tabs pass a null link with false
                // here, while the refresh button passes true.
                if (item == pivotItemMostReviewed)
                {
                    vm.LoadMyPostedWeibo(null, false);
                }
                else if (item == (pivotItemHomePage))
                {
                    vm.LoadMyWeiboHome(null, false);
                }
                // Updates the app bar at once from the links the view model already holds; the
                // argument is ignored.
                LoadDataUICallBack(null);
            }
            catch (Exception)
            {
            }
        }

        private void RefreshBtn_Click(object sender, EventArgs e)
        {
            try
            {
                if (pivot.SelectedItem == pivotItemMostReviewed)
                {
                    vm.LoadMyPostedWeibo(null, true);
                }
                else if (pivot.SelectedItem == (pivotItemHomePage))
                {
                    vm.LoadMyWeiboHome(null, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The links parameter is unused. Links come from the view model for the selected tab, and
        /// any tab other than the home tab uses MyPostsLinks.
        /// </summary>
        private void LoadDataUICallBack(NavigationLinks links)
        {
            NavigationLinks paging = pivot.SelectedItem == (pivotItemHomePage) ? vm.MyHomePageLinks : vm.MyPostsLinks;
            UpdateAppBar(paging);
        }
        #region ApplicationBar menu item and button
        /// <summary>
        /// Enum values are used as indexes into ApplicationBar.MenuItems and Buttons, so they must
        /// match the XAML order: FirstPage 0 and LastPage 1; Refresh 0, PrevPage 1 and NextPage 2.
        /// UpdateAppBar never touches Refresh.
        /// </summary>
        enum MenuItem { FirstPage, LastPage }
        public enum IconButton { Refresh, PrevPage, NextPage }
        private void UpdateAppBar(NavigationLinks links)
        {
            // Runs on the dispatcher. Each entry is enabled only when links is non-null and its
            // URL is non-empty; for example, an empty PrevPage on the first page disables the
            // previous button.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        ApplicationBarMenuItem menuItem = null;
                        if ((menuItem = GetAppBarMenuItem(MenuItem.FirstPage)) != null)
                        {
                            menuItem.IsEnabled = links != null && !string.IsNullOrEmpty(links.FirstPage);
                        }
                        if ((menuItem = GetAppBarMenuItem(MenuItem.LastPage)) != null)
                        {
                            menuItem.IsEnabled = links != null && !string.IsNullOrEmpty(links.LastPage);
                        }
                        ApplicationBarIconButton iconButton = null;
                        if ((iconButton = GetAppBarButton(IconButton.PrevPage)) != null)
                        {
                            iconButton.IsEnabled = links != null && !string.IsNullOrEmpty(links.PrevPage);
                        }
                        if ((iconButton = GetAppBarButton(IconButton.NextPage)) != null)
                        {
                            iconButton.IsEnabled = links != null && !string.IsNullOrEmpty(links.NextPage);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(ex.ToString());
                    }
                });
        }
        /// <summary>
        /// Returns null when the index is out of range or the entry is not an icon button, and the
        /// caller then skips it.
        /// </summary>
        private ApplicationBarIconButton GetAppBarButton(IconButton buttonIndex)
        {
            ApplicationBarIconButton button = null;
            try
            {
                int index = (int)buttonIndex;
                if (index >= 0 && index < ApplicationBar.Buttons.Count)
                {
                    button = ApplicationBar.Buttons[index] as ApplicationBarIconButton;
                }
            }
            catch (Exception)
            {
            }
            return button;
        }
        /// <summary>
        /// Same lookup as GetAppBarButton, applied to the menu items.
        /// </summary>
        private ApplicationBarMenuItem GetAppBarMenuItem(MenuItem itemIndex)
        {
            ApplicationBarMenuItem item = null;
            try
            {
                int index = (int)itemIndex;
                if (index >= 0 && index < ApplicationBar.MenuItems.Count)
                {
                    item = ApplicationBar.MenuItems[index] as ApplicationBarMenuItem;
                }
            }
            catch (Exception)
            {
            }
            return item;
        }

        /// <summary>
        /// Each paging handler takes its link from the selected tab's NavigationLinks and forces a
        /// load with true. The four handlers differ only in which link they pass.
        /// </summary>
        private void appbar_prev_Click(object sender, EventArgs e)
        {
            try
            {
                bool isFeeds = pivot.SelectedItem == (pivotItemHomePage);
                NavigationLinks paging = isFeeds ? vm.MyHomePageLinks : vm.MyPostsLinks;
                if (isFeeds)
                {
                    vm.LoadMyWeiboHome(paging.PrevPage, true);
                }
                else
                {
                    vm.LoadMyPostedWeibo(paging.PrevPage, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void appbar_next_Click(object sender, EventArgs e)
        {
            try
            {
                bool isFeeds = pivot.SelectedItem == (pivotItemHomePage);
                NavigationLinks paging = isFeeds ? vm.MyHomePageLinks : vm.MyPostsLinks;
                if (isFeeds)
                {
                    vm.LoadMyWeiboHome(paging.NextPage, true);
                }
                else
                {
                    vm.LoadMyPostedWeibo(paging.NextPage, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void appmenu_firstpage_Click(object sender, EventArgs e)
        {
            try
            {
                bool isFeeds = pivot.SelectedItem == (pivotItemHomePage);
                NavigationLinks paging = isFeeds ? vm.MyHomePageLinks : vm.MyPostsLinks;
                if (isFeeds)
                {
                    vm.LoadMyWeiboHome(paging.FirstPage, true);
                }
                else
                {
                    vm.LoadMyPostedWeibo(paging.FirstPage, true);
                }
            }
            catch (Exception)
            {
            }
        }

        private void appmenu_lastpage_Click(object sender, EventArgs e)
        {
            try
            {
                bool isFeeds = pivot.SelectedItem == (pivotItemHomePage);
                NavigationLinks paging = isFeeds ? vm.MyHomePageLinks : vm.MyPostsLinks;
                if (isFeeds)
                {
                    vm.LoadMyWeiboHome(paging.LastPage, true);
                }
                else
                {
                    vm.LoadMyPostedWeibo(paging.LastPage, true);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        private void appbar_new_Click(object sender, EventArgs e)
        {
            try
            {
                // The compose page address is URL-encoded so it survives as one query value for
                // WeiboPostNew.xaml.
                string url = "/WeiboPostNew.xaml?type=new&link=" + HttpUtility.UrlEncode("http://3g.braterix.cn/tw/compose.jsp");
                NavigationService.Navigate(new System.Uri(url, UriKind.Relative));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The post comes from the sending viewer's DataContext, and its ForwardLink is passed with
        /// type=forward. The review handler below does the same with ReviewsPageLink and
        /// type=reply.
        /// </summary>
        private void WeiboContentViewer_ForwardButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                WeiBoDocument doc = null;
                WeiboContentViewer viewer = sender as WeiboContentViewer;
                if (viewer != null)
                {
                    doc = viewer.DataContext as WeiBoDocument;
                }
                string url = "/WeiboPostNew.xaml?type=forward&link="
                    + HttpUtility.UrlEncode(doc.ForwardLink);
                NavigationService.Navigate(new System.Uri(url, UriKind.Relative));
            }
            catch (Exception)
            {
            }
        }

        private void WeiboContentViewer_ReviewButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                WeiBoDocument doc = null;
                WeiboContentViewer viewer = sender as WeiboContentViewer;
                if (viewer != null)
                {
                    doc = viewer.DataContext as WeiBoDocument;
                }

                string url = "/WeiboPostNew.xaml?type=reply&link="
                    + HttpUtility.UrlEncode(doc.ReviewsPageLink);
                NavigationService.Navigate(new System.Uri(url, UriKind.Relative));
            }
            catch (Exception)
            {
            }
        }
    }
}
