/*
 * Contract for a notification source: shows a titled message with an optional dismiss action and
 * raises an event when the notification changes.
 */
using System;

namespace WelriTia.Braterix.Control
{
    public interface INotificationSource
    {
        string Title { get; }
        string Text { get; }
        Action OnDimiss { get; }
        void Display(string title, string text, Action onDimiss = null);
        event EventHandler NotificationChanged;
    }
}
