using System;
using System.Windows;
using System.Windows.Controls;

namespace WelriTia.Braterix.Control
{
    /// <summary>
    /// The notification bar of the app frame: shows what a NotificationSource holds until it is
    /// dismissed (by a tap or by leaving the page).
    /// </summary>
    public partial class Notification : UserControl, INotificationSource
    {
        private NotificationSource source = new NotificationSource();

        private bool shown;

        public event EventHandler NotificationChanged
        {
            add { source.NotificationChanged += value; }
            remove { source.NotificationChanged -= value; }
        }

        public string Title { get { return source.Title; } }

        public string Text { get { return source.Text; } }

        public Action OnDimiss { get { return source.OnDimiss; } }

        public Notification()
        {
            InitializeComponent();
            source.NotificationChanged += new EventHandler(source_NotificationChanged);
        }

        public void Display(string title, string text, Action onDimiss = null)
        {
            shown = true;
            source.Display(title, text, onDimiss);
        }

        /// <summary>
        /// Hides the bar and runs the dismiss action of the notification shown, if any.
        /// </summary>
        public void Dismiss()
        {
            if (!shown)
            {
                return;
            }
            shown = false;
            Action onDimiss = source.OnDimiss;
            this.Dispatcher.BeginInvoke(() =>
            {
                this.Visibility = Visibility.Collapsed;
            });
            if (onDimiss != null)
            {
                onDimiss();
            }
        }

        // Display may be called from a web callback, so the bar is updated on the UI thread.
        void source_NotificationChanged(object sender, EventArgs e)
        {
            string title = source.Title;
            string text = source.Text;
            this.Dispatcher.BeginInvoke(() =>
            {
                notificationTitle.Text = title;
                notificationText.Text = text;
                this.Visibility = Visibility.Visible;
            });
        }

        private void LayoutRoot_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Dismiss();
        }
    }
}
