/*
 * Turns article markup into a vertical stack of text, image and link controls inside RootPanel,
 * and later shows or hides them based on their on-screen position. Setting ContentText runs the
 * parser, and each parsed element becomes a control. In full-text mode, text goes into
 * fixed-height Border placeholders whose TextBlock child is created only near the viewport.
 * Otherwise only a first page of text is shown, followed by a link that raises OnReadFulLText.
 * UpdateArticleContentViewerLayout is called from outside with a vertical offset delta, and the
 * Loaded handler calls it once, to fill placeholders and unload or reload images.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Navigation;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Utility;
using WelriTia.Braterix.ViewModels;
using WelriTia.Utility;
using Microsoft.Phone.Tasks;

namespace WelriTia.Braterix.Control
{
    public partial class ArticleContentViewer : UserControl
    {
        /// <summary>
        /// Handler signature for OnReadFulLText, which receives the complete text of the element
        /// that was cut short.
        /// </summary>
        public delegate void OnViewFullText(object sender, string text);

        /// <summary>
        /// Set in the Loaded handler. Until then, UpdateTextBlockVisibility returns early, so
        /// placeholders added during parsing stay empty until the first layout pass.
        /// </summary>
        bool _addedToVisualTree = false;

        /// <summary>
        /// Static wrapper that clears the image loader's stacks and logs any exception instead of
        /// letting it escape.
        /// </summary>
        public static void ClearLoadingStack()
        {
            try
            {
                NewImageWrapper2.ClearStacks();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Font size for plain link buttons only; text blocks take their size from the
        /// ArticleBodyFont resource.
        /// </summary>
        private static double DefaultFontSize = 25;

        /// <summary>
        /// Static, so one value is shared by every viewer and passed along with each image request
        /// made in ParseContent.
        /// </summary>
        public static string Referer { get; set; }

        /// <summary>
        /// Its change callback is the only trigger for parsing, so assigning a new string rebuilds
        /// the content.
        /// </summary>
        public static readonly DependencyProperty ContentTextProperty =
            DependencyProperty.Register("ContentText", typeof(string),
            typeof(ArticleContentViewer), new PropertyMetadata(OnContentTextChanged));

        public event OnViewFullText OnReadFulLText;

        public string ContentText
        {
            get { return (string)GetValue(ContentTextProperty); }
            set { SetValue(ContentTextProperty, value); }
        }

        public static readonly DependencyProperty ArticleThreadsTotalTextLengthProperty =
            DependencyProperty.Register("ArticleThreadsTotalTextLength", typeof(int),
            typeof(ArticleContentViewer), new PropertyMetadata(OnArticleThreadsTotalTextLengthChanged));

        public int ArticleThreadsTotalTextLength
        {
            get { return (int)GetValue(ArticleThreadsTotalTextLengthProperty); }
            set { SetValue(ArticleThreadsTotalTextLengthProperty, value); }
        }

        public List<ArticleContentElement> Elements { get; set; }

        /// <summary>
        /// Assigning null matches the property's default, so the change callback does not run here
        /// and nothing is parsed at construction.
        /// </summary>
        public ArticleContentViewer()
        {
            InitializeComponent();
            ContentText = null;
            Elements = new List<ArticleContentElement>(50);

            Loaded += ArticleContentViewer_Loaded;
        }

        private void ArticleContentViewer_Loaded(object sender, RoutedEventArgs e)
        {
            _addedToVisualTree = true;
            UpdateArticleContentViewerLayout(0);
        }

        #region Add Elements

        /// <summary>
        /// Replaces Elements with the parser's output and appends one control per element to
        /// RootPanel, in document order. Text elements go through the full-text path or the paged
        /// path depending on SettingManager.FullTextReading. Images come from NewImageWrapper2 and
        /// ask for the small version unless LoadBigImage is set. Every element that is neither Text
        /// nor Image is treated as a link. Exceptions are logged, so a failure partway leaves the
        /// controls added so far in place.
        /// </summary>
        private void ParseContent()
        {
            try
            {
                Elements.Clear();
                ArticleContentParser parser = new ArticleContentParser();
                parser.Parse(ContentText);

                Elements.AddRange(parser.Elements);

                if (Elements.Count > 0)
                {
                    foreach (var element in Elements)
                    {
                        if (element.ElementType == ArticleContentElementType.Text)
                        {
                            if (SettingManager.FullTextReading)
                            {
                                AddFullTextBlock(element.Text, null);
                            }
                            else
                            {
                                AddTextBlock(element.Text);
                            }
                        }
                        else if (element.ElementType == ArticleContentElementType.Image)
                        {
                            SuperImage image = NewImageWrapper2.AddImage(element.Link, element.Link2, Referer,
                                !SettingManager.LoadBigImage);
                            
                                RootPanel.Children.Add(image);
                            
                         }
                        else
                        {
                            AddHyperLink(element.Link);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Builds a fixed-width, left-aligned link button. The raw link is stored in Tag so the
        /// click handler can route it.
        /// </summary>
        private void AddHyperLink(string link)
        {
            try
            {
                HyperlinkButton hyperLink = new HyperlinkButton();
                Style s = (Style)Application.Current.Resources["WrapPhoneHyperlinkButton"];
                hyperLink.Style = s;
                hyperLink.Width = 460;
                hyperLink.FontSize = DefaultFontSize;
                hyperLink.Content = link;
                hyperLink.HorizontalContentAlignment = HorizontalAlignment.Left;
                hyperLink.Tag = link;
                hyperLink.Click += new RoutedEventHandler(HyperLink_Click);

                RootPanel.Children.Add(hyperLink);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Sends YouTube links to the YouTube app through a WebBrowserTask and all other links to
        /// the in-app browser page, with the URL encoded into its query string. If the root frame
        /// or its content is not a page, nothing happens. Every exception here is swallowed without
        /// logging.
        /// </summary>
        void HyperLink_Click(object sender, RoutedEventArgs e)
        {
            try { 
            
                HyperlinkButton button = sender as HyperlinkButton;
                string link = button.Tag as string;

                string youtubeID = GetYoutubeID(link);
                if (youtubeID == "")
                {
                    string navLink = "/GalsaTo/EmBrowser.xaml?url=" + HttpUtility.UrlEncode(link);

                    PhoneApplicationFrame rootFrame;
                    rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
                    PhoneApplicationPage mainPage = null;
                    if (rootFrame != null)
                        mainPage = rootFrame.Content as PhoneApplicationPage;
                    if (mainPage != null)
                    {
                        mainPage.NavigationService.Navigate(new System.Uri(navLink, UriKind.Relative));
                    }
                    
                }
                else
                {
                    WebBrowserTask webTask = new WebBrowserTask();
                    webTask.URL = String.Format("vnd.youtube:{0}?vndapp=youtube_mobile&vndclient=mv-google&vndel=watch",youtubeID);
                    webTask.Show();
                }
            }
            catch(Exception)
            {
            }
        }

        private string GetYoutubeID(string link)
        {
            string youtubeID = "";
            try
            {
                string youtubePattern1 = "http://www.youtube.com/v/";
                // The prefix test is case-insensitive, but the "?v=" search runs on the original
                // string and is case-sensitive.
                if (link.ToLower().StartsWith("http://www.youtube.com/watch?"))
                {
                    int startIndex = link.IndexOf("?v=");
                    // Guards against "?v=" being absent. When it sits at the very end, the
                    // substring is empty.
                    if (startIndex > 0 && startIndex < link.Length - 1)
                    {
                        youtubeID = link.Substring(startIndex + 3, link.Length - startIndex - 3);
                    }
                }
                else if (link.ToLower().StartsWith(youtubePattern1))
                {
                    int startIndex = youtubePattern1.Length;
                    if (startIndex < link.Length - 1)
                    {
                        youtubeID = link.Substring(startIndex, link.Length - startIndex);
                    }

                }
            }
            catch (Exception ex)
            {
                // A null link throws on ToLower and ends up here, so the result is still an empty
                // string.
                Logger.Log(ex.ToString());
            }
            return youtubeID;
        }

        /// <summary>
        /// Read-only, wrapping text box whose font follows the Chinese or default font setting.
        /// </summary>
        private TextBox CreateTextBox(string text)
        {
            TextBox txtBox = new TextBox();
            txtBox.Width = 450;
            txtBox.FontSize = (double)Application.Current.Resources["ArticleBodyFont"];

            string fontName = SettingManager.FontFamily == MyFontFamily.Chinese? "DengXian": "Segoe WP";
            txtBox.FontFamily = new FontFamily(fontName);

            txtBox.Text = text;
            txtBox.TextWrapping = TextWrapping.Wrap;

            txtBox.Template = Application.Current.Resources["PhoneDisabledTextBoxTemplate"] as ControlTemplate;
            txtBox.IsReadOnly = true;
            return txtBox;
        }

        /// <summary>
        /// Create a TextBlock and set some common properties
        /// </summary>
        private TextBlock CreateTextBlock(string text)
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Width = 450;
            textBlock.FontSize = (double)Application.Current.Resources["ArticleBodyFont"];
            if (SettingManager.FontFamily == MyFontFamily.Chinese)
            {
                textBlock.Language = XmlLanguage.GetLanguage("zh-CN");
            }

            textBlock.Text = text;
            textBlock.TextWrapping = TextWrapping.Wrap;
            // MaxHeight stacking makes LineHeight the fixed spacing between lines. A Medium
            // setting uses the resource value, and any other setting uses 5 less.
            textBlock.LineStackingStrategy = LineStackingStrategy.MaxHeight;
            if (SettingManager.LineSpace == MyLineSpace.Medium)
            {
                textBlock.LineHeight = (double)Application.Current.Resources["ArticleBodyLineHeight"];
            }
            else
            {
                textBlock.LineHeight = (double)Application.Current.Resources["ArticleBodyLineHeight"] - 5;
            }

            return textBlock;
        }

        /// <summary>
        /// Full-text mode: measures the text with a TextBlock and adds an empty Border of the same
        /// height as a placeholder, with the text kept in Tag. UpdateTextBlockVisibility later puts
        /// a fresh TextBlock into the Border only when it is near the viewport. When the measured
        /// height exceeds 2000, the text is split at half its character count and each half is
        /// handled recursively with the same TextBlock. For example, 10,000 characters become two
        /// 5,000-character pieces, and so on until each piece measures 2000 or less.
        /// </summary>
        private void AddFullTextBlock(string text, TextBlock textBlock)
        {
            if (textBlock == null)
            {
                textBlock = CreateTextBlock(text);
            }
            else
            {
                textBlock.Text = text;
            }

            if (textBlock.ActualHeight > 2000)
            {
                int index = text.Length / 2;
                string firstPart = text.Substring(0, index);
                string secondPart = text.Substring(index, text.Length - index);

                AddFullTextBlock(firstPart, textBlock);
                AddFullTextBlock(secondPart, textBlock);
                return;
            }

            Border spaceHolder = new Border();
            spaceHolder.Width = 450;
            spaceHolder.Height = textBlock.ActualHeight;
            spaceHolder.Tag = text;

            RootPanel.Children.Add(spaceHolder);
            UpdateTextBlockVisibility(spaceHolder,0);
        }

        /// <summary>
        /// Paged mode: shows only what fits in one 680-pixel page. If the text is longer, or the
        /// app uses more than 80 MB, it is cut further to a third of that height, about 227 pixels,
        /// and a read-more link is added. Example: for 3,000 characters where 900 fit the full
        /// page, the range is recomputed for 227 pixels. If that gives 300, the block shows 300 and
        /// the link reports 2,700 remaining.
        /// </summary>
        private void AddTextBlock(string text)
        {
            try
            {
                int startIndex = 0;

                double pageHeight = 680;

                var textBlock = CreateTextBlock("");
                // Divided twice by 1024, so this is whole megabytes, which is what the 80
                // comparison expects.
                var memory = (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage") / 1024 / 1024;

                double heightLeft = pageHeight;

                int length = FullTextViewModel.GetPageRange(textBlock, heightLeft,
                    text, startIndex);

                bool moreContent = false;
                if (length < text.Length - startIndex || memory > 80)
                {
                    length = FullTextViewModel.GetPageRange(textBlock, pageHeight/3, text, startIndex);
                    moreContent = true;
                }
                textBlock.Text = text.Substring(startIndex, length);
                // NaN width releases the fixed width that was only needed for measuring the page
                // range.
                textBlock.Width = Double.NaN;
                RootPanel.Children.Add(textBlock);

                textBlock = CreateTextBlock("");
                Logger.Log("Memory Used: " + memory.ToString());

                startIndex = startIndex + length;

                if (moreContent)
                {
                    AddReadFullTextHyperLink(text, text.Length - startIndex);
                }

            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Starts from the screen height and subtracts the system tray and a visible application
        /// bar. Any failure, such as a missing root frame, leaves the height reached so far.
        /// </summary>
        private double GetPageHeight()
        {
            double height = Constants.SCREEN_HEIGHT;
            try
            {
                //30 is the height of the system tray
                if (SystemTray.IsVisible)
                {
                    height -= Constants.SYSTEM_TRAY_HEIGHT;
                }

                //70 is the height of ApplicationBar
                PhoneApplicationFrame rootFrame = Application.Current.RootVisual as PhoneApplicationFrame;
                var currentPage = rootFrame.Content as PhoneApplicationPage;
                if (currentPage != null && currentPage.ApplicationBar != null
                    && currentPage.ApplicationBar.IsVisible)
                {
                    height -= Constants.APP_BAR_HEIGHT;
                }
            }
            catch (Exception)
            {
            }

            return height;
        }

        /// <summary>
        /// The label shows wordsLeft, the count of characters not displayed. Tag holds the whole
        /// text, not just the remainder, and that is what the click handler passes on.
        /// </summary>
        private void AddReadFullTextHyperLink(string text, int wordsLeft)
        {
            try
            {
                HyperlinkButton hyperLink = new HyperlinkButton();
                hyperLink.Width = Double.NaN;
                hyperLink.FontSize = 28;
                hyperLink.Margin = new Thickness(-5, 15, 0, 15);
                hyperLink.Foreground = (Application.Current.Resources["PhoneAccentBrush"]) as SolidColorBrush;
                hyperLink.Content = "(剩" + wordsLeft + "字)...";
                hyperLink.Height = 50;
                hyperLink.HorizontalAlignment = HorizontalAlignment.Left;
                hyperLink.Tag = text;
                hyperLink.Click += new RoutedEventHandler(FullTextHyperLink_Click);

                RootPanel.Children.Add(hyperLink);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        void FullTextHyperLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                HyperlinkButton button = sender as HyperlinkButton;
                if (OnReadFulLText != null)
                {
                    OnReadFulLText(this, button.Tag as string);
                }
             
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }
        #endregion

        #region DataBind
        /// <summary>
        /// Static callback required by the dependency property. It forwards to the instance that
        /// changed.
        /// </summary>
        private static void OnContentTextChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ArticleContentViewer viewer = (ArticleContentViewer)o;
            viewer.ParseContent();
        }

        private static void OnArticleThreadsTotalTextLengthChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
        }
        #endregion

        #region ScrollViewer events

        /// <summary>
        /// Does nothing unless full-text reading is on. It refreshes every Border placeholder with
        /// the given delta, and every SuperImage by its position. The exact type check keeps
        /// SuperImage children out of the placeholder path even when they can be cast to Border.
        /// </summary>
        public void UpdateArticleContentViewerLayout(double YOffsetDelta)
        {
            try
            {
                if (!SettingManager.FullTextReading)
                    return;

                var children = RootPanel.Children;
                foreach (var child in children)
                {
                    //text:
                    var panel = child as Border;
                    if (panel != null && child.GetType() != typeof(SuperImage))
                    {
                        UpdateTextBlockVisibility(panel,YOffsetDelta);
                    }
                    if (child.GetType() == typeof(SuperImage))
                    {
                        var image = child as SuperImage;
                        UpdateImageVisibility(image);
                    }


                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps a placeholder filled only while it lies within a band measured in screen heights
        /// around the root visual's origin. Otherwise its child is dropped to free the text
        /// visuals. With delta 0 the band runs from 2 screens above to 2 below. A positive delta
        /// gives 1 above and 3 below, and a negative one gives 3 above and 1 below. A visible
        /// placeholder gets a newly created TextBlock on every call.
        /// </summary>
        private void UpdateTextBlockVisibility(Border spaceHolder, double YOffsetDelta)
        {
            try
            {
                if (!_addedToVisualTree)
                    return;
                string text = spaceHolder.Tag as string;
                Point point = new Point(0, 0);
                try
                {
                    GeneralTransform ct = spaceHolder.TransformToVisual(Application.Current.RootVisual);
                    // If the transform fails, the point stays at (0,0) and the placeholder counts
                    // as on screen.
                    point = ct.Transform(new Point(0, 0));
                }
                catch (Exception)
                {

                }

                double a = YOffsetDelta > 0 ? -1 : -3;
                double b = YOffsetDelta > 0 ? 3 : 1;

                if (YOffsetDelta == 0)
                {
                    a = -2;
                    b = 2;
                }

                if (spaceHolder.Height + point.Y < Constants.SCREEN_HEIGHT * a ||
                    point.Y > Constants.SCREEN_HEIGHT * b)
                {
                    spaceHolder.Child = null;
                }
                else
                {
                    var block = CreateTextBlock(text);
                    spaceHolder.Child = block;
                }
            }

            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reloads a cached image once it is within one screen height above or below the visible
        /// area. An image farther away is unloaded only when the app uses more than 90 MB and the
        /// image is loaded and cached. Uncached images are left alone in both directions.
        /// </summary>
        private void UpdateImageVisibility(SuperImage img)
        {
            try
            {
                // Raw bytes here, unlike the megabyte value in AddTextBlock, which is why the
                // limit is multiplied out.
                var memory = (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage");
                bool memoryLimit = memory > 90L * 1024 * 1024;

                Point point = new Point(0, 0);
                try
                {
                    GeneralTransform ct = img.TransformToVisual(Application.Current.RootVisual);
                    point = ct.Transform(new Point(0, 0));
                }
                catch (Exception)
                { }



                if (img.ActualHeight + point.Y < -Constants.SCREEN_HEIGHT || point.Y > Constants.SCREEN_HEIGHT)
                {
                    if (memoryLimit && !img.ImageUnloaded &&
                        img.ImageCached)
                    {
                        img.UnLoad();
                    }
                }
                else
                {
                    if (img.ImageUnloaded &&
                        img.ImageCached)
                    {
                        img.LoadImage(false);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Walks up the visual parents from this control and returns the first ScrollViewer, or
        /// null when the root is reached without one.
        /// </summary>
        private ScrollViewer GetScrollviewer()
        {
            DependencyObject o = this;
            ScrollViewer viewer = null;
            while (o != null && viewer == null)
            {
                o = VisualTreeHelper.GetParent(o);
                viewer = o as ScrollViewer;
            }
            return viewer;
        }

        /// <summary>
        /// Same upward walk as GetScrollviewer, but it starts from the given object and looks for
        /// an ItemsPresenter.
        /// </summary>
        private ItemsPresenter GetItemsPresenter(DependencyObject startObjectToSearch)
        {
            DependencyObject o = startObjectToSearch;
            ItemsPresenter presenter = null;
            while (o != null && presenter == null)
            {
                o = VisualTreeHelper.GetParent(o);
                presenter = o as ItemsPresenter;
            }
            return presenter;
        }

        #endregion
    }
}
