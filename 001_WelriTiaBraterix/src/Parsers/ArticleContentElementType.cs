/*
 * Kinds of element found in parsed article content: text, links, images, large images and video,
 * plus Unknown.
 */
using System;

using HtmlAgilityPack;

using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;

namespace WelriTia.Braterix.Parsers
{
    #region Enum & others
    public enum ArticleContentElementType
    {
        Text,
        Link,
        Image,
        LargeImage,
        Video,
        Unknown
    }
    #endregion // Enum & others
}
