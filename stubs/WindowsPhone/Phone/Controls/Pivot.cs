// Stand-in for Microsoft.Phone.Controls.Pivot, PivotItem and PivotItemEventArgs (Microsoft.Phone.Controls.dll): one item on screen at a time.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// The items are PivotItems. The first one is selected; when the pivot first loads, the selected item gets
    /// LoadingPivotItem and then (in a following dispatcher item) LoadedPivotItem. Selecting another item raises
    /// SelectionChanged, UnloadedPivotItem (old), LoadingPivotItem and LoadedPivotItem (new). All items stay in the
    /// element tree; the phone driver shows the selected one.
    /// </summary>
    public class Pivot : ItemsControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(object), typeof(Pivot), null);

        private int selectedIndex = -1;
        private bool itemsLoaded;

        public object Title
        {
            get { return GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set { Select(value); }
        }

        public object SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null; }
            set { Select(Items.IndexOf(value)); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        public event EventHandler<PivotItemEventArgs> LoadingPivotItem;

        public event EventHandler<PivotItemEventArgs> LoadedPivotItem;

        public event EventHandler<PivotItemEventArgs> UnloadedPivotItem;

        internal override void OnItemAdded(object item, int index)
        {
            base.OnItemAdded(item, index);
            if (selectedIndex < 0)
            {
                selectedIndex = 0;
            }
            else if (index <= selectedIndex && Items.Count > 1)
            {
                selectedIndex++;
            }
        }

        internal override void OnItemRemoved(object item, int index)
        {
            base.OnItemRemoved(item, index);
            if (index < selectedIndex || selectedIndex >= Items.Count)
            {
                selectedIndex--;
            }
        }

        internal override void RaiseLoadedChanged(bool loaded)
        {
            base.RaiseLoadedChanged(loaded);
            if (loaded && !itemsLoaded)
            {
                itemsLoaded = true;
                PivotItem item = SelectedItem as PivotItem;
                if (item != null)
                {
                    Raise(LoadingPivotItem, item);
                    Dispatcher.BeginInvoke(() => Raise(LoadedPivotItem, item));
                }
            }
        }

        private void Select(int index)
        {
            if (index == selectedIndex || index < -1 || index >= Items.Count)
            {
                return;
            }
            object oldItem = SelectedItem;
            selectedIndex = index;
            object newItem = SelectedItem;
            SelectionChangedEventHandler handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, new SelectionChangedEventArgs(ListOf(oldItem), ListOf(newItem)));
            }
            if (!itemsLoaded)
            {
                return;
            }
            if (oldItem is PivotItem)
            {
                Raise(UnloadedPivotItem, (PivotItem)oldItem);
            }
            PivotItem item = newItem as PivotItem;
            if (item != null)
            {
                Raise(LoadingPivotItem, item);
                Dispatcher.BeginInvoke(() => Raise(LoadedPivotItem, item));
            }
        }

        private void Raise(EventHandler<PivotItemEventArgs> handler, PivotItem item)
        {
            if (handler != null)
            {
                handler(this, new PivotItemEventArgs(item));
            }
        }

        private static List<object> ListOf(object item)
        {
            return item == null ? new List<object>() : new List<object> { item };
        }
    }

    public class PivotItem : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(PivotItem), null);

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }

    public class PivotItemEventArgs : EventArgs
    {
        public PivotItemEventArgs(PivotItem item)
        {
            Item = item;
        }

        public PivotItem Item { get; private set; }
    }
}
