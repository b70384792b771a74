/*
 * Shows a full-screen overlay viewer for either a still bitmap or an animated GIF on top of the
 * current phone page. Show puts an image element at the picture's pixel size into scrollView,
 * hides the page's app bar after remembering whether it was visible, and hooks the page's back key
 * so that back closes the viewer instead of leaving the page. Close reverses each of those steps.
 * Pinch gestures work as a pair: PinchStarted records the current size as a baseline, and
 * PinchDelta scales that baseline by the pinch ratio, with a floor on how far it can shrink. The
 * save button writes a still image to the phone's media library as a JPEG.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.ComponentModel;
using Microsoft.Phone.Controls;
using WelriTia.Utility;

namespace WelriTia.Braterix.Control
{
    public partial class FullImageControl : UserControl
    {
        private static double SystemTrayHeight = 32.0;
        //屏幕宽度
        private double screenWidth;
        //屏幕高度
        private double screenHeight;
       //初始图片的宽度
        private double initialImgWidth = 0;
        //初始图片的高度
        private double initialImgHeight = 0;
        //原始图片宽度
        private double originalImgWidth = 0;
        //原始图片高度
        private double originalImgHeight = 0;

        /// <summary>
        /// Read from Visibility, so it turns true when Show makes the control visible and false
        /// once Close collapses it.
        /// </summary>
        public bool isVisible { get { return this.Visibility == Visibility.Visible; } }

        //记录进入图片之前是否显示了Appbar,为了退出大图时保证前后一致性
        private bool isAppbarVisible = false;

        public FullImageControl()
        {
            InitializeComponent();
            // Sized once from the root visual at construction, so the size is fixed for the life
            // of the control and is not updated later. The app's first page (a start from a link
            // or a resume after tombstoning) is built before the root visual is set.
            if (Application.Current.RootVisual == null)
            {
                // On this early return screenWidth and screenHeight stay 0, so the pinch floor in
                // GestureListener_PinchDelta works out to 0 and never blocks shrinking.
                return;
            }
            // RenderSize is the root's laid-out size, so the overlay covers the whole frame it is
            // placed over.
            this.screenWidth = Application.Current.RootVisual.RenderSize.Width;
            this.screenHeight = Application.Current.RootVisual.RenderSize.Height;
            this.Width = screenWidth;
            this.Height = screenHeight;
        }

        /// <summary>
        /// 显示图片方法
        /// </summary>
        public void Show(BitmapImage bmpImg, ImageTools.ExtendedImage gifImg)
        {
            // Any exception, for example when the root visual is not a PhoneApplicationFrame, is
            // swallowed, and the control stays in whatever state it had reached.
            try
            {
                // bmpImg wins when both are given; when both are null, scrollView keeps its
                // previous content, but the control is still made visible and the back key is
                // still hooked.
                if (bmpImg != null)
                {
                    var fullImage = new System.Windows.Controls.Image();
                    fullImage.Source = bmpImg;
                    fullImage.Stretch = System.Windows.Media.Stretch.Uniform;
                    // Starting at the pixel size shows the picture at 1:1. The original sizes are
                    // kept so that PinchDelta can work out the shrink floor.
                    fullImage.Width = bmpImg.PixelWidth;
                    fullImage.Height = bmpImg.PixelHeight;
                    this.originalImgHeight = fullImage.Height;
                    this.originalImgWidth = fullImage.Width;
                    //把image元素绑定到容器
                    this.scrollView.Content = fullImage;
                }
                else if (gifImg != null)
                {
                    var fullImage = new ImageTools.Controls.AnimatedImage();
                    fullImage.Source = gifImg;
                    fullImage.Stretch = System.Windows.Media.Stretch.Uniform;
                    fullImage.Width = gifImg.PixelWidth;
                    fullImage.Height = gifImg.PixelHeight;
                    this.originalImgHeight = fullImage.Height;
                    this.originalImgWidth = fullImage.Width;
                    //把image元素绑定到容器
                    this.scrollView.Content = fullImage;
                }

                // The current page is found through the root frame because the overlay is not a
                // page itself and has no direct reference to the page it sits on.
                Microsoft.Phone.Controls.PhoneApplicationFrame rootFrame = Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame;
                Microsoft.Phone.Controls.PhoneApplicationPage currentPage = rootFrame.Content as Microsoft.Phone.Controls.PhoneApplicationPage;
                // The earlier state is saved before the bar is hidden so that Close can restore
                // it. A page with no app bar records false.
                isAppbarVisible = currentPage.ApplicationBar != null && currentPage.ApplicationBar.IsVisible;
                if (currentPage.ApplicationBar != null)
                {
                    currentPage.ApplicationBar.IsVisible = false;
                }
                this.Visibility = System.Windows.Visibility.Visible;
                // 在返回键按下事件中处理隐藏自身并不导航返回
                if (currentPage != null)
                {
                    // Each Show subscribes once and each Close unsubscribes once, so the two calls
                    // pair up to leave exactly one handler in place while the viewer is open.
                    currentPage.BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(currentPage_BackKeyPress);
                }

            }
            catch (Exception)
            {
            }
        }

        public void Close()
        {
            try
            {
                // Clearing Source on whichever element type is present drops its reference to the
                // bitmap before the element is detached from scrollView.
                System.Windows.Controls.Image image = this.scrollView.Content as System.Windows.Controls.Image;
                if (image != null)
                {
                    image.Source = null;
                }

                ImageTools.Controls.AnimatedImage animatedIamge = this.scrollView.Content as ImageTools.Controls.AnimatedImage;
                if (animatedIamge != null)
                {
                    animatedIamge.Source = null;
                }

                this.scrollView.Content = null;

                this.Visibility = System.Windows.Visibility.Collapsed;

                Microsoft.Phone.Controls.PhoneApplicationFrame rootFrame = Application.Current.RootVisual as Microsoft.Phone.Controls.PhoneApplicationFrame;
                Microsoft.Phone.Controls.PhoneApplicationPage currentPage = rootFrame.Content as Microsoft.Phone.Controls.PhoneApplicationPage;
                if (currentPage.ApplicationBar != null)
                {
                    currentPage.ApplicationBar.IsVisible = isAppbarVisible;
                }
                // Removing with a new delegate works because delegates compare equal when their
                // target and method match.
                currentPage.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(currentPage_BackKeyPress);
            }
            catch (Exception)
            {
            }
        }

        //声明返回键按下事件
        void currentPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling stops the page's back navigation. Close then unhooks this handler, so the
            // next back press navigates normally.
            try
            {
                // 不实际后退
                e.Cancel = true;
                // 改为隐藏自身
                Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 更新AppBar
        /// </summary>
        private void UpdateAppBar()
        {
        }
        #region Gestures

        /// <summary>
        /// Tap事件
        /// </summary>
        /// <param name="sender">事件拥有者</param>
        /// <param name="e">事件参数</param>
        private void OnTap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            //阻止GestureEventArgs事件继续传播
            e.Handled = true;
        }

        /// <summary>
        /// 双击事件
        /// </summary>
        /// <param name="sender">事件拥有者</param>
        /// <param name="e">事件参数</param>
        private void OnDoubleTap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // A double tap is consumed without zooming, so it does not reach the elements
            // underneath.
            e.Handled = true;
        }

        /// <summary>
        /// 长按时间
        /// </summary>
        /// <param name="sender">事件拥有者</param>
        /// <param name="e">事件参数</param>
        private void OnHold(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            //阻止GestureEventArgs事件继续传播
            e.Handled = true;
        }

        /// <summary>
        /// 轻拂事件
        /// </summary>
        /// <param name="sender">事件拥有者</param>
        /// <param name="e">事件参数</param>
        private void OnFlick(object sender, Microsoft.Phone.Controls.FlickGestureEventArgs e)
        {
            //阻止GestureEventArgs事件继续传播
            e.Handled = true;
        }

        /// <summary>
        /// 捏合事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GestureListener_PinchDelta(object sender, Microsoft.Phone.Controls.PinchGestureEventArgs e)
        {
            // Shrinking is blocked only while the image is already narrower and shorter than the
            // floor, which is the smaller of half the screen and the original size. With a 480x800
            // screen and a 1000x600 image, the floor is 240x400. At a size of 200x120 with a ratio
            // of 0.9, the image would shrink, so it is blocked. With a ratio of 1.2 it grows and
            // is allowed.
            try
            {
                // 屏幕宽度
                var minWidth = this.screenWidth / 2 < this.originalImgWidth
                               ? this.screenWidth / 2
                               : this.originalImgWidth;
                var minHeight = this.screenHeight / 2 < this.originalImgHeight
                                ? this.screenHeight / 2
                                : this.originalImgHeight;
                System.Windows.Controls.Image fullImage = this.scrollView.Content as System.Windows.Controls.Image;
                ImageTools.Controls.AnimatedImage animatedImage = this.scrollView.Content as ImageTools.Controls.AnimatedImage;

                if (fullImage != null)
                {
                    if (fullImage.Width < minWidth && fullImage.Height < minHeight &&
                        fullImage.Width * e.DistanceRatio < fullImage.Width)//手势放大时控制，手势缩小时不控制
                    {
                        return;
                    }

                    // DistanceRatio is measured from the start of the pinch, so it multiplies the
                    // baseline stored in PinchStarted, not the current size. A 400-wide baseline
                    // with a ratio of 1.5 always gives 600, however many delta events arrive.
                    fullImage.Width = this.initialImgWidth * e.DistanceRatio;
                    fullImage.Height = this.initialImgHeight * e.DistanceRatio;
                }
                else if (animatedImage != null)
                {
                    if (animatedImage.Width < minWidth && animatedImage.Height < minHeight &&
                        animatedImage.Width * e.DistanceRatio < animatedImage.Width)//手势放大时控制，手势缩小时不控制
                    {
                        return;
                    }
                    // Uses the same baseline scaling as the still image, so an animated image
                    // zooms the same way.
                    animatedImage.Width = this.initialImgWidth * e.DistanceRatio;
                    animatedImage.Height = this.initialImgHeight * e.DistanceRatio;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 捏合开始事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GestureListener_PinchStarted(object sender, Microsoft.Phone.Controls.PinchStartedGestureEventArgs e)
        {
            // This must run before PinchDelta. Until it does, the baseline fields are 0, and a
            // delta would set the image's size to 0.
            try
            {
                System.Windows.Controls.Image fullImage = this.scrollView.Content as System.Windows.Controls.Image;
                ImageTools.Controls.AnimatedImage animatedImage = this.scrollView.Content as ImageTools.Controls.AnimatedImage;
                if (fullImage != null)
                {
                    this.initialImgHeight = fullImage.Height;
                    this.initialImgWidth = fullImage.Width;
                }
                else if (animatedImage != null)
                {
                    this.initialImgHeight = animatedImage.Height;
                    this.initialImgWidth = animatedImage.Width;
                }
            }
            catch (Exception)
            {
            }
        }

 
        #endregion

        /// <summary>
        /// GIF content is refused with a message. A still image is re-encoded as a JPEG at its full
        /// pixel size and added to the media library.
        /// </summary>
        private void saveImageBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Controls.Image fullImage = this.scrollView.Content as System.Windows.Controls.Image;
                ImageTools.Controls.AnimatedImage animatedImage = this.scrollView.Content as ImageTools.Controls.AnimatedImage;
                if (fullImage != null)
                {
                    this.initialImgHeight = fullImage.Height;
                    this.initialImgWidth = fullImage.Width;
                }
                else if (animatedImage != null)
                {                                   
                    Utilities.ShowMessage("提示","不能保存Gif格式的图片","确认");
                    return;
                }

                // WriteableBitmap gives access to SaveJpeg, which re-encodes the image source as a
                // JPEG.
                WriteableBitmap image = new WriteableBitmap(fullImage.Source as BitmapSource);

                using (MemoryStream stream = new MemoryStream())
                {
                    // The arguments are the target width and height (the full pixel size),
                    // orientation 0 and quality 100.
                    image.SaveJpeg(stream, image.PixelWidth, image.PixelHeight, 0, 100);
                    image = null;
                    // The stream is rewound because SaveJpeg leaves its position at the end, and
                    // SavePicture reads from the current position.
                    stream.Seek(0, SeekOrigin.Begin);
                    // ToFileTime counts 100-nanosecond ticks, so two saves made at different
                    // moments get different names.
                    string fileName = "Image" + DateTime.Now.ToFileTime().ToString();
                    var library = new Microsoft.Xna.Framework.Media.MediaLibrary();
                    library.SavePicture(fileName, stream);
                    stream.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures, including a media library error, are only logged and the user is not
                // told.
                Logger.Log(ex.ToString());
            }
        }
    }

}
