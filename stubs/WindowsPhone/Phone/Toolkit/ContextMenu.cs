// Stand-in for the toolkit's Microsoft.Phone.Controls.ContextMenu, ContextMenuService and MenuItem (Silverlight for Windows Phone Toolkit).
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// A menu of MenuItems attached to an element with ContextMenuService; it takes the element's DataContext and is
    /// not shown in the element tree. The phone driver opens it (IsOpen) and taps an item.
    /// </summary>
    public class ContextMenu : ItemsControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(ContextMenu), null);

        public DependencyObject Owner { get; internal set; }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public event RoutedEventHandler Opened;

        public event RoutedEventHandler Closed;

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsOpenProperty)
            {
                RoutedEventHandler handler = (bool)e.NewValue ? Opened : Closed;
                if (handler != null)
                {
                    handler(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty =
            DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), new PropertyMetadata(OnContextMenuChanged));

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            return (ContextMenu)element.GetValue(ContextMenuProperty);
        }

        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.SetValue(ContextMenuProperty, value);
        }

        // The menu's Owner is the element, and the menu its logical child (so it takes the element's DataContext).
        private static void OnContextMenuChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            UIElement owner = element as UIElement;
            ContextMenu old = e.OldValue as ContextMenu;
            if (old != null)
            {
                old.Owner = null;
                if (owner != null)
                {
                    owner.RemoveChild(old);
                }
            }
            ContextMenu menu = e.NewValue as ContextMenu;
            if (menu != null)
            {
                menu.Owner = element;
                if (owner != null)
                {
                    owner.AddChild(menu);
                }
            }
        }
    }

    public class MenuItem : HeaderedItemsControl
    {
        public event RoutedEventHandler Click;

        /// <summary>Stand-in extra: a tap on the item: its menu closes, then Click (nothing when disabled).</summary>
        public void PerformClick()
        {
            if (!IsEnabled)
            {
                return;
            }
            ContextMenu menu = Parent as ContextMenu;
            if (menu != null)
            {
                menu.IsOpen = false;
            }
            RoutedEventHandler handler = Click;
            if (handler != null)
            {
                handler(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        internal override void OnTapped(System.Windows.Input.GestureEventArgs e)
        {
            e.Handled = true;
            PerformClick();
        }
    }
}
