/*
 * Stores the latest notification's title, text and optional dismiss action, and raises
 * NotificationChanged after Display replaces all three, so listeners read them from the sender.
 */
using System;

namespace WelriTia.Braterix.Control
{
    public class NotificationSource : INotificationSource
    {
        public event EventHandler NotificationChanged;

        public string Title { get; private set; }

        public string Text { get; private set; }

        public Action OnDimiss { get; private set; }

        public NotificationSource()
        {
            Title = string.Empty;
            Text = string.Empty;
        }

        protected virtual void OnNotificationChanged(EventArgs e)
        {
            // Copying the delegate to a local before the null check keeps a handler removed
            // between the check and the call from causing a null invocation.
            EventHandler handler = NotificationChanged;

            if (handler != null)
            {
                handler(this, e);
            }
        }

        public void Display(string title, string text,Action onDimiss=null)
        {
            Title = title;
            Text = text;
            // Omitting onDimiss stores null, so a dismiss action from an earlier notification
            // never carries over to the next one.
            OnDimiss = onDimiss;

            OnNotificationChanged(new EventArgs());
        }
    }
}
