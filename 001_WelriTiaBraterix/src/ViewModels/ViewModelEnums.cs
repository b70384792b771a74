/*
 * Enumerations for article browsing mode, microblog compose type and microblog ranking type, plus
 * a callback reporting how many pages of a long article are processed and whether the work is
 * finished. AllReplies is another name for FullThread.
 */
using System.Windows;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;

using HtmlAgilityPack;

namespace WelriTia.Braterix.ViewModels
{
    #region Enums
    public enum ArticleBrowseMode
    {
        FullThread,
        OriginalAuthorOnly,
        AllReplies = FullThread
    }

    public enum WeiboComposeType
    {
        New,
        Forward,
        Review
    }

    internal enum WeiboPaiHangType
    {
        MostReviewed,
        MostForwarded
    }
    #endregion // Enums

    public delegate void LongArticlePaginationCallBack(int curProcessedPages, bool finished);
}
