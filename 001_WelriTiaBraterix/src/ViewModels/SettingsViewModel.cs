/*
 * Exposes app settings to data binding through one shared instance. Each bool property reads and
 * writes straight through to the matching SettingManager value, so no copy is kept here. After
 * each write it calls NotifyPropertyChanged with its own property name. The constructor and
 * LoadData do nothing.
 */
namespace WelriTia.Braterix.ViewModels
{
    public class SettingsViewModel : PageViewModelBase
    {
        private static SettingsViewModel _instance;
        public static SettingsViewModel SharedInstance
        {
            get
            {
                // Created on the first read, unless the setter has already assigned an instance.
                if (_instance == null)
                {
                    _instance = new SettingsViewModel();
                }
                return _instance;
            }
            // Can replace or clear the shared instance; after it is set to null, the next read
            // builds a new one.
            set
            {
                _instance = value;
            }
        }

        #region public properties

        /// <summary>
        /// The property name differs from its backing setting LoadBigImage, and the notification
        /// uses LoadBigImageByDefault, so bindings must use that name.
        /// </summary>
        public bool LoadBigImageByDefault 
        { 
            get 
            { 
                return Utility.SettingManager.LoadBigImage; 
            }
            set 
            {
                Utility.SettingManager.LoadBigImage = value;
                NotifyPropertyChanged("LoadBigImageByDefault");
            }
        }



        public bool ManuallyLoadImage
        {
            get { return Utility.SettingManager.LoadImageManually; }
            set 
            {
                Utility.SettingManager.LoadImageManually = value;
                NotifyPropertyChanged("ManuallyLoadImage");
            }
        }

        public bool EnableNightMode
        {
            get { return Utility.SettingManager.EnableNightMode; }
            set { Utility.SettingManager.EnableNightMode = value; NotifyPropertyChanged("EnableNightMode"); }
        }

        /// <summary>
        /// Writes the same SettingManager.PreLoadNextPage flag that article loading checks before
        /// prefetching the next page.
        /// </summary>
        public bool PreLoadNextPage
        {
            get { return Utility.SettingManager.PreLoadNextPage; }
            set { Utility.SettingManager.PreLoadNextPage = value; NotifyPropertyChanged("PreLoadNextPage"); }
        }

        /// <summary>
        /// Bound as GestureOperation but stored in SettingManager.EnableGesture.
        /// </summary>
        public bool GestureOperation
        {
            get { return Utility.SettingManager.EnableGesture; }
            set { Utility.SettingManager.EnableGesture = value; NotifyPropertyChanged("GestureOperation"); }
        }

        public bool ChineseIME
        {
            get { return Utility.SettingManager.EnableChineseIME; }
            set { Utility.SettingManager.EnableChineseIME = value; NotifyPropertyChanged("ChineseIME"); }
        }

        public bool FullTextReading
        {
            get { return Utility.SettingManager.FullTextReading; }
            set { Utility.SettingManager.FullTextReading = value; NotifyPropertyChanged("FullTextReading"); }
        }

        public bool MiniAppBar
        {
            get { return Utility.SettingManager.MiniAppBar; }
            set { Utility.SettingManager.MiniAppBar = value; NotifyPropertyChanged("MiniAppBar"); }
        }
        #endregion


        #region Constructor
        public SettingsViewModel()
        {
        }

        #endregion

        #region Methods
        /// <summary>
        /// Empty, because every property reads SettingManager when it is accessed.
        /// </summary>
        public void LoadData()
        {
        }
        #endregion
    }
}
