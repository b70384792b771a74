// Stand-in for Microsoft.Phone.Controls.WebBrowser (Microsoft.Phone.dll): keeps the address and raises the navigation events; renders nothing.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class WebBrowser : Control
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(Uri), typeof(WebBrowser), null);

        public Uri Source
        {
            get { return (Uri)GetValue(SourceProperty); }
            set { Navigate(value); }
        }

        /// <summary>
        /// Only stored in this stub, which runs no page script; on the phone it turns JavaScript
        /// on, and it is off by default.
        /// </summary>
        public bool IsScriptEnabled { get; set; }

        public event EventHandler<NavigatingEventArgs> Navigating;

        public event EventHandler<NavigationEventArgs> Navigated;

        /// <summary>Navigating (cancellable) and then Navigated follow in a later dispatcher item, as the page "loads".</summary>
        public void Navigate(Uri uri)
        {
            Dispatcher.BeginInvoke(() =>
            {
                NavigatingEventArgs navigating = new NavigatingEventArgs(uri);
                EventHandler<NavigatingEventArgs> before = Navigating;
                if (before != null)
                {
                    before(this, navigating);
                }
                if (navigating.Cancel)
                {
                    return;
                }
                SetValue(SourceProperty, uri);
                EventHandler<NavigationEventArgs> after = Navigated;
                if (after != null)
                {
                    after(this, new NavigationEventArgs(null, uri));
                }
            });
        }
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        internal NavigatingEventArgs(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }
}
