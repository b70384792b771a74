/*
 * Shows one remote image inside an article view, with a loading label, a retry or manual-load
 * button and a button that switches to a second URL. A load starts through one of the public
 * LoadImage overloads. It goes either straight to NewImageFetcher with ImageUrl, or first fetches
 * the ImageUrl2 page through WebRequestManager, takes that page's first img tag and fetches the
 * image it points to. Both paths end in ImageOpened or ImageFailed, which update the panel, label
 * and buttons and clear the _loading flag that blocks overlapping loads. A tap opens the shown
 * image in a shared FullImageControl, and UnLoad clears image sources to give memory back.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageTools;
using ImageTools.IO.Gif;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;
using Microsoft.Phone.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Info;
using System.Linq;
using HtmlAgilityPack;
using System.Text;
using Microsoft.Xna.Framework.Media;
using System.IO;
using ImageTools.Controls;

namespace WelriTia.Braterix.Control
{
    public partial class SuperImage : System.Windows.Controls.UserControl
    {
        private const double DefaultFontSize = 25;

        /// <summary>
        /// Registering OnImageUrlChanged, which has an empty body, means setting ImageUrl never
        /// starts a download by itself; a load happens only when LoadImage is called.
        /// </summary>
        public static readonly DependencyProperty ImageUrlProperty
            = DependencyProperty.Register("ImageUrl", typeof(string), typeof(SuperImage), new PropertyMetadata(OnImageUrlChanged));

        public string ImageUrl
        {
            get { return (string) GetValue(ImageUrlProperty); }
            set { SetValue(ImageUrlProperty, value); }
        }

        /// <summary>
        /// ImageUrl2 is fetched as an HTML page, not as an image; DownloadingCallback takes the
        /// first img inside it and loads that.
        /// </summary>
        public string ImageUrl2 { get; set; }
        public bool LoadManually { get; set; }
        public string RefererUrl { get; set; }
        /// <summary>
        /// Set to true at the end of ImageOpened, including when an exception was logged there.
        /// </summary>
        public bool ImageCached { get; set; }
        /// <summary>
        /// True while no image is attached to imagePanel, either after UnLoad or because
        /// ImageOpened kept the image off the panel under memory pressure.
        /// </summary>
        public bool ImageUnloaded { get; set; }

        public event ImageDownloadHandler ImageOpenedEvent;
        public event ImageDownloadHandler ImageFailedEvent;
        public event ImageDownloadHandler ManualLoadingEvent;

        /// <summary>
        /// When true, ImageUrl loads first and bigImgBtn later offers ImageUrl2; when false,
        /// LoadImage(bool) goes to ImageUrl2 whenever it is non-empty.
        /// </summary>
        private bool _defaultLoadImageUrl1;
        private string _imageUrlToRequest;
        /// <summary>
        /// Guards LoadImage(bool) against starting a second load while one is pending; ImageOpened
        /// and ImageFailed set it back to false.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set by a double tap and read by the deferred ImageTap, which clears it and skips opening
        /// the full-size view.
        /// </summary>
        private bool doubleTapped;


        public SuperImage()
        {
            // Only this constructor hooks Unloaded, so instances built with the five-argument
            // constructor release their image only when UnLoad is called directly.
            ImageCached = false;
            LoadManually = false;
            this.Unloaded += SuperImage_Unloaded;
            // Required to initialize variable
            InitializeComponent();
        }

        private void SuperImage_Unloaded(object sender, RoutedEventArgs e)
        {
            UnLoad();
            // Unsubscribing makes this release run at most once per instance.
            this.Unloaded -= SuperImage_Unloaded;
        }

        public void UnLoad()
        {
            try
            {
                // The child is detached from the panel before its source is cleared, so nothing on
                // screen still refers to the bitmap being released.
                FrameworkElement image = imagePanel.Child as FrameworkElement;
                imagePanel.Child = null;
                ImageUnloaded = true;

                if (null != image)
                {
                    // 人工释放
                    AnimatedImage animatedImage = image as AnimatedImage;
                    if (null != animatedImage)
                    {
                        animatedImage.Source = null;
                    }

                    Image normalImage = image as Image;
                    if (null != normalImage)
                    {
                        BitmapImage b = normalImage.Source as BitmapImage;
                        // Clearing UriSource before Source lets the decoded bitmap be released; a
                        // failure here is swallowed by the empty catch.
                        b.UriSource = null;
                        normalImage.Source = null;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Used when pages build the control in code; unlike the parameterless constructor it also
        /// runs InitializeControl, so the loading label or manual-load button is set up at once.
        /// </summary>
        public SuperImage(string imgUrl, string imgUrl2, string referer, bool loadManually, bool defaultLoadUrl1)
        {
            try
            {
                ImageUrl = imgUrl;
                ImageUrl2 = imgUrl2;
                RefererUrl = referer;
                LoadManually = loadManually;
                _defaultLoadImageUrl1 = defaultLoadUrl1;

                InitializeComponent();
                InitializeControl();
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Picks the source from _defaultLoadImageUrl1: true loads ImageUrl, false loads ImageUrl2
        /// if it is non-empty. The call does nothing while a load is pending.
        /// </summary>
        public void LoadImage(bool forceRefresh)
        {
            if (_loading)
            {
                return;
            }
            LoadImage(!_defaultLoadImageUrl1, forceRefresh);
        }

        /// <summary>
        /// Takes the page path only when useSecondUrl is true and ImageUrl2 is non-empty; in every
        /// other case it fetches ImageUrl. Unlike the one-argument overload, it does not check
        /// _loading.
        /// </summary>
        public void LoadImage(bool useSecondUrl, bool forceRefresh)
        {
            try
            {
                bool load2 = false;
                if (useSecondUrl || null == _imageUrlToRequest)
                {
                    load2 = useSecondUrl && !string.IsNullOrEmpty(ImageUrl2);
                }
                
                if (load2)
                {
                    LoadLargeImage();
                }
                else
                {
                    
                    LoadImage(ImageUrl, RefererUrl, forceRefresh);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Drops any displayed image and shows the button with the load prompt; a click then goes
        /// through manualLoadBtn_Click.
        /// </summary>
        public void SwitchToManualLoad()
        {
            try
            {
                imagePanel.Child = null;
                imagePanel.Visibility = Visibility.Collapsed;

                LoadManually = true;

                messageLabel.Visibility = Visibility.Collapsed;
                manualLoadBtn.Content = "加载图像";
                manualLoadBtn.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private void LoadImage(string url, string refererUrl, bool forceRefresh)
        {
            try
            {
                _imageUrlToRequest = url;
                NewImageFetcher fetcher = new NewImageFetcher();
                fetcher.ForceRefresh = forceRefresh;

                bool isFromSaved = IsFromSavedArticle(_imageUrlToRequest);
                string originalUrl = RemoveCacheMark(_imageUrlToRequest);
                // GetProxyImageLink returns its input unchanged, so the fetcher receives the same
                // address twice.
                string proxyUrl = GetProxyImageLink(originalUrl, refererUrl);
                fetcher.RefererUrl = refererUrl;
                
                fetcher.FetchImage(
                    originalUrl,
                    proxyUrl,
                    isFromSaved,
                    ImageOpened,
                    ImageFailed);

                _loading = true;

            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Reached from both the first-time button and the retry button; the two are told apart
        /// only by their text.
        /// </summary>
        private void manualLoadBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                imagePanel.Visibility = Visibility.Collapsed;
                imagePanel.Child = null;

                messageLabel.Text = "图像加载中...";
                messageLabel.Visibility = Visibility.Visible;
                manualLoadBtn.Visibility = Visibility.Collapsed;

                if (null != ManualLoadingEvent)
                {
                    ManualLoadingEvent(this, null);
                }

                bool forceRefresh = false;
                // This text is exactly what ImageFailed puts on the button, so only a retry after
                // a failure asks the fetcher to refresh.
                if (((string)manualLoadBtn.Content).Contains("图像加载失败"))
                {
                    forceRefresh = true;
                }

                // Goes through LoadImage(bool), so a click while a load is pending only changes
                // the labels.
                LoadImage(forceRefresh);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
           
        }
       
        /// <summary>
        /// Handler for the button that switches to ImageUrl2: it hides itself and forces the second
        /// URL regardless of _defaultLoadImageUrl1.
        /// </summary>
        private void HyperlinkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bigImgBtn.Visibility = Visibility.Collapsed;
                imagePanel.Visibility = Visibility.Collapsed;
                imagePanel.Child = null;
                messageLabel.Text = "图像加载中...";
                messageLabel.Visibility = Visibility.Visible;
                manualLoadBtn.Visibility = Visibility.Collapsed;

                if (null != ManualLoadingEvent)
                {
                    ManualLoadingEvent(this, null);
                }

                LoadImage(true, false);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Sets only the initial visibility; with LoadManually false it shows the loading text but
        /// starts nothing, so the owner still has to call LoadImage.
        /// </summary>
        private void InitializeControl()
        {
            try
            {
                imagePanel.Visibility = Visibility.Collapsed;

                if (LoadManually)
                {
                    messageLabel.Visibility = Visibility.Collapsed;
                    manualLoadBtn.Content = "点击这里加载图像";
                    manualLoadBtn.Visibility = Visibility.Visible;
                }
                else
                {
                    messageLabel.Text = "图像加载中...";
                    messageLabel.Visibility = Visibility.Visible;
                    manualLoadBtn.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Queues an immediate request for the page at ImageUrl2, with redirects allowed and a
        /// fixed host string as referer when RefererUrl is empty; DownloadingCallback handles the
        /// response.
        /// </summary>
        private void LoadLargeImage()
        {
            if (string.IsNullOrEmpty(ImageUrl2))
            {
                return;
            }
            HttpRequestData requestData = new HttpRequestData(ImageUrl2);
            requestData.AppendAuthenticateParametersToUrl = false;
            requestData.Url = ImageUrl2;
            requestData.Referer = string.IsNullOrEmpty(RefererUrl) ? "www.braterix.cn" : RefererUrl;
            requestData.AllowRedirect = true;

            WebRequestManager.Instance.QueueRequest(DownloadingCallback, requestData, WelriTia.Utility.WebRequestPriority.Immediately);
        }

        /// <summary>
        /// Decodes the body as UTF-8 HTML and resolves the first img src against the final response
        /// URI, which may differ from ImageUrl2 after a redirect. That URI is also sent on as the
        /// referer. A page with no img tag ends here without calling ImageFailed.
        /// </summary>
        private void DownloadingCallback(WebRequestHelper request)
        {
            try
            {
                if (null == request.ResponseData.Response)
                {
                    // failed; this runs on the web thread, so the control is changed on the UI thread
                    Deployment.Current.Dispatcher.BeginInvoke(() => ImageFailed(null, null));
                    return;
                }

                byte[] content = request.ResponseData.Response.ToArray();

                string htmlContent = Encoding.UTF8.GetString(content, 0, content.Length);
                HtmlDocument document = new HtmlDocument();
                document.LoadHtml(htmlContent);
                var imgNode = document.DocumentNode.Descendants("img").FirstOrDefault();
                if (null != imgNode)
                {
                    string refererUrl = request.ResponseData.OriginalResponse.ResponseUri.AbsoluteUri;
                    // The src value is HTML-decoded first, so an entity such as &amp; in the query
                    // string becomes & before the address is resolved.
                    string imageUrl = Utilities.ApplyRelativeurl(refererUrl, HttpUtility.HtmlDecode(imgNode.Attributes["src"].Value));
                    LoadImage(imageUrl, refererUrl, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Image downloadingCallback failed, exception: {0}", ex.StackTrace);
                Deployment.Current.Dispatcher.BeginInvoke(() => ImageFailed(null, null));
            }
        }

        /// <summary>
        /// Receives either an AnimatedImage or an Image from the fetcher. It sizes the element from
        /// its pixel size, gives the panel 4 extra pixels each way and attaches the image unless
        /// memory is high. It then raises ImageOpenedEvent and offers the second URL when the first
        /// one finished.
        /// </summary>
        private void ImageOpened(object sender, EventArgs e)
        {
            /*
             * There's a bug in IntelliMirror/ImageTools that it'll not release some memory
             * which finally leads to Windows phone out of memory event (may be during taking photo).
             * The workaround here is not to set image control as child of any container if current
             * memory usage is over some threshold
             */
            try
            {
                long currentMemory = (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage");
                // The threshold is in bytes, like the value read, which the log line below turns
                // into megabytes by dividing twice by 1024.
                bool unloadImage = (currentMemory > 157286400L);

                Logger.Log("Imageopened: memory = " + (currentMemory / 1024 / 1024));

                int imageWidth;
                int imageHeight;
                FrameworkElement image = null;

                if ((image = sender as AnimatedImage) != null)
                {
                    AnimatedImage animatedImage = image as AnimatedImage;
                    ExtendedImage extendedImage = animatedImage.Source;
                    if (null == extendedImage)
                    {
                        return;
                    }
                    imageWidth = extendedImage.PixelWidth;
                    imageHeight = extendedImage.PixelHeight;
                }
                else
                {
                    image = sender as System.Windows.Controls.Image;
                    if (image == null || ((image as System.Windows.Controls.Image).Source == null))
                    {
                        return;
                    }
                    BitmapImage source = (image as System.Windows.Controls.Image).Source as BitmapImage;
                    imageWidth = source.PixelWidth;
                    imageHeight = source.PixelHeight;
                }

                ResizeImage(image, imageWidth, imageHeight);

                imagePanel.Visibility = Visibility.Visible;
                imagePanel.Width = image.Width + 4;
                imagePanel.Height = image.Height + 4;

                messageLabel.Visibility = Visibility.Collapsed;
                ImageUnloaded = true;
                // Under memory pressure the panel still gets its size and becomes visible, but
                // stays empty and ImageUnloaded stays true.
                if (!unloadImage)
                {
                    imagePanel.Child = image;
                    ImageUnloaded = false;
                }

                if (null != ImageOpenedEvent)
                {
                    ImageOpenedEvent(this, e);
                }

                if (_imageUrlToRequest == ImageUrl)
                {
                    // Shown only after ImageUrl itself loaded and ImageUrl2 was not the default,
                    // so the user can switch to the second source.
                    bigImgBtn.Visibility = _defaultLoadImageUrl1 ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
            // Set after the catch so a logged exception during layout still clears the pending
            // state.
            ImageCached = true;
            _loading = false;
        }

        /// <summary>
        /// Called by the fetcher, or from DownloadingCallback through the dispatcher with null
        /// arguments, so handlers of ImageFailedEvent can receive null event args.
        /// </summary>
        private void ImageFailed(object sender, EventArgs e)
        {
            try
            {
                imagePanel.Visibility = Visibility.Collapsed;

                messageLabel.Visibility = Visibility.Collapsed;
                // This exact text is what manualLoadBtn_Click looks for to turn on forceRefresh
                // for the retry.
                manualLoadBtn.Content = "图像加载失败，点击这里重新加载";
                manualLoadBtn.Visibility = Visibility.Visible;
                // Offered after any failure, so the user can fall back to the ImageUrl2 page.
                bigImgBtn.Visibility = Visibility.Visible;

                if (null != ImageFailedEvent)
                {
                    ImageFailedEvent(this, e);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
            _loading = false;
        }

        /// <summary>
        /// Fits the image in 440x700 without enlarging it. For example, 880x600 gives ratios 0.5
        /// and 1.17, so it becomes 440x300. An image 1.5 times the max height or taller is fitted
        /// by width only: 600x1400 gets 440/600 and becomes 440x1026.7 instead of 300x700. A
        /// 200x100 image gets a ratio capped at 1 and keeps its size.
        /// </summary>
        private void ResizeImage(FrameworkElement image, int sourceWidth, int sourceHeight)
        {
            try
            {
                double widthRatio = MaxImageWidth / sourceWidth;
                double heightRatio = MaxImageHeight / sourceHeight;
                double adjustRatio = widthRatio < heightRatio ? widthRatio : heightRatio;

                if (sourceHeight >= MaxImageHeight * 1.5)
                {
                    double adjustWidth = (sourceWidth > MaxImageWidth ? MaxImageWidth : sourceWidth);
                    adjustRatio = adjustWidth / sourceWidth;
                }

                adjustRatio = adjustRatio < 1 ? adjustRatio : 1;

                image.Width = sourceWidth * adjustRatio;
                image.Height = sourceHeight * adjustRatio;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// A null link throws inside the try and yields false.
        /// </summary>
        private bool IsFromSavedArticle(string link)
        {
            bool result = false;
            try
            {
                string cacheFlag = "cache://";
                result = link.StartsWith(cacheFlag);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns the link unchanged when it lacks the prefix; a null link is logged and returned
        /// as null.
        /// </summary>
        private string RemoveCacheMark(string link)
        {
            string result = link;
            string cacheFlag = "cache://";
            try
            {
                string cacheInfo;
                if (link.StartsWith(cacheFlag))
                {
                    cacheInfo = link.Substring(cacheFlag.Length, link.Length - cacheFlag.Length);
                    result = cacheInfo;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
            return result;
        }

        private string GetProxyImageLink(string originalUrl, string referer)
        {
            // No proxy for now, just return original url
            return originalUrl;
        }

        /// <summary>
        /// Builds a one-item menu whose colours swap the phone theme's foreground and background
        /// brushes; for an AnimatedImage the save item is shown disabled.
        /// </summary>
        private void AttachContextMenu(FrameworkElement sender)
        {
            try
            {
                bool isGif = false;
                AnimatedImage i = sender as AnimatedImage;
                if (null != i)
                {
                    isGif = true;
                }

                ContextMenu contextMenu = new ContextMenu();
                contextMenu.Background = (SolidColorBrush)Application.Current.Resources["PhoneForegroundBrush"];
                contextMenu.Opacity = 0.9;

                MenuItem saveImgMenu = new MenuItem();
                saveImgMenu.FontSize = 24;
                saveImgMenu.Header = "保存图片到手机相册";
                saveImgMenu.Click += new RoutedEventHandler(SaveImgMenu_Click);
                if (isGif)
                {
                    saveImgMenu.Header = "保存图片到手机相册 (不支持Gif格式)";
                    saveImgMenu.IsEnabled = false;
                }
                saveImgMenu.Background = new SolidColorBrush(Colors.Transparent);
                saveImgMenu.Foreground = (SolidColorBrush)Application.Current.Resources["PhoneBackgroundBrush"];
                
                contextMenu.Items.Add(saveImgMenu);

                ContextMenuService.SetContextMenu(sender, contextMenu);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private void DetachContextMenu(FrameworkElement sender)
        {
            try
            {
                ContextMenuService.SetContextMenu(sender, null);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Only an Image owner can be saved; an AnimatedImage is not an Image, so it returns here.
        /// The bitmap is re-encoded as a JPEG at quality 100 and stored in the media library under
        /// a name built from the current file time.
        /// </summary>
        private static void SaveImgMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem menu = sender as MenuItem;
                ContextMenu contextMenu = menu.Parent as ContextMenu;
                System.Windows.Controls.Image img = null;
                if (null != contextMenu)
                {
                    img = contextMenu.Owner as System.Windows.Controls.Image;
                }

                if (null == img)
                {
                    return;
                }

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        WriteableBitmap wb = new WriteableBitmap(img.Source as BitmapSource);
                        using (MemoryStream ms = new MemoryStream())
                        {
                            wb.SaveJpeg(ms, wb.PixelWidth, wb.PixelHeight, 0, 100);
                            wb = null;
                            // SaveJpeg leaves the stream at its end; rewinding lets SavePicture
                            // read the whole JPEG.
                            ms.Seek(0, SeekOrigin.Begin);
                            string fileName = "Image" + DateTime.Now.ToFileTime().ToString();
                            MediaLibrary mediaLibrary = new MediaLibrary();
                            mediaLibrary.SavePicture(fileName, ms);
                            ms.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }
        /// <summary>
        /// Shared bounds used by ResizeImage; the panel ends up 4 pixels larger than this.
        /// </summary>
        private static double MaxImageWidth = 440;
        private static double MaxImageHeight = 700;

        private static void OnImageUrlChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        { }

        private void imagePanel_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            doubleTapped = true;
        }

        /// <summary>
        /// ImageTap is started through a deferred call with 300 passed, so a double tap arriving in
        /// that window can set doubleTapped and cancel the full-size view.
        /// </summary>
        private void imagePanel_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ThreadUtilty.AsyncStartDelegateDeferred("Check exception", () =>
            {
                ImageTap();
            }, 300);
        }

        /// <summary>
        /// Skips when nothing is attached, which includes an image kept off the panel under memory
        /// pressure, or when a double tap came first. Otherwise it hands the current bitmap or
        /// animated source to the page's FullImageControl; only the one matching the child type is
        /// non-null.
        /// </summary>
        private void ImageTap()
        {
            if ((null == imagePanel) || (null == imagePanel.Child) || doubleTapped)
            {
                doubleTapped = false;
                return;
            }

            PhoneApplicationFrame rootFrame = (Application.Current.RootVisual as PhoneApplicationFrame);
            PhoneApplicationPage mainPage = rootFrame.Content as PhoneApplicationPage;
            Grid bigImageViewPanel = mainPage.Content as Grid;
            FullImageControl fullImageControl = Utilities.FindControl(mainPage.Content, typeof(FullImageControl)) as FullImageControl;
            // The full-size control is created once per page, added collapsed to the page's root
            // Grid and reused on later taps; this relies on the page content being a Grid.
            if (null == fullImageControl)
            {
                fullImageControl = new FullImageControl();
                fullImageControl.Visibility = Visibility.Collapsed;
                bigImageViewPanel.Children.Add(fullImageControl);
            }

            Image normalImageChild = imagePanel.Child as Image;
            BitmapImage bitmap = null == normalImageChild ? null : normalImageChild.Source as BitmapImage;

            AnimatedImage animatedChild = imagePanel.Child as AnimatedImage;
            ExtendedImage extendedImage = null == animatedChild ? null : animatedChild.Source;

            fullImageControl.Show(bitmap, extendedImage);
        }
    }
}
