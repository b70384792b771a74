/*
 * Page for writing a reply or a new article, backed by a PostArticleViewModel that is kept in the
 * page State dictionary across navigation. OnNavigatedTo restores or creates the view model and
 * reads the link and post type from the query string. Loaded then binds the view model and asks it
 * to fetch the reply or compose page for that link. OnNavigatingFrom copies the text boxes into
 * the view model and saves it when moving forward to another page. The submit button posts through
 * the view model and goes back once its callback runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;

namespace WelriTia.Braterix
{
    public partial class PostNewArticle : Control.MyPhoneApplicationPage
    {
        private string newArticleLink;
        private NewArticleType newArticleType;
        private PostArticleViewModel vm;
        private const string StateKey_ArticleBody = "PostPageArticleBody";

        public PostNewArticle()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(Page_Loaded);
        }

        #region event handlers

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Loaded follows OnNavigatedTo, which sets vm. The reply or compose page is
                // fetched again on every Loaded, including when returning to this page.
                if (this.DataContext != vm)
                {
                    this.DataContext = vm;
                }
                if (newArticleType == NewArticleType.Reply)
                {
                    vm.GetReplyPage(newArticleLink);
                }
                else
                {
                    vm.GetNewArticlePage(newArticleLink);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            try
            {
                vm.ArticleBody = ArticleBodyInput.Text;
                vm.Title = titleBox.Text;
                // Only forward navigation (NavigationMode.New) saves the view model; on back
                // navigation the page and its state are left behind.
                if (e.NavigationMode == NavigationMode.New)
                {
                    vm.BeforeSerialization();
                    Utilities.SaveState(State, "NewArticleVM", vm);
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                // A view model saved under NewArticleVM is reused after AfterSerialization, the
                // counterpart of the BeforeSerialization call made before saving; otherwise a
                // fresh one is created.
                vm = Utilities.GetValue<PostArticleViewModel>(State, "NewArticleVM", null);
                if (vm != null)
                {
                    vm.AfterSerialization();
                }
                else
                {
                    vm = new PostArticleViewModel();
                }

                newArticleLink = Utilities.GetValue<string>(NavigationContext.QueryString, "link", null);
                // Any type other than the default "reply", including an unexpected value, selects
                // ComposeNew. A reply also retitles the page and hides the compose panel.
                string actType = Utilities.GetValue<string>(NavigationContext.QueryString, "type", "reply");
                if (actType == "reply")
                {
                    newArticleType = NewArticleType.Reply;
                    PageTitle.Text = "回复文章";
                    composeNewArticlePanel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    newArticleType = NewArticleType.ComposeNew;
                }

                vm.NewArticleType = newArticleType;

                base.OnNavigatedTo(e);
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        private void ListPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (subItemPicker.SelectedItem != null)
                {
                    vm.SelectedSubCategory = subItemPicker.SelectedItem as string;
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }
        #endregion

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Submitting is ignored until the form page has loaded, and while a request is
                // still running.
                if (!vm.LoadingStatus.IsDataLoaded || vm.LoadingStatus.IsLoading)
                {
                    return;
                }
                vm.ArticleBody = ArticleBodyInput.Text;
                // Focusing the page takes focus off the text input before the post is sent.
                this.Focus();
                vm.Submit(PostArticleCallBack);
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        private void ApplicationBarIconButton_Click_1(object sender, EventArgs e)
        {
            try
            {
                NavigationService.GoBack();
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Called by Submit on completion; it returns to the previous page.
        /// </summary>
        private void PostArticleCallBack(NavigationLinks links)
        {
            try
            {
                NavigationService.GoBack();
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        private void titleBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Passes the title box to ChineseIME whenever the box gains or loses focus.
                Control.ChineseIME.OnGotFocus(sender as TextBox);
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        private void titleBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                Control.ChineseIME.OnLostFocus(sender as TextBox);
            }
            catch (Exception)
            {
                // Do nothing
            }
        }
    }
}
