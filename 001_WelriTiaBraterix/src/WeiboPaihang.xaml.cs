/*
 * Backs a page with two pivot tabs, one for most-reviewed and one for most-forwarded posts, both
 * served by a single WeiboPaihangViewModel. Loading a tab, the refresh button and the four paging
 * commands all call vm.LoadData with the selected tab's type, a link from that tab's
 * NavigationLinks or null, and a flag that is false only for tab loads. The view model reports
 * back through UICallBack, after which UpdateAppBar enables each paging command only when its link
 * is non-empty. Forward and review taps on a post open WeiboPostNew.xaml with that post's link in
 * the query.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

using ImageTools.IO;
using ImageTools.IO.Gif;

using HtmlAgilityPack;

using WelriTia.Utility;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.WeiBo;


namespace WelriTia.Braterix
{
    public partial class WeiboPaihang : MyPhoneApplicationPage
    {
        /// <summary>
        /// Created on the first navigation to this page instance and reused on later visits.
        /// </summary>
        private WeiboPaihangViewModel vm;

        public WeiboPaihang()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(WeiboPaihang_Loaded);
        }

        private void WeiboPaihang_Loaded(object sender, RoutedEventArgs e)
        {

        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            ArticleContentViewer.ClearLoadingStack();

            // Removes this page's callback from the view model while the page is away;
            // OnNavigatedTo installs it again on return.
            vm.ShowNetworkError = false;
            vm.UICallBack = null;

            base.OnNavigatedFrom(e);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            if (vm == null)
            {
                vm = new WeiboPaihangViewModel();
            }

            vm.UICallBack = new LoadDataUICallback(LoadDataUICallBack);

            ArticleContentViewer.ClearLoadingStack();

            // DataContext is assigned only once, so a returning visit keeps the existing binding
            // to the same view model.
            if (this.DataContext == null)
            {
                this.DataContext = vm;
            }

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// 处理pivot控件下的每个条目的加载事件。
        /// </summary>
        private void Pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            //Loaded事件会执行多次，原因是每次触碰滑动的时候都会把前一个和后一个加载出来。。
            try
            {
                Logger.Log("PivotItem loaded");

                PivotItem item = e.Item;
                if (item == null)
                {
                    return;
                }

                //判断要需要更新那个模块的数据
                if (item == pivotItemMostReviewed)
                {
                    vm.LoadData(null, WeiboPaiHangType.MostReviewed, false);
                }
                else if (item == pivotItemMostForwarded)
                {
                    vm.LoadData(null, WeiboPaiHangType.MostForwarded, false);
                }

                // Syncs the app bar to the selected tab whichever item raised the event, since
                // LoadDataUICallBack reads the selection itself.
                LoadDataUICallBack(null);
            }
            catch (Exception ex)
            {

            }
        }

        private void RefreshBtn_Click(object sender, EventArgs e)
        {
            try
            {
                // Refresh reloads the selected tab with a null link and the flag true; with
                // neither tab selected nothing happens.
                if (this.pivot.SelectedItem == pivotItemMostReviewed)
                {
                    vm.LoadData(null, WeiboPaiHangType.MostReviewed, true);
                }
                else if (this.pivot.SelectedItem == pivotItemMostForwarded)
                {
                    vm.LoadData(null, WeiboPaiHangType.MostForwarded, true);
                }
            }
            catch (Exception ex)
            {
                
            }

        }

        /// <summary>
        /// The links argument is ignored and the selected tab picks which NavigationLinks apply, so
        /// a callback from the other tab's load still leaves the commands matching the visible tab.
        /// </summary>
        private void LoadDataUICallBack(NavigationLinks links)
        {           
            NavigationLinks nav = (this.pivot.SelectedItem == pivotItemMostForwarded) ? vm.NavLinks_MostForwarded : vm.NavLinks_MostReviewed;
            UpdateAppBar(nav);
        }

        private void UpdateAppBar(NavigationLinks links)
        {
            // Work is queued onto the UI thread, so the callback can arrive from any thread. A
            // null links object disables all four commands.
            Deployment.Current.Dispatcher.BeginInvoke(() => {

                try
                {
                    ApplicationBarMenuItem menuItem = null;

                    // 第一页
                    if ((menuItem = GetAppBarMenuItem(WeiboPaihang.MenuItem.FirstPage)) != null)
                    {
                        menuItem.IsEnabled = (links != null) && !string.IsNullOrEmpty(links.FirstPage);
                    }

                    // 最后一页
                    if ((menuItem = GetAppBarMenuItem(WeiboPaihang.MenuItem.LastPage)) != null)
                    {
                        menuItem.IsEnabled = (links != null) && !string.IsNullOrEmpty(links.LastPage);
                    }


                    ApplicationBarIconButton iconButton = null;

                    // 上一页
                    if ((iconButton = GetAppBarButton(WeiboPaihang.IconButton.PrevPage)) != null)
                    {
                        iconButton.IsEnabled = (links != null) && !string.IsNullOrEmpty(links.PrevPage);
                    }

                    // 下一页
                    if ((iconButton = GetAppBarButton(WeiboPaihang.IconButton.NextPage)) != null)
                    {
                        iconButton.IsEnabled = (links != null) && !string.IsNullOrEmpty(links.NextPage);
                    }

                }
                catch (Exception ex)
                {
                    Logger.Log(ex.ToString());
                }
            });

        }


        private ApplicationBarIconButton GetAppBarButton(IconButton buttonIndex)
        {
            ApplicationBarIconButton button = null;

            try
            {
                // The enum value is used as the position in ApplicationBar.Buttons, so the buttons
                // must sit in the order Refresh, PrevPage, NextPage.
                int idx = (int)buttonIndex;

                // An out-of-range position, an entry of another type, or an exception such as a
                // missing ApplicationBar all yield null, which UpdateAppBar then skips.
                if (idx >= 0 && idx < base.ApplicationBar.Buttons.Count)
                {
                    button = base.ApplicationBar.Buttons[idx] as ApplicationBarIconButton;
                }
            }
            catch (Exception ex)
            {
            }

            return button;
        }

        private ApplicationBarMenuItem GetAppBarMenuItem(MenuItem itemIndex)
        {
            ApplicationBarMenuItem item = null;

            try
            {
                // Positions follow the MenuItem enum: FirstPage at 0, LastPage at 1.
                int idx = (int)itemIndex;

                if (idx >= 0 && idx < base.ApplicationBar.MenuItems.Count)
                {
                    item = base.ApplicationBar.MenuItems[idx] as ApplicationBarMenuItem;
                }
            }
            catch (Exception ex)
            {
            }

            return item;
        }

        //上一页
        private void appbar_prev_Click(object sender, EventArgs e)
        {
            // Any selection other than the forwarded tab counts as the reviewed tab, for both the
            // type and the links; the next, first and last handlers follow the same pattern.
            WeiboPaiHangType type  = (this.pivot.SelectedItem == pivotItemMostForwarded) ? WeiboPaiHangType.MostForwarded : WeiboPaiHangType.MostReviewed;
            NavigationLinks nav = (this.pivot.SelectedItem == pivotItemMostForwarded) ? vm.NavLinks_MostForwarded : vm.NavLinks_MostReviewed;

            // A missing link loads nothing, matching the disabled state that UpdateAppBar gives
            // the command.
            if (nav != null && !string.IsNullOrEmpty(nav.PrevPage))
            {
                vm.LoadData(nav.PrevPage, type, true);
            }
        }

        //下一页
        private void appbar_next_Click(object sender, EventArgs e)
        {
            WeiboPaiHangType type = (this.pivot.SelectedItem == pivotItemMostForwarded) ? WeiboPaiHangType.MostForwarded : WeiboPaiHangType.MostReviewed;
            NavigationLinks nav = (this.pivot.SelectedItem == pivotItemMostForwarded) ? vm.NavLinks_MostForwarded : vm.NavLinks_MostReviewed;

            if (nav != null && !string.IsNullOrEmpty(nav.NextPage))
            {
                vm.LoadData(nav.NextPage, type, true);
            }
        }

        //首页
        private void appmenu_firstpage_Click(object sender, EventArgs e)
        {
            WeiboPaiHangType type = (this.pivot.SelectedItem == pivotItemMostForwarded) ? WeiboPaiHangType.MostForwarded : WeiboPaiHangType.MostReviewed;
            NavigationLinks nav = (this.pivot.SelectedItem == pivotItemMostForwarded) ? vm.NavLinks_MostForwarded : vm.NavLinks_MostReviewed;

            if (nav != null && !string.IsNullOrEmpty(nav.FirstPage))
            {
                vm.LoadData(nav.FirstPage, type, true);
            }
        }

        //末页
        private void appmenu_lastpage_Click(object sender, EventArgs e)
        {
            WeiboPaiHangType type = (this.pivot.SelectedItem == pivotItemMostForwarded) ? WeiboPaiHangType.MostForwarded : WeiboPaiHangType.MostReviewed;
            NavigationLinks nav = (this.pivot.SelectedItem == pivotItemMostForwarded) ? vm.NavLinks_MostForwarded : vm.NavLinks_MostReviewed;

            if (nav != null && !string.IsNullOrEmpty(nav.LastPage))
            {
                vm.LoadData(nav.LastPage, type, true);
            }
        }

        //转发按钮点击事件
        private void WeiboContentViewer_ForwardButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Navigation happens only when the sender is a WeiboContentViewer bound to a
                // WeiBoDocument; otherwise reading ForwardLink throws and the catch ends the
                // handler quietly.
                WeiBoDocument wbDoc = null;
                WeiboContentViewer wbViewer = sender as WeiboContentViewer;
                if (wbViewer != null)
                {
                    wbDoc = wbViewer.DataContext as WeiBoDocument;
                }

                // The link is URL-encoded so its own "?" and "&" stay inside the link parameter of
                // the new page's query.
                string navLink = "/WeiboPostNew.xaml?type=forward&link=" + HttpUtility.UrlEncode(wbDoc.ForwardLink);

                base.NavigationService.Navigate(new Uri(navLink, UriKind.Relative));
            }
            catch (Exception ex)
            {
               
            }
        }

        //评论按钮点击事件
        private void WeiboContentViewer_ReviewButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                WeiBoDocument wbDoc = null;
                WeiboContentViewer wbViewer = sender as WeiboContentViewer;
                if (wbViewer != null)
                {
                    wbDoc = wbViewer.DataContext as WeiBoDocument;
                }

                // Same scheme as forwarding, with type=reply and the post's ReviewsPageLink.
                string navLink = "/WeiboPostNew.xaml?type=reply&link=" + HttpUtility.UrlEncode(wbDoc.ReviewsPageLink);

                base.NavigationService.Navigate(new Uri(navLink, UriKind.Relative));
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Positions in ApplicationBar.Buttons read by GetAppBarButton; Refresh is never looked up
        /// but holds position 0, so the paging buttons sit at 1 and 2.
        /// </summary>
        public enum IconButton : int
        {
            Refresh = 0,
            PrevPage = 1,
            NextPage = 2,
        }

        /// <summary>
        /// Positions in ApplicationBar.MenuItems read by GetAppBarMenuItem.
        /// </summary>
        private enum MenuItem : int
        {
            FirstPage = 0,
            LastPage = 1,
        }
    }
}
