/*
 * Enumerations for page navigation steps and for focus news categories, plus a callback that
 * passes NavigationLinks back after a load. MainPage and None both alias Main, so a FocusCategory
 * left at its default value equals Main.
 */
using System;
using System.Windows;

using WelriTia.Braterix.Models;
using WelriTia.Braterix.Parsers;
using WelriTia.Braterix.Utility;
using WelriTia.Utility;

using HtmlAgilityPack;

namespace WelriTia.Braterix.ViewModels
{
    #region Enums
    public enum PageNavType
    {
        CurPage,
        FirstPage,
        PrevPage,
        NextPage,
        LastPage,
        JumpToPage
    }

    public enum FocusCategory
    {
        Main,
        Social,
        Entertainment,
        Finance,
        Emotion,
        MainPage = Main,
        None = Main,
    }
    #endregion // Enums

    #region Delegate LoadDataUICallback
    public delegate void LoadDataUICallback(NavigationLinks links);  
    #endregion
}
