/*
 * Loads an image for a url and hands the finished UI element to caller-supplied callbacks, reading
 * it from an on-disk cache when it can and downloading it otherwise. FetchImage stores per-fetch
 * state in fields that the later steps read. GetImage then either opens the cached file or queues
 * a low-priority web request, and DownloadingCallback writes that request's response to the cache.
 * Both paths end in LoadImageFromStream on the dispatcher, which checks the first three bytes to
 * build a plain Image for non-GIF data or an ImageTools AnimatedImage for GIF, and reports through
 * ImageLoadCompleted or ImageLoadFailed. Two static flags, shared by every instance, stop the
 * cache cleanup and the GIF decoder registration from running again once each has completed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelriTia.Utility;
using ImageTools;
using ImageTools.Controls;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace WelriTia.Braterix.Control
{
    public class NewImageFetcher
    {
        /// <summary>
        /// Set after the first completed cleanup of temp/ImageCache in CacheImage, for all
        /// instances at once.
        /// </summary>
        static bool HasCleanedupCacheDirectory = false;
        /// <summary>
        /// Set once the GIF decoder has been added to ImageTools, so later GIF loads on any
        /// instance skip registering it again.
        /// </summary>
        static bool GifDecoderAdded = false;

        /// <summary>
        /// Per-fetch state filled in by FetchImage and read by the download and load steps. A
        /// second FetchImage on the same instance overwrites it, so a fetch still pending then
        /// reports to the newest callbacks and caches under the newest url's hash.
        /// </summary>
        ImageDownloadHandler imageOpenedCallback;
        ImageDownloadHandler imageFailedCallback;
        string originalUrl;
        bool isFromLocalSavedArticle;
        string fileExtension;

        /// <summary>
        /// When true, GetImage ignores any cached copy and downloads again.
        /// </summary>
        public bool ForceRefresh { get; set; }

        /// <summary>
        /// Sent as the request's Referer; when null or empty, a fixed default host is used instead.
        /// </summary>
        public string RefererUrl { get; set; }

        public NewImageFetcher()
        {
        }

        /// <summary>
        /// originalLink supplies both the file extension and the cache name, while urlThroughProxy
        /// is only the address downloaded, so the same image fetched through different proxy urls
        /// maps to one cache entry. Exceptions caught here are logged, and neither callback fires
        /// for them.
        /// </summary>
        public void FetchImage(string originalLink, string urlThroughProxy, bool fromLocalSavedArticle, ImageDownloadHandler openedCallback, ImageDownloadHandler failedCallback)
        {
            try
            {
                this.isFromLocalSavedArticle = fromLocalSavedArticle;

                this.fileExtension = Utilities.GetImageFileExtension(originalLink);
                this.imageOpenedCallback = openedCallback;
                this.imageFailedCallback = failedCallback;
                this.originalUrl = originalLink;
                this.GetImage(urlThroughProxy);
            }
            catch (Exception exp) { Logger.Log(exp.ToString()); }
        }

        // first get the image from local cache, if not available, download it
        void GetImage(string url)
        {
            // The cache name is the SHA hash of originalUrl plus the link's extension, or .jpg if
            // there is none. For example, with a .png extension the file <hash>.png is tried first
            // and then <hash>.gif, because CacheImage stores any download that starts with the GIF
            // header under .gif, whatever its link said.
            try
            {
                string cachePath = this.isFromLocalSavedArticle ? "LocalStorage/images" : "temp/ImageCache";
                string filenameWithoutExtension = Utilities.GetSHAHashString(this.originalUrl);
                string extension = string.IsNullOrEmpty(this.fileExtension) ? ".jpg" : this.fileExtension;
                string cachedFileName = filenameWithoutExtension + extension;
                string gifFileName = filenameWithoutExtension + ".gif";

                string fileName = null;
                if (Utilities.FileExists(cachePath, cachedFileName))
                {
                    fileName = cachedFileName;
                }
                else if (Utilities.FileExists(cachePath, gifFileName))
                {
                    fileName = gifFileName;
                }

                if (fileName != null && !this.ForceRefresh)
                {
                    Logger.Log("Loading image from cache, url = {0}", url);

                    // The file is opened on the calling thread and read on the dispatcher, where
                    // the non-GIF branch closes it after decoding.
                    Stream fileStream = Utilities.OpenFile(cachePath, fileName, FileMode.Open, FileAccess.Read);
                    Deployment.Current.Dispatcher.BeginInvoke(() => { LoadImageFromStream(fileStream); });
                }
                else
                {
                    Logger.Log("Downloading image, url = {0}", url);
                    HttpRequestData requestData = new HttpRequestData(url);
                    requestData.AppendAuthenticateParametersToUrl = false;
                    requestData.Url = url;
                    requestData.Referer = string.IsNullOrEmpty(RefererUrl) ? "www.braterix.cn" : RefererUrl;
                    requestData.AllowRedirect = true;

                    WebRequestManager.Instance.QueueRequest(this.DownloadingCallback, requestData, WebRequestPriority.Low);
                }
            }
            catch (Exception exp) { Logger.Log("Failed to get image, exception: {0}", exp.StackTrace); }
        }

        void DownloadingCallback(WebRequestHelper request)
        {
            try
            {
                // A missing response is reported as a failure with a null sender, and nothing is
                // cached.
                if (request.ResponseData.Response == null)
                {
                    ImageLoadFailed(null);
                    return;
                }
                var imgBytes = request.ResponseData.Response.ToArray();
                bool isGif = false;
                // GIF is detected from its "GIF" header bytes rather than the url; an empty
                // response throws here and ends in the failure callback below.
                if (imgBytes[0] == 'G' && imgBytes[1] == 'I' && imgBytes[2] == 'F') { isGif = true; }

                // The same MemoryStream is cached first and then loaded. MemoryStream.WriteTo
                // copies the whole buffer without moving Position, so the load still begins at
                // byte 0.
                MemoryStream imgStream = new MemoryStream(imgBytes);
                this.CacheImage(imgStream, isGif);

                Deployment.Current.Dispatcher.BeginInvoke(() => { LoadImageFromStream(imgStream); });
            }
            catch (Exception exp) { Logger.Log("Image downloadingCallback failed, exception: {0}", exp.StackTrace); ImageLoadFailed(null); }
        }

        /// <summary>
        /// Runs on the dispatcher. The three sniffed bytes are read from the stream's current
        /// position, so callers pass it at position 0; each branch seeks back to 0 before decoding.
        /// Non-GIF data is decoded through BitmapImage and reported at once, while GIF results
        /// arrive later through the ExtendedImage event handlers.
        /// </summary>
        void LoadImageFromStream(Stream stream)
        {
            // Passed to the failure callback, so an error after the Image is created hands over
            // that Image, and earlier errors pass null.
            FrameworkElement finalImg = null;
            try
            {
                byte[] firstThreeBytes = new byte[3];
                // With a null stream the buffer stays zeroed, the non-GIF branch runs, and the
                // Seek throws into the catch, which reports failure.
                if (stream != null)
                {
                    stream.Read(firstThreeBytes, 0, 3);
                }
                bool isGif = false;
                if (firstThreeBytes[0] == 'G' && firstThreeBytes[1] == 'I' && firstThreeBytes[2] == 'F') { isGif = true; }

                if (isGif)
                {
                    if (!GifDecoderAdded)
                    {
                        ImageTools.IO.Decoders.AddDecoder<ImageTools.IO.Gif.GifDecoder>();
                        GifDecoderAdded = true;
                    }
                    // Nothing is reported from this branch directly; gifImg_LoadingCompleted or
                    // gifImg_LoadingFailed does that once ImageTools finishes with the stream.
                    ExtendedImage gifImg = new ExtendedImage();
                    gifImg.LoadingCompleted += new EventHandler(gifImg_LoadingCompleted);
                    gifImg.LoadingFailed += new EventHandler<UnhandledExceptionEventArgs>(gifImg_LoadingFailed);
                    stream.Seek(0, SeekOrigin.Begin);
                    gifImg.SetSource(stream);
                }
                else
                {
                    System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                    finalImg = image;
                    image.Stretch = Stretch.Uniform;
                    stream.Seek(0, SeekOrigin.Begin);
                    BitmapImage bmp = new BitmapImage();
                    bmp.SetSource(stream);
                    image.Source = bmp;

                    stream.Close();
                    this.ImageLoadCompleted(image);
                }
            }
            catch (Exception exp)
            {
                this.ImageLoadFailed(finalImg);
                Logger.Log("Failed to load image from stream, exception: {0}", exp.StackTrace);
            }
        }

        /// <summary>
        /// Writes downloaded bytes under the same hash-plus-extension name that GetImage looks for,
        /// with .gif replacing the extension when the bytes carry the GIF header. An existing file
        /// is kept, the directory is created if missing, and any failure is only logged, so the
        /// image still loads from memory.
        /// </summary>
        void CacheImage(MemoryStream srcStream, bool isGif)
        {
            try
            {
                if (!HasCleanedupCacheDirectory)
                {
                    // This one-time cleanup always targets temp/ImageCache, even when this fetch
                    // writes to LocalStorage/images.
                    Utilities.CleanDirectory("temp/ImageCache", 200);
                    HasCleanedupCacheDirectory = true;
                }

                string extension = string.IsNullOrEmpty(this.fileExtension) ? ".jpg" : this.fileExtension;
                if (isGif) { extension = ".gif"; }
                string fileName = Utilities.GetSHAHashString(this.originalUrl) + extension;

                string cachePath = this.isFromLocalSavedArticle ? "LocalStorage/images" : "temp/ImageCache";
                if (Utilities.FileExists(cachePath, fileName))
                {
                    return;
                }

                if (!Utilities.DirectoryExists(cachePath))
                {
                    Utilities.CreateDirectory(cachePath);
                }

                Stream outputStream = Utilities.OpenFile(cachePath, fileName, FileMode.Create, FileAccess.Write);
                srcStream.WriteTo(outputStream);
                srcStream.Flush();
                outputStream.Close();
                outputStream = null;
            }
            catch (Exception exp) {
                Logger.Log("Failed to cache image stream to local storage, exception: {0}", exp.StackTrace);
            }
        }

        void gifImg_LoadingFailed(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.Log("Load gif image failed, exception = {0}", e.ToString());
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    ImageLoadFailed(null);
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Wraps the decoded ExtendedImage in an AnimatedImage on the dispatcher and reports that
        /// control as the loaded element.
        /// </summary>
        void gifImg_LoadingCompleted(object sender, EventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    ExtendedImage extImg = sender as ExtendedImage;
                    AnimatedImage gifImg = new AnimatedImage();
                    gifImg.Stretch = Stretch.Uniform;
                    gifImg.Source = extImg;

                    this.ImageLoadCompleted(gifImg);
                }
                catch (Exception exp) { Logger.Log(exp.ToString()); }
            });

        }

        /// <summary>
        /// Both reporting helpers post the callback to the dispatcher instead of calling it inline.
        /// Each passes the element as the sender and null as the second argument, and does nothing
        /// when no callback was given.
        /// </summary>
        void ImageLoadCompleted(object sender)
        {
            try
            {
                if (this.imageOpenedCallback != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => this.imageOpenedCallback(sender, null));
                }
            }
            catch (Exception exp) { Logger.Log(exp.ToString()); }
        }

        void ImageLoadFailed(object sender)
        {
            try
            {
                if (this.imageFailedCallback != null)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() => this.imageFailedCallback(sender, null));
                }
            }
            catch (Exception exp) { Logger.Log(exp.ToString()); }
        }
    }
}
