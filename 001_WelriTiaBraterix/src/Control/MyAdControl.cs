/*
 * Declares a delegate for image-download events and an enum of ad placements (article list page,
 * top article list page, article page). Also declares a general delegate for ad control events.
 */
using System;
using System.Windows;
using ImageTools;
using ImageTools.Controls;
using ImageTools.IO.Gif;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;
using System.Xml.Serialization;

namespace WelriTia.Braterix.Control
{
    public delegate void ImageDownloadHandler(object sender, EventArgs e);

    public enum MSAdUnitType
    {
        ArticleListPage,
        TopArticleListPage,
        ArticlePage
    }

    public delegate void MyAdControlEvent(object sender, EventArgs args);
}
