/*
 * Loads images one at a time through a shared static queue. AddImage builds each SuperImage,
 * subscribes to its events, and either starts it right away or queues it. The image starts only
 * when no other image holds the loading slot and manual loading is off. When an image opens or
 * fails, its handler starts the next queued image or frees the slot. The slot and queue are
 * guarded by LockObject. Images that opened are also kept in StackWithImagesLoaded until
 * ClearStacks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WelriTia.Braterix.Utility;
using System.Runtime.Serialization.Json;
using WelriTia.Utility;
using Microsoft.Phone.Info;
using Microsoft.Xna.Framework;


namespace WelriTia.Braterix.Control
{
    public class NewImageWrapper2
    {
        /// <summary>
        /// Guards curImgInLoading and ImgStackToLoad against concurrent AddImage calls and
        /// load-completion handlers.
        /// </summary>
        static object LockObject = new object();
        /// <summary>
        /// The single image currently allowed to load; null means the slot is free and the next
        /// AddImage starts its image at once.
        /// </summary>
        static SuperImage curImgInLoading;
        /// <summary>
        /// Pending images in arrival order; index 0 is started next. The list is created only when
        /// the first image has to wait, so it can be null.
        /// </summary>
        static List<SuperImage> ImgStackToLoad;
        /// <summary>
        /// Every image that raised ImageOpenedEvent is appended here and held until ClearStacks.
        /// </summary>
        static List<SuperImage> StackWithImagesLoaded = new List<SuperImage>();

        /// <summary>
        /// Recomputed on every AddImage and read by the handlers, so completions follow the mode of
        /// the most recent AddImage call.
        /// </summary>
        static bool ManualLoadImage = false;
        public static bool ManualLoadImageInOfflineReadingMode = false;

        /// <summary>
        /// Images already handed out keep their handlers, so a load finishing after this call finds
        /// an empty queue and only leaves the slot free.
        /// </summary>
        public static void ClearStacks()
        {
            try
            {
                lock (LockObject)
                {
                    curImgInLoading = null;

                    if (ImgStackToLoad != null)
                    {
                        ImgStackToLoad.Clear();
                    }
                    if (StackWithImagesLoaded != null)
                    {
                        StackWithImagesLoaded.Clear();
                    }
                    curImgInLoading = null;
                }
            }
            catch (Exception exx)
            {
                Logger.Log(exx.ToString());
            }
        }

        /// <summary>
        /// In manual mode the image is returned without being started or queued. If the constructor
        /// throws, the exception is logged and null is returned.
        /// </summary>
        public static SuperImage AddImage(string imgUrl, string imgUrl2, string refererUrl, bool defaultLoadUrl1)
        {
            
            SuperImage superImg = null;
            try
            {
                ManualLoadImage = ManualLoadImageInOfflineReadingMode || SettingManager.LoadImageManually;

                superImg = new SuperImage(imgUrl, imgUrl2, refererUrl, ManualLoadImage, defaultLoadUrl1);
                // The handlers are static methods, so each handler can later detach itself by
                // building an equal delegate.
                superImg.ImageOpenedEvent += new ImageDownloadHandler(superImg_ImageOpenedEvent);
                superImg.ImageFailedEvent += new ImageDownloadHandler(superImg_ImageFailedEvent);
                superImg.ManualLoadingEvent += new ImageDownloadHandler(superImg_ManualLoadingEvent);

                if (!ManualLoadImage)
                {
                    lock (LockObject)
                    {
                        if (curImgInLoading == null)
                        {
                            curImgInLoading = superImg;
                            superImg.LoadImage(false);
                        }
                        else
                        {
                            if (ImgStackToLoad == null)
                            {
                                ImgStackToLoad = new List<SuperImage>(10);
                            }
                            ImgStackToLoad.Add(superImg);
                        }
                    }
                }
                
            }
            catch (Exception exx)
            {
                Logger.Log(exx.ToString());
            }
             
            return superImg;
        }


        static void superImg_ManualLoadingEvent(object sender, EventArgs e)
        {
            try
            {
                SuperImage superImg = sender as SuperImage;
                if (superImg == null) return;
                // Delegate equality compares target and method, so removing a newly built delegate
                // for the same static method detaches the earlier one.
                superImg.ManualLoadingEvent -= new ImageDownloadHandler(superImg_ManualLoadingEvent);
                
            }
            catch (Exception exx)
            {
                Logger.Log(exx.ToString());
            }
        }

        static void superImg_ImageFailedEvent(object sender, EventArgs e)
        {
            try
            {
                SuperImage superImg = sender as SuperImage;
                if (superImg == null) return;

               // A failed image still advances the queue, so one broken URL does not hold up the
               // images behind it.
               if (!ManualLoadImage) LoadNextImage();
               // LoadNextImage sets the slot to the newly started image (or clears it) under the
               // lock; only when it is not called is the slot released here.
               else lock (LockObject) curImgInLoading = null;

                superImg.ImageFailedEvent -= new ImageDownloadHandler(superImg_ImageFailedEvent);
            }
            catch (Exception exx)
            {
                Logger.Log(exx.ToString());
            }
        }

        static void superImg_ImageOpenedEvent(object sender, EventArgs e)
        {
            try
            {
                SuperImage superImg = sender as SuperImage;
                if (superImg == null) return;

                StackWithImagesLoaded.Add(superImg);

                // The platform reports the app's current memory use in bytes; it is logged after
                // each image opens.
                long curMemoryUsage = (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage");

                Logger.Log("Native image, Memory = " + curMemoryUsage);
                
                if (!ManualLoadImage) LoadNextImage();
                else lock (LockObject) curImgInLoading = null;

                // Only the opened handler is detached here; the failed and manual-loading
                // subscriptions stay on the image.
                superImg.ImageOpenedEvent -= new ImageDownloadHandler(superImg_ImageOpenedEvent);
            }
            catch (Exception exx)
            {
                Logger.Log(exx.ToString());
            }

            
        }

        /// <summary>
        /// Puts every waiting image into manual mode and empties the queue; the image in the slot
        /// keeps loading.
        /// </summary>
        static void SwitchToManualLoadForImagesInStack()
        {
            try
            {
                lock (LockObject)
                {
                    foreach (SuperImage img in ImgStackToLoad)
                    {
                        img.SwitchToManualLoad();
                    }

                    ImgStackToLoad.Clear();
                }
            }
            catch (Exception exx)
            {
                Logger.Log(exx.ToString());
            }
        }
    

        /// <summary>
        /// The slot is freed and the head of the queue is started, marked current and removed, all
        /// in one locked step. This keeps AddImage from seeing a free slot in between and starting
        /// a second image. With an empty queue the slot simply stays null.
        /// </summary>
        static void LoadNextImage()
        {
            SuperImage superImg = null;
            try
            {
                lock (LockObject)
                {
                    curImgInLoading = null;
                    if (ImgStackToLoad != null && ImgStackToLoad.Count > 0)
                    {
                        superImg = ImgStackToLoad[0];
                        superImg.LoadImage(false);
                        curImgInLoading = superImg;
                        ImgStackToLoad.Remove(superImg);
                    }
                }
            }
            catch (Exception exx)
            {
                Logger.Log(exx.ToString());
            }
        }
    }
}
