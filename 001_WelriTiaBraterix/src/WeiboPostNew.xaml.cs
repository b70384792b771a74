/*
 * Serves as the compose page for replies, forwards and new posts, chosen by the type query
 * parameter, with the link parameter handed to WeiboPostNewViewModel. The input text is saved into
 * page State on every navigation away and restored on arrival, so a draft survives leaving the
 * page. Submitting requires a login, copies the text and forward checkbox into the view model,
 * then calls SubmitNewWeibo for new posts or SubmitWeibo otherwise.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;

namespace WelriTia.Braterix {
    public partial class WeiboPostNew : MyPhoneApplicationPage {
        #region fields
        /// <summary>
        /// Page State key holding the unsent draft text.
        /// </summary>
        const string StateKey_ArticleBody = "PostPageArticleBody";
        /// <summary>
        /// URL-decoded link parameter: the source loaded for replies and forwards, or the submit
        /// target for new posts.
        /// </summary>
        private string newWeiboLink;
        private WeiboComposeType composeType;
        private WeiboPostNewViewModel vm;
        #endregion

        #region initialization
        public WeiboPostNew() {
            InitializeComponent();
            Loaded += new RoutedEventHandler(Page_Loaded);
        }
        void Page_Loaded(object sender, RoutedEventArgs e) {
        }
        #endregion

        #region overrides
        /// <summary>
        /// Runs on every navigation away, including back, so the draft is always saved.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e) {
            Utilities.SaveState(State, StateKey_ArticleBody, this.inputBox.Text);
        }
        protected override void OnNavigatedTo(NavigationEventArgs e) {
            try {
                // Created once per page instance and reused across later arrivals.
                if (vm == null) {
                    vm = new WeiboPostNewViewModel();
                }

                newWeiboLink = HttpUtility.UrlDecode(Utilities.GetValue(this.NavigationContext.QueryString, "link", null));
                // A missing type defaults to reply; any unrecognised value falls to the new-post
                // branch. The forward checkbox is shown only for replies.
                string typeName = HttpUtility.UrlDecode(Utilities.GetValue(this.NavigationContext.QueryString, "type", "reply"));
                if (typeName == "reply") {
                    composeType = WeiboComposeType.Review;
                    this.PageTitle.Text = "发表评论";
                    this.inputBoxLabel.Text = "写下你的评论";
                    this.forwardCheckBox.Visibility = Visibility.Visible;
                } else if(typeName=="forward"){
                    composeType = WeiboComposeType.Forward;
                    this.PageTitle.Text = "微博转发";
                    this.inputBoxLabel.Text = "转发理由可为空";
                } else {
                    composeType = WeiboComposeType.New;
                    this.PageTitle.Text = "写新微博";
                    this.inputBoxLabel.Text = "写下你的新鲜事";
                }
                vm.composeType = composeType;
                // A saved draft replaces the current text; with none saved the current text is
                // kept.
                this.inputBox.Text = Utilities.GetValue<string>(State, StateKey_ArticleBody, this.inputBox.Text);
                if (this.DataContext == null) {
                    this.DataContext = vm;
                }
                // New posts need no source loaded; replies and forwards load it without forcing.
                if (composeType != WeiboComposeType.New) {
                    vm.LoadData(newWeiboLink, composeType, false);
                }
                base.OnNavigatedTo(e);
            } catch (Exception) {
            }
        }
        #endregion

        #region appbar
        private void appBarBtnSubmit_Click(object sender, EventArgs e) {
            try {
                if (!AccountManagerViewModel.SharedInstance.HasLoggedIn()) {
                    Utilities.ShowMessage("提示", "你还没有登录", "确认");
                    return;
                }
                vm.Content = this.inputBox.Text;
                // The checkbox value is read for every compose type, even when the box is hidden.
                vm.ForwardToMyWeibo = this.forwardCheckBox.IsChecked.Value;
                if (composeType == WeiboComposeType.New) {
                    vm.SubmitNewWeibo(newWeiboLink);
                } else {
                    vm.SubmitWeibo();
                }
            } catch (Exception) {
            }
        }
        private void appBarBtnCancel_Click(object sender, EventArgs e) {
            try {
                this.NavigationService.GoBack();
            } catch (Exception) {
            }
        }
        #endregion
    }
}
