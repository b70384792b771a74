// Stand-in for Microsoft.Phone.Shell.ApplicationBarIconButton, ApplicationBarMenuItem and their interfaces (Microsoft.Phone.dll).
using System;

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBarMenuItem
    {
        bool IsEnabled { get; set; }

        string Text { get; set; }

        event EventHandler Click;
    }

    public interface IApplicationBarIconButton : IApplicationBarMenuItem
    {
        Uri IconUri { get; set; }
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
            IsEnabled = true;
        }

        public ApplicationBarMenuItem(string text)
            : this()
        {
            Text = text;
        }

        public bool IsEnabled { get; set; }

        public string Text { get; set; }

        public event EventHandler Click;

        /// <summary>Stand-in extra for the phone driver: a tap on the item (nothing happens when disabled).</summary>
        public void PerformClick()
        {
            EventHandler handler = Click;
            if (IsEnabled && handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }

    public class ApplicationBarIconButton : IApplicationBarIconButton
    {
        public ApplicationBarIconButton()
        {
            IsEnabled = true;
        }

        public ApplicationBarIconButton(Uri iconUri)
            : this()
        {
            IconUri = iconUri;
        }

        public Uri IconUri { get; set; }

        public bool IsEnabled { get; set; }

        public string Text { get; set; }

        public event EventHandler Click;

        /// <summary>Stand-in extra for the phone driver: a tap on the button (nothing happens when disabled).</summary>
        public void PerformClick()
        {
            EventHandler handler = Click;
            if (IsEnabled && handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
