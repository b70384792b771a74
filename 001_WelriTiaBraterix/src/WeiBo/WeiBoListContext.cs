/*
 * Defines plain data classes for a microblog post and its images, with two read-only properties
 * computed for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WelriTia.Braterix.ViewModels;

namespace WelriTia.Braterix.WeiBo
{
    public class WeiBoImage
    {
        public string Link { get; set; }
        public string OriginalLink { get; set; }
    }
    public class WeiBoDocument
    {
        public string Author { get; set; }
        public string Content { get; set; }

        public int ForwardCount { get; set; }
        public int ReviewCount { get; set; }
        public string ForwardLink { get; set; }
        public string ReviewsPageLink { get; set; }
        public string LinkToBookmark { get; set; }
        public string SourceSignature { get; set; }
        public string ForwardNReviewLabel 
        {
            // For ForwardCount 3 and ReviewCount 7 this gives "转发(3)/评论(7)"; the label is rebuilt
            // on every read.
            get { return String.Format("转发({0})/评论({1})", ForwardCount, ReviewCount); } 
        }
        public List<WeiBoImage> ImageList { get; set; }
        /// <summary>
        /// Returns a new array on each read, so changes to it do not affect ImageList; null when
        /// ImageList is unset.
        /// </summary>
        public WeiBoImage[] Images 
        {
            get
            {
                if (ImageList != null)
                {
                    return ImageList.ToArray();
                }
                return null;
            }
        }
    }
}
