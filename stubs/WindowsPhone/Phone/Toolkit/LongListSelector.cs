// Stand-in for the toolkit's Microsoft.Phone.Controls.LongListSelector and its group-view event args (Silverlight for Windows Phone Toolkit).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// ItemsSource is a list of groups (each an IEnumerable of items, e.g. with a Key the header shows), or of items
    /// when IsFlatList. Each group shows GroupHeaderTemplate with the group as DataContext, then its items with
    /// ItemTemplate; the whole list is rebuilt when the source or a group changes. A tap on an item selects it.
    /// </summary>
    public class LongListSelector : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(LongListSelector), null);
        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(LongListSelector), null);
        public static readonly DependencyProperty GroupHeaderTemplateProperty =
            DependencyProperty.Register("GroupHeaderTemplate", typeof(DataTemplate), typeof(LongListSelector), null);
        /// <summary>
        /// GroupItemTemplate is stored but never read in this stub. In the toolkit it draws each
        /// group's entry in the group view that a header tap opens.
        /// </summary>
        public static readonly DependencyProperty GroupItemTemplateProperty =
            DependencyProperty.Register("GroupItemTemplate", typeof(DataTemplate), typeof(LongListSelector), null);
        public static readonly DependencyProperty IsFlatListProperty =
            DependencyProperty.Register("IsFlatList", typeof(bool), typeof(LongListSelector), null);
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(LongListSelector), null);

        private readonly List<UIElement> shown = new List<UIElement>();
        private readonly List<UIElement> itemContainers = new List<UIElement>();
        private readonly List<object> flatItems = new List<object>();
        private readonly List<INotifyCollectionChanged> watched = new List<INotifyCollectionChanged>();

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public DataTemplate GroupHeaderTemplate
        {
            get { return (DataTemplate)GetValue(GroupHeaderTemplateProperty); }
            set { SetValue(GroupHeaderTemplateProperty, value); }
        }

        public DataTemplate GroupItemTemplate
        {
            get { return (DataTemplate)GetValue(GroupItemTemplateProperty); }
            set { SetValue(GroupItemTemplateProperty, value); }
        }

        public bool IsFlatList
        {
            get { return (bool)GetValue(IsFlatListProperty); }
            set { SetValue(IsFlatListProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// This stub has no group view and never raises GroupViewOpened or GroupViewClosing. The
        /// toolkit raises them as that view opens and closes.
        /// </summary>
        public event EventHandler<GroupViewOpenedEventArgs> GroupViewOpened;

        public event EventHandler<GroupViewClosingEventArgs> GroupViewClosing;

        /// <summary>Stand-in extra: the items of all groups in display order.</summary>
        public IList<object> FlatItems
        {
            get { return flatItems.AsReadOnly(); }
        }

        /// <summary>Stand-in extra: the element realised for each of FlatItems (group headers excluded).</summary>
        public IList<UIElement> ItemContainers
        {
            get { return itemContainers.AsReadOnly(); }
        }

        internal override IEnumerable<UIElement> GetUntemplatedChildren()
        {
            return shown;
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ItemsSourceProperty || e.Property == ItemTemplateProperty
                || e.Property == GroupHeaderTemplateProperty || e.Property == IsFlatListProperty)
            {
                Rebuild();
            }
            else if (e.Property == SelectedItemProperty)
            {
                SelectionChangedEventHandler handler = SelectionChanged;
                if (handler != null)
                {
                    handler(this, new SelectionChangedEventArgs(ListOf(e.OldValue), ListOf(e.NewValue)));
                }
            }
        }

        internal override void OnTapped(System.Windows.Input.GestureEventArgs e)
        {
            // A tap on a group header matches no item container, so here it does nothing. In the
            // toolkit it opens the group view.
            for (UIElement element = e.OriginalSource as UIElement; element != null && element != this; element = VisualParentOf(element))
            {
                int index = itemContainers.IndexOf(element);
                if (index >= 0)
                {
                    SelectedItem = flatItems[index];
                    return;
                }
            }
        }

        private void Rebuild()
        {
            foreach (INotifyCollectionChanged observed in watched)
            {
                observed.CollectionChanged -= OnSourceChanged;
            }
            watched.Clear();
            foreach (UIElement element in shown)
            {
                RemoveChild(element);
            }
            shown.Clear();
            itemContainers.Clear();
            flatItems.Clear();

            IEnumerable source = ItemsSource;
            if (source == null)
            {
                return;
            }
            Watch(source);
            foreach (object entry in source)
            {
                IEnumerable group = entry as IEnumerable;
                if (IsFlatList || group == null || entry is string)
                {
                    AddItem(entry);
                    continue;
                }
                Watch(group);
                Show(Realise(GroupHeaderTemplate, entry));
                foreach (object item in group)
                {
                    AddItem(item);
                }
            }
        }

        private void AddItem(object item)
        {
            UIElement element = Realise(ItemTemplate, item);
            flatItems.Add(item);
            itemContainers.Add(element);
            Show(element);
        }

        private void Show(UIElement element)
        {
            if (element != null)
            {
                shown.Add(element);
                AddChild(element);
            }
        }

        private void Watch(IEnumerable source)
        {
            INotifyCollectionChanged observable = source as INotifyCollectionChanged;
            if (observable != null)
            {
                observable.CollectionChanged += OnSourceChanged;
                watched.Add(observable);
            }
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Rebuild();
        }

        private static UIElement Realise(DataTemplate template, object data)
        {
            if (template == null)
            {
                return new TextBlock { Text = data == null ? "" : data.ToString() };
            }
            UIElement element = template.LoadContent() as UIElement;
            FrameworkElement fe = element as FrameworkElement;
            if (fe != null)
            {
                fe.DataContext = data;
            }
            return element;
        }

        private static UIElement VisualParentOf(UIElement element)
        {
            return element.visualParent ?? element.logicalParent as UIElement;
        }

        private static List<object> ListOf(object item)
        {
            return item == null ? new List<object>() : new List<object> { item };
        }
    }

    public class GroupViewOpenedEventArgs : EventArgs
    {
        internal GroupViewOpenedEventArgs(ItemsControl itemsControl)
        {
            ItemsControl = itemsControl;
        }

        public ItemsControl ItemsControl { get; private set; }
    }

    public class GroupViewClosingEventArgs : CancelEventArgs
    {
        internal GroupViewClosingEventArgs(ItemsControl itemsControl, object selectedGroup)
        {
            ItemsControl = itemsControl;
            SelectedGroup = selectedGroup;
        }

        public ItemsControl ItemsControl { get; private set; }

        public object SelectedGroup { get; private set; }
    }
}
