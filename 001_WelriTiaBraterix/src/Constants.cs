namespace WelriTia.Braterix
{
    public class Constants
    {
        #region Application  Information

        /// <summary>
        /// Parsed as a double for the update check, so it must stay a plain decimal such as "2.2";
        /// a form like "2.2.1" would not parse.
        /// </summary>
        public const string CurVersion = "2.2";
        #endregion

        #region HostRoot
        public const string BrateRix_HostRoot_3G = @"http://3g.braterix.cn";
        public const string BrateRix_HostRoot_Wap = @"http://wap.braterix.cn";

        #endregion

        
        #region Phone Screen Size

        /// <summary>
        /// Screen and chrome heights in pixels for the portrait layout of this platform's 480x800
        /// screen.
        /// </summary>
        public const double SCREEN_HEIGHT = 800.0;
        public const double SYSTEM_TRAY_HEIGHT = 30;
        public const double APP_BAR_HEIGHT = 70;
        #endregion

        #region Application Id
        /// <summary>
        /// Passed to the advertising control as its application id.
        /// </summary>
        public const string AppId = "YOUR_APP_ID";
        #endregion


        #region Setting  KEY - VALUE - STRUCT
        /// <summary>
        /// Key to store the current application version.
        /// </summary>
        public const string SettingKey_CurSettingsVer = "CurrentSettingVer";

        /// <summary>
        ///  Key for manually demand load images in a article.
        /// </summary>
        public const string SettingKey_ManualLoadImg = "ManualLoadImg";

        /// <summary>
        ///  Key for loading big images or normal. 
        /// </summary>
        public const string SettingKey_LoadBigImg = "LoadBigImg";

        /// <summary>
        ///  Key for the gestrue feature.
        /// </summary>
        public const string SettingKey_EnableGesture = "Gesture";

        /// <summary>
        ///  Key for night mode switch
        /// </summary>
        public const string SettingKey_EnableNightMode = "NightMode";

        /// <summary>
        ///  Key for disable chinese ime in microblog page
        /// </summary>
        public const string SettingKey_DisableChineseIME = "DisChineseIME";

        /// <summary>
        /// Key for the text size in reading mode setting.
        /// </summary>
        public const string SettingKey_FontSize = "FontSize";

        /// <summary>
        ///  Key for the font family in reading mode setting.
        /// </summary>
        public const string SettingKey_FontFamily = "FontFamily";

        /// <summary>
        ///  Key for the line space in reading mode setting.
        /// </summary>
        public const string SettingKey_LineSpace = "LineSpace";

        /// <summary>
        ///  Key for the application theme setting.
        /// </summary>
        public const string SettingKey_ThemeStyle = "ThemeStyle";

        /// <summary>
        ///  Key for the user's braterix end point setting.
        /// </summary>
        public const string SettingKey_BraterixEndPoint = "TYEndPoint";

        /// <summary>
        ///  Key for preloading the next page of an article.
        /// </summary>
        public const string SettingKey_PreloadNextPage = "PreloadNextPage";

        /// <summary>
        /// Key for reading the full text of an article.
        /// </summary>
        public const string SettingKey_FullTextReading = "FullTextReading";

        /// <summary>
        ///  Key for the mini appbar setting.
        /// </summary>
        public const string SettingKey_MiniAppBar = "MiniAppBar";
        #endregion

        #region Login Information
        /// <summary>
        ///  Key for Braterix user name linked to current account.
        /// </summary>
        public const string SettingKey_UserName = "UserName";

        /// <summary>
        ///  Key for Braterix password linked to current account.
        /// </summary>
        public const string SettingKey_Password = "Password";

        /// <summary>
        /// Key for the expiring time of Braterix login status
        /// </summary>
        public const string SettingKey_LoginExpireTime = "LoginExprTime";

        /// <summary>
        /// Key for the id corresponding to current login session.
        /// </summary>
        public const string SettingKey_Login_ID = "LoginID";

        /// <summary>
        /// Key for the key corresponding to current login session.
        /// </summary>
        public const string SettingKey_Login_Key = "LoginKey";

        /// <summary>
        /// Key for the check code corresponding to current login session.
        /// </summary>
        public const string SettingKey_Login_CHK = "LoginCHK";
        #endregion 

        #region State KEY - VALUE
        /// <summary>
        ///  Key for article list page state
        /// </summary>
        public const string StateKey_ArticleListPageVM = "ArticleListVM";

        /// <summary>
        ///  Key for Article page state
        /// </summary>
        public const string StateKey_ArticlePageVM = "ArticleVM";

        /// <summary>
        ///  Key for Braterix Focus page state
        /// </summary>
        public const string StateKey_BraterixFocusVM = "FocusVM";
        
        /// <summary>
        ///  Key for Search Page State
        /// </summary>
        public const string StateKey_SearchPageVM = "SearchVM";

        /// <summary>
        /// Key for posting new page state
        /// </summary>
        public const string StateKey_NewArticlePageVM = "NewArticleVM";
        /// <summary>
        /// Page state is stored under these keys, so each key must stay distinct from the others.
        /// </summary>
        public const string StateKey_NewMessagePageVM = "NewMessageVM";
        #endregion

        #region Navigation Key - VALUE

        /// <summary>
        /// Key for article title in article view page
        /// </summary>
        public const string NavKey_Article_Title = "ArticleTitle";

        /// <summary>
        /// Key for link of an article to open.
        /// </summary>
        public const string NavKey_Link = "ArticleLink";

        /// <summary>
        /// Key for link of the first page of an article.
        /// </summary>
        public const string NavKey_FirstPageLink = "ArticleFirstPageLink";

        /// <summary>
        ///  Key for navigation request from favoriated articles view
        /// </summary>
        public const string NavKey_FromFavoriateView = "FromFavoriateView";

        /// <summary>
        ///  Key for local cached article purpose
        /// </summary>
        public const string NavKey_CachedArticleIndex = "CachedArticleIndex";
     
        /// <summary>
        ///  Key for local cached article purpose
        /// </summary>
        public const string NavKey_CachedArticleCurPageNum = "CachedArticleCurPageNum";


        /// <summary>
        ///  Key for article board name
        /// </summary>
        public const string NavKey_Board_Name = "board";

        /// <summary>
        /// Key for article list page navigation
        /// </summary>
        public const string NavKey_Category_Name = "category";
        #endregion

        #region File and Folder Name
        /// <summary>
        /// Folder to store cached articles
        /// </summary>
        public const string Path_ArticleStorage = @"LocalStorage";

        /// <summary>
        /// Folder to store cached article images
        /// </summary>
        public const string Path_ArticleImageStorage = @"LocalStorage/images";

        /// <summary>
        ///  File to store cached articles information
        /// </summary>
        public const string File_StoredArticleDictionary = @"storedArticleList.xml";
   
        /// <summary>
        /// Folder for image cache
        /// </summary>
        public const string Path_ImageCache = @"temp/ImageCache";
        
        /// <summary>
        ///  File to store favoriate boards
        /// </summary>
        public const string FileName_FavoriateBoards = @"favoriateboard.xml";

        /// <summary>
        /// File to store favoriate articles
        /// </summary>
        public const string FileName_FavoriateArticles = @"favoriatearticle.xml";
        
        /// <summary>
        /// File to store historical articles
        /// </summary>
        public const string FileName_HistoricalArticles = @"historicalarticle.xml";
        #endregion

        #region External Page Link

        /// <summary>
        /// Points at the 3g host, the same host as BrateRix_HostRoot_3G.
        /// </summary>
        public const string New_Weibo_Link = @"http://3g.braterix.cn/tw/compose.jsp";

        #endregion
    }
}
