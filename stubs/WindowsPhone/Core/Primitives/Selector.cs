// Stand-in for Silverlight's System.Windows.Controls.Primitives.Selector, Controls.ListBox and the selection event types.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace System.Windows.Controls.Primitives
{
    public abstract class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(Selector), new PropertyMetadata(-1));
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(Selector), null);

        private bool synchronizing;

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(this, e);
            }
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (synchronizing)
            {
                return;
            }
            if (e.Property == SelectedIndexProperty)
            {
                int index = (int)e.NewValue;
                object oldItem = SelectedItem;
                object newItem = index >= 0 && index < Items.Count ? Items[index] : null;
                Synchronize(() => SelectedItem = newItem);
                RaiseSelectionChanged(oldItem, newItem);
            }
            else if (e.Property == SelectedItemProperty)
            {
                int oldIndex = SelectedIndex;
                object oldItem = e.OldValue;
                Synchronize(() => SelectedIndex = e.NewValue == null ? -1 : Items.IndexOf(e.NewValue));
                object newItem = SelectedIndex >= 0 ? e.NewValue : null;
                if (newItem == null && e.NewValue != null)
                {
                    Synchronize(() => SelectedItem = null);
                }
                if (oldIndex != SelectedIndex || !Equals(oldItem, newItem))
                {
                    RaiseSelectionChanged(oldItem, newItem);
                }
            }
        }

        internal override void OnItemAdded(object item, int index)
        {
            base.OnItemAdded(item, index);
            if (SelectedIndex >= index)
            {
                Synchronize(() => SelectedIndex = SelectedIndex + 1);
            }
        }

        internal override void OnItemRemoved(object item, int index)
        {
            base.OnItemRemoved(item, index);
            if (SelectedIndex == index)
            {
                SelectedIndex = -1;
            }
            else if (SelectedIndex > index)
            {
                Synchronize(() => SelectedIndex = SelectedIndex - 1);
            }
        }

        // Selects the item whose realised element holds the tapped element (a tap on a list entry).
        internal override void OnTapped(GestureEventArgs e)
        {
            for (UIElement element = e.OriginalSource as UIElement; element != null && element != this; element = element.visualParent ?? element.logicalParent as UIElement)
            {
                int index = ItemContainers.IndexOf(element);
                if (index >= 0)
                {
                    SelectedIndex = index;
                    return;
                }
            }
        }

        private void Synchronize(Action change)
        {
            synchronizing = true;
            try
            {
                change();
            }
            finally
            {
                synchronizing = false;
            }
        }

        private void RaiseSelectionChanged(object oldItem, object newItem)
        {
            IList removed = oldItem == null ? new List<object>() : new List<object> { oldItem };
            IList added = newItem == null ? new List<object>() : new List<object> { newItem };
            OnSelectionChanged(new SelectionChangedEventArgs(removed, added));
        }
    }
}

namespace System.Windows.Controls
{
    public class ListBox : Selector
    {
        /// <summary>
        /// ScrollIntoView does nothing in this stub, unlike Silverlight, which scrolls the list
        /// until the item's entry is visible.
        /// </summary>
        public void ScrollIntoView(object item)
        {
        }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }

        public IList RemovedItems { get; private set; }
    }
}
