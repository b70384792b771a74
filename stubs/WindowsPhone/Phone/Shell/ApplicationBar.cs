// Stand-in for Microsoft.Phone.Shell.ApplicationBar, IApplicationBar and ApplicationBarMode (Microsoft.Phone.dll): the page's app bar, a plain object holding its buttons and menu items.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Media;

namespace Microsoft.Phone.Shell
{
    public enum ApplicationBarMode
    {
        Default = 0,
        Minimized = 1,
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }

        double Opacity { get; set; }

        bool IsMenuEnabled { get; set; }

        Color BackgroundColor { get; set; }

        Color ForegroundColor { get; set; }

        ApplicationBarMode Mode { get; set; }

        IList Buttons { get; }

        IList MenuItems { get; }
    }

    [ContentProperty("Buttons")]
    public sealed class ApplicationBar : IApplicationBar
    {
        /// <summary>
        /// The stub's Buttons list takes any number of buttons, while the phone's application bar
        /// throws when a fifth button is added.
        /// </summary>
        private readonly List<object> buttons = new List<object>();
        private readonly List<object> menuItems = new List<object>();

        public ApplicationBar()
        {
            IsVisible = true;
            IsMenuEnabled = true;
            Opacity = 1.0;
        }

        public bool IsVisible { get; set; }

        public double Opacity { get; set; }

        public bool IsMenuEnabled { get; set; }

        public Color BackgroundColor { get; set; }

        public Color ForegroundColor { get; set; }

        public ApplicationBarMode Mode { get; set; }

        public IList Buttons
        {
            get { return buttons; }
        }

        public IList MenuItems
        {
            get { return menuItems; }
        }
    }
}
