/*
 * Shows one micro-blog post as a user control: author, text, pictures, footnote, and forward and
 * review buttons with their counts. Callers set the dependency properties, and each change
 * callback rewrites only its own piece of the visual tree. The text and pictures live together in
 * contentPanel, where the text block is inserted at index 0 and the pictures are appended after
 * it. Unloaded releases the pictures and empties the panel, and Loaded rebuilds it from the
 * current property values. The two button events are raised later through the dispatcher rather
 * than inside the click handler.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WelriTia.Braterix.WeiBo;
using WelriTia.Braterix.Utility;

namespace WelriTia.Braterix.Control
{
    public partial class WeiboContentViewer : UserControl
    {
        /// <summary>
        /// None of these registrations give a default value, so the defaults are null for the
        /// strings and array, 0 for the counts and false for the bool. A callback runs only when
        /// the value actually changes, so setting ForwardCount to 0 on a new control leaves the
        /// button label as it is in XAML.
        /// </summary>
        public static readonly DependencyProperty AuthorNameProperty =
            DependencyProperty.Register("AuthorName", typeof(string), typeof(WeiboContentViewer), new PropertyMetadata(OnAuthorNameChanged));

        public static readonly DependencyProperty ForwardCountProperty =
            DependencyProperty.Register("ForwardCount", typeof(int), typeof(WeiboContentViewer), new PropertyMetadata(OnForwardCountChanged));

        public static readonly DependencyProperty ReplyCountProperty =
            DependencyProperty.Register("ReplyCount", typeof(int), typeof(WeiboContentViewer), new PropertyMetadata(OnReplyCountChanged));

        public static readonly DependencyProperty ContentTextProperty =
            DependencyProperty.Register("ContentText", typeof(string), typeof(WeiboContentViewer), new PropertyMetadata(OnContentTextChanged));

        public static readonly DependencyProperty FootNoteProperty =
            DependencyProperty.Register("FootNote", typeof(string), typeof(WeiboContentViewer), new PropertyMetadata(OnFootNoteChanged));

        public static readonly DependencyProperty ImagesProperty =
            DependencyProperty.Register("Images", typeof(WeiBoImage[]), typeof(WeiboContentViewer), new PropertyMetadata(OnImagesChanged));

        public static readonly DependencyProperty ShowForwardReviewButtonsProperty =
    DependencyProperty.Register("ShowForwardReviewButtons", typeof(bool), typeof(WeiboContentViewer), new PropertyMetadata(OnShowForwardReviewButtonsChanged));

        /// <summary>
        /// Static wrapper that empties the shared loading stacks of NewImageWrapper2. Any exception
        /// is logged instead of thrown, so callers need no try block.
        /// </summary>
        public static void ClearLoadingStack()
        {
            try
            {
                NewImageWrapper2.ClearStacks();
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Static, so one value is shared by every instance: the micro-blog page last loaded,
        /// sent as the pictures' referer.
        /// </summary>
        public static string Referer
        {
            get;
            set;
        }

        public bool ShowForwardReviewButtons
        {
            get
            {
                return (bool)GetValue(ShowForwardReviewButtonsProperty);
            }
            set { SetValue(ShowForwardReviewButtonsProperty, value); }
        }

        public string AuthorName
        {
            get
            {
                return (string)GetValue(AuthorNameProperty);
            }
            set { SetValue(AuthorNameProperty, value); }
        }

        public Int32 ForwardCount
        {
            get
            {
                return (Int32)GetValue(ForwardCountProperty);
            }
            set { SetValue(ForwardCountProperty, value); }
        }

        public Int32 ReplyCount
        {
            get
            {
                return (Int32)GetValue(ReplyCountProperty);
            }
            set { SetValue(ReplyCountProperty, value); }
        }

        public String FootNote
        {
            get
            {
                return (String)GetValue(FootNoteProperty);
            }
            set { SetValue(FootNoteProperty, value); }
        }

        public WeiBoImage[] Images
        {
            get
            {
                return (WeiBoImage[])GetValue(ImagesProperty);
            }
            set { SetValue(ImagesProperty, value); }
        }

        public string ContentText
        {
            get { return (string)GetValue(ContentTextProperty); }
            set { SetValue(ContentTextProperty, value); }
        }

        public event RoutedEventHandler ForwardButtonClick;
        public event RoutedEventHandler ReviewButtonClick;

        public WeiboContentViewer()
        {
            // Handlers are attached before InitializeComponent; neither runs until the control
            // enters or leaves the visual tree.
            this.Unloaded += new RoutedEventHandler(WeiboContentViewer_Unloaded);
            this.Loaded += new RoutedEventHandler(WeiboContentViewer_Loaded);
            InitializeComponent();
            // This must follow InitializeComponent, because the callback touches forwardButton and
            // reviewButton. It also only fires because the value changes from its false default,
            // which makes both buttons visible.
            ShowForwardReviewButtons = true;
        }

        void WeiboContentViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (var element in contentPanel.Children)
                {
                    // The exact type check skips any subclass of SuperImage, so only plain
                    // SuperImage children get UnLoad.
                    if (element.GetType() == typeof(SuperImage))
                    {
                        (element as SuperImage).UnLoad();
                    }
                }
                // Emptying the panel is what lets Loaded detect, through a child count of 0, that
                // it must rebuild. Exceptions here are swallowed.
                contentPanel.Children.Clear();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Unloaded empties the panel, so a viewer put back into the tree (its page shown again
        /// after back) shows its post again.
        /// </summary>
        void WeiboContentViewer_Loaded(object sender, RoutedEventArgs e)
        {
            if (contentPanel.Children.Count == 0)
            {
                UpdateContentText();
                UpdateImages();
            }
        }

        /// <summary>
        /// Each change of ContentText replaces the TextBlock at the top of contentPanel, so a
        /// reused container shows only its new post's text, above the pictures.
        /// </summary>
        void UpdateContentText()
        {
            // ToList takes a copy first, because removing children while enumerating the live
            // collection would throw.
            foreach (var block in contentPanel.Children.OfType<TextBlock>().ToList())
            {
                contentPanel.Children.Remove(block);
            }
            // A null ContentText still adds an empty block, so the panel always holds one text
            // block at the top.
            AddTextBlock(ContentText);
        }

        /// <summary>
        /// Replaces the pictures with one SuperImage per entry, after the text. The last
        /// argument is true when the user has turned big-image loading off.
        /// </summary>
        void UpdateImages()
        {
            SuperImage superImage = null;
            // Old pictures are unloaded before removal, so each one releases its image before
            // being dropped.
            foreach (var image in contentPanel.Children.OfType<SuperImage>().ToList())
            {
                image.UnLoad();
                contentPanel.Children.Remove(image);
            }
            // A null array only clears the old pictures. An empty array does the same through the
            // loop below.
            if (this.Images == null)
            {
                return;
            }
            foreach (var link in this.Images)
            {
                // Each picture receives the static Referer as it is at this moment, so changing
                // Referer later does not affect pictures already added.
                superImage = NewImageWrapper2.AddImage(link.Link, link.OriginalLink, Referer, !SettingManager.LoadBigImage);
                contentPanel.Children.Add(superImage);
            }
        }

        private TextBlock CreateTextBlock(string text)
        {
            TextBlock ret = new TextBlock();
            ret.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            // Throws if the resource is missing or is not a double; AddTextBlock catches and logs
            // this, so no text appears.
            ret.FontSize = (double)Application.Current.Resources["WeiboTextFont"];
            if (SettingManager.FontFamily == MyFontFamily.YaHei)
            {
                // The zh-CN language is set only when the YaHei font setting is chosen. With any
                // other setting the block keeps its default language.
                ret.Language = System.Windows.Markup.XmlLanguage.GetLanguage("zh-CN");
            }
            ret.Text = text;
            ret.TextWrapping = TextWrapping.Wrap;
            ret.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            var lineHeight = (double)Application.Current.Resources["ArticleBodyLineHeight"];
            // Medium spacing uses the resource height as is; any other setting uses 5 less. For
            // example, a resource value of 32 gives 27.
            ret.LineHeight = SettingManager.LineSpace == MyLineSpace.Medium ? lineHeight : lineHeight - 5;
            return ret;
        }

        void AddTextBlock(string text)
        {
            try
            {
                TextBlock block = CreateTextBlock("");
                block.Text = text;
                // NaN width makes the block size itself, so with Stretch alignment it fills the
                // panel width and wraps there.
                block.Width = double.NaN;
                // Index 0 keeps the text above any pictures already appended by UpdateImages,
                // whichever of the two runs first.
                contentPanel.Children.Insert(0, block);
            }
            catch (Exception ex)
            {
                WelriTia.Utility.Logger.Log(ex.ToString());
            }
        }

        private void forwardButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The handler is queued with BeginInvoke, so it runs after this click has
                // finished. An exception thrown by the handler therefore escapes this try block.
                // The event arguments are passed as null.
                if (ForwardButtonClick != null)
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ForwardButtonClick(this, null); 
                    });
            }
            catch (Exception ex)
            {
            }
        }

        private void reviewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Works the same way as the forward button: a deferred raise with null event
                // arguments.
                if (ReviewButtonClick != null)
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ReviewButtonClick(this, null);
                    });
            }
            catch (Exception ex)
            {
            }
        }

        #region Properties

        private static void OnAuthorNameChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WeiboContentViewer instance = (WeiboContentViewer)o;

            // This and the other callbacks cast to WeiboContentViewer, because the property is
            // registered only on that type.
            instance.authorBlock.Text = instance.AuthorName;
        }

        private static void OnForwardCountChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WeiboContentViewer instance = (WeiboContentViewer)o;

            // For example, a ForwardCount of 12 gives "转发 12".
            instance.forwardButton.Content = string.Format("转发 {0}", instance.ForwardCount);
        }

        private static void OnReplyCountChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WeiboContentViewer instance = (WeiboContentViewer)o;

            // The review label uses the same format with ReplyCount; a ReplyCount of 3 gives "评论
            // 3".
            instance.reviewButton.Content = string.Format("评论 {0}", instance.ReplyCount);
        }

        private static void OnContentTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WeiboContentViewer instance = (WeiboContentViewer)o;

            // Changing ContentText rebuilds only the text block; the pictures stay in the panel.
            instance.UpdateContentText();
        }

        private static void OnImagesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WeiboContentViewer instance = (WeiboContentViewer)o;

            // Only a new array reference fires this callback, so changing items inside the same
            // array does not refresh the pictures.
            instance.UpdateImages();
        }

        private static void OnFootNoteChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WeiboContentViewer instance = (WeiboContentViewer)o;
            instance.footNoteBlock.Text = instance.FootNote;
        }

        private static void OnShowForwardReviewButtonsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            WeiboContentViewer instance = (WeiboContentViewer)o;
            // Both buttons are always shown or hidden together. Collapsed also removes their
            // layout space.
            if (instance.ShowForwardReviewButtons)
            {
                instance.forwardButton.Visibility = Visibility.Visible;
                instance.reviewButton.Visibility = Visibility.Visible;
            }
            else
            {
                instance.forwardButton.Visibility = Visibility.Collapsed;
                instance.reviewButton.Visibility = Visibility.Collapsed;
            }
        }
        #endregion
    }
}
