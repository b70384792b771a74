/*
 * Shows one of three states inside a user control: an indeterminate progress bar with a message
 * while loading, an error message when loading has stopped with an error, or nothing at all.
 * Changes to IsLoading, LoadingLabel and ErrorMessage each lead into SetProgressBarStatus, which
 * picks the state from the current values of all three. ShowLoadingLabel works separately and only
 * shows or hides the message text block. The text block and the progress bar are the named
 * elements that InitializeComponent creates from the control's XAML.
 */
using System;
using System.Windows;
using System.Windows.Controls;
namespace WelriTia.Utility.Control
{
    public partial class ProgressBarWrapper : UserControl
    {
        #region Fields

        /// <summary>
        /// Defaults to false, the default for bool. WPF calls the change callback only when the
        /// value really changes, so the control keeps its XAML look until one of these properties
        /// is first set to a new value.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register("IsLoading", typeof(bool), typeof(ProgressBarWrapper),
            new PropertyMetadata(new PropertyChangedCallback(OnIsLoadingPropertyChanged)));

        public static readonly DependencyProperty LoadingLabelProperty =
           DependencyProperty.Register("LoadingLabel", typeof(String), typeof(ProgressBarWrapper),
           new PropertyMetadata(new PropertyChangedCallback(OnLoadingLabelPropertyChanged)));

        public static readonly DependencyProperty ErrorMessageProperty =
          DependencyProperty.Register("ErrorMessage", typeof(string), typeof(ProgressBarWrapper),
          new PropertyMetadata(new PropertyChangedCallback(OnErrorMessagePropertyChanged)));

        public static readonly DependencyProperty ShowLoadingLabelProperty =
          DependencyProperty.Register("ShowLoadingLabel", typeof(bool), typeof(ProgressBarWrapper),
          new PropertyMetadata(new PropertyChangedCallback(OnShowLoadingLabelPropertyChanged)));

        /// <summary>
        /// Assigned in the constructor and used by SetProgressBarStatus. It must exist before any
        /// property change reaches that method, because locking on null throws.
        /// </summary>
        private object lockObject;

        #endregion Fields

        #region Constructors

        public ProgressBarWrapper()
        {
            InitializeComponent();
            this.lockObject = new object();
        }

        #endregion Constructors

        public bool IsLoading
        {
            get
            {
                return (bool)GetValue(IsLoadingProperty);
            }
            set
            {
                SetValue(IsLoadingProperty, value);
            }
        }

        public bool ShowLoadingLabel
        {
            get
            {
                return (bool)GetValue(ShowLoadingLabelProperty);
            }
            set
            {
                SetValue(ShowLoadingLabelProperty, value);
            }
        }

        public String LoadingLabel
        {
            get
            {
                return (string)GetValue(LoadingLabelProperty);
            }
            set
            {
                SetValue(LoadingLabelProperty, value);
            }
        }

        public string ErrorMessage
        {
            get
            {
                return (string)GetValue(ErrorMessageProperty);
            }
            set
            {
                SetValue(ErrorMessageProperty, value);
            }
        }

        #region Functions

        /// <summary>
        /// Checks the branches in order: loading first, then not loading without an error, then not
        /// loading with an error. An error message set while IsLoading is true is ignored until
        /// IsLoading turns false.
        /// </summary>
        private void SetProgressBarStatus()
        {
            lock (lockObject)
            {
                if (IsLoading)
                {
                    this.Visibility = Visibility.Visible;
                    // A null or empty LoadingLabel falls back to a fixed default text.
                    this.messageTextBlock.Text = string.IsNullOrEmpty(this.LoadingLabel) ? "加载中" : this.LoadingLabel;
                    this.loadingProgressbar.IsEnabled = true;
                    this.loadingProgressbar.IsIndeterminate = true;
                    // Shows the bar again in case the error branch collapsed it earlier.
                    this.loadingProgressbar.Visibility = Visibility.Visible;
                }
                else if (!IsLoading && string.IsNullOrEmpty(this.ErrorMessage))
                {
                    // The bar's own Visibility is left as it was. Only the loading branch sets it
                    // back to Visible.
                    this.Visibility = Visibility.Collapsed;
                    this.loadingProgressbar.IsEnabled = false;
                    this.loadingProgressbar.IsIndeterminate = false;
                }
                else if (!IsLoading && !string.IsNullOrEmpty(this.ErrorMessage))
                {
                    this.Visibility = Visibility.Visible;
                    // The error uses the same text block as the loading label. If ShowLoadingLabel
                    // is false, that block is collapsed, so the error text is set but not seen.
                    this.messageTextBlock.Text = this.ErrorMessage;
                    this.loadingProgressbar.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Called only when ShowLoadingLabel changes. The block's visibility is not changed
        /// anywhere else, so it applies to both label text and error text.
        /// </summary>
        private void ToggleLoadingLabel()
        {
            if (this.ShowLoadingLabel)
            {
                this.messageTextBlock.Visibility = Visibility.Visible;
            }
            else
            {
                this.messageTextBlock.Visibility = Visibility.Collapsed;
            }
        }

        #endregion Functions

        #region Event Handlers

        /// <summary>
        /// The cast holds because each property is registered with ProgressBarWrapper as its owner
        /// type.
        /// </summary>
        private static void OnIsLoadingPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressBarWrapper)o).SetProgressBarStatus();
        }

        private static void OnLoadingLabelPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressBarWrapper)o).SetProgressBarStatus();
        }

        private static void OnErrorMessagePropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressBarWrapper)o).SetProgressBarStatus();
        }

        private static void OnShowLoadingLabelPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((ProgressBarWrapper)o).ToggleLoadingLabel();
        }

        #endregion Event Handlers
    }
}
