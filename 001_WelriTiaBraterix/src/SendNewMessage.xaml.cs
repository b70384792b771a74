using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;
using WelriTia.Utility.Control;
using Microsoft.Phone.Shell;

namespace WelriTia.Braterix
{
    public partial class SendNewMessage : MyPhoneApplicationPage
    {
        /// <summary>
        /// This constant is not used here; state is saved under "NewMessageVM".
        /// </summary>
        private const string StateKey_ArticleBody = "PostPageMessageBody";

        private SendMessageViewModel vm;
        private string sendToId = "";

        public SendNewMessage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(Page_Loaded);
        }

        /// <summary>
        /// 当页面载入时，完成通知消息的绑定
        /// 这样的好处是可以用于动画
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            #region AsynStart代码
            try
            {
                if (this.DataContext != vm)
                {
                    this.DataContext = vm;
                }

            }
            catch (Exception)
            {
            }
            #endregion
        }

        /// <summary>
        /// Copies the typed text into the view model and saves it in page state, so an unsent
        /// message survives navigation or tombstoning.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            try
            {
                vm.MessageBody = MessageBodyTextBox.Text;
                vm.SendToId = sendToIdBox.Text;
                this.State.SaveState("NewMessageVM", vm);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                vm = State.GetValue<SendMessageViewModel>("NewMessageVM", null);
                if (vm == null)
                {
                    vm = new SendMessageViewModel();
                }
                // Always overwrites the restored recipient with the "sendTo" query value (the
                // phone has decoded it already), which is null when the query value is missing.
                vm.SendToId = NavigationContext.QueryString.GetValue<String>("sendTo", null);

                base.OnNavigatedTo(e);
            }
            catch (Exception)
            {
            }
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            try
            {
                // Ignores taps while a submit is still in progress, so the message is not sent
                // twice.
                if (vm.LoadingStatus.IsLoading)
                    return;
                vm.MessageBody = MessageBodyTextBox.Text;
                // Moves focus off the text box so the on-screen keyboard closes before submitting.
                this.Focus();
                vm.Submit(new LoadDataUICallback(PostArticleCallBack));
            }
            catch (Exception)
            {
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
            }
        }

        /// <summary>
        /// Called when the submit finishes; it always goes back, and the links passed in are not
        /// used.
        /// </summary>
        private void PostArticleCallBack(NavigationLinks links)
        {
            try
            {
                NavigationService.GoBack();
            }
            catch (Exception)
            {
            }
        }
    }
}
