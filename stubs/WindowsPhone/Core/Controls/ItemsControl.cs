// Stand-in for Silverlight's System.Windows.Controls.ItemsControl, ItemCollection, ItemsPresenter and HeaderedItemsControl.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Markup;

namespace System.Windows.Controls
{
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), null);
        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl), null);

        private readonly ItemCollection items;
        private readonly List<UIElement> containers = new List<UIElement>();
        private bool laidOut;

        public ItemsControl()
        {
            items = new ItemCollection(this);
        }

        /// <summary>
        /// Items can be changed directly here even while ItemsSource is set, whereas Silverlight
        /// throws InvalidOperationException then.
        /// </summary>
        public ItemCollection Items
        {
            get { return items; }
        }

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

        // Stand-in extra: the element realised for each item, in item order (the template's root with the
        // item as DataContext, a TextBlock for a plain value, or the item itself when it is an element).
        public IList<UIElement> ItemContainers
        {
            get { return containers.AsReadOnly(); }
        }

        protected virtual bool IsItemItsOwnContainerOverride(object item)
        {
            return item is UIElement;
        }

        // A container to wrap a non-element item in; null (the stand-in's default) shows the realised item itself.
        protected virtual DependencyObject GetContainerForItemOverride()
        {
            return null;
        }

        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            ContentControl control = element as ContentControl;
            if (control != null)
            {
                control.ContentTemplate = ItemTemplate;
                control.Content = item;
            }
        }

        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
        }

        internal override IEnumerable<UIElement> GetUntemplatedChildren()
        {
            return containers;
        }

        // Silverlight makes the item templates in the control's first layout pass, after the page's OnNavigatedTo:
        // those realised before the control was first loaded are made again then.
        internal override void OnLoading()
        {
            base.OnLoading();
            if (!laidOut)
            {
                laidOut = true;
                for (int i = 0; i < items.Count; i++)
                {
                    if (!IsItemItsOwnContainerOverride(items[i]))
                    {
                        RemoveContainer(i);
                        InsertContainer(items[i], i);
                    }
                }
            }
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ItemsSourceProperty)
            {
                INotifyCollectionChanged old = e.OldValue as INotifyCollectionChanged;
                if (old != null)
                {
                    old.CollectionChanged -= OnSourceCollectionChanged;
                }
                INotifyCollectionChanged source = e.NewValue as INotifyCollectionChanged;
                if (source != null)
                {
                    source.CollectionChanged += OnSourceCollectionChanged;
                }
                ReloadFromSource();
            }
            else if (e.Property == ItemTemplateProperty)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    RemoveContainer(i);
                    InsertContainer(items[i], i);
                }
            }
        }

        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                {
                    items.Insert(e.NewStartingIndex + i, e.NewItems[i]);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0)
            {
                for (int i = 0; i < e.OldItems.Count; i++)
                {
                    items.RemoveAt(e.OldStartingIndex);
                }
            }
            else
            {
                // Replace, Move, Reset and unindexed adds or removes rebuild every item, so
                // OnItemsChanged then sees a Reset instead of the change Silverlight would report.
                ReloadFromSource();
                return;
            }
            OnItemsChanged(e);
        }

        private void ReloadFromSource()
        {
            items.Clear();
            if (ItemsSource != null)
            {
                foreach (object item in ItemsSource)
                {
                    items.Add(item);
                }
            }
            OnItemsChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        internal virtual void OnItemAdded(object item, int index)
        {
            InsertContainer(item, index);
        }

        internal virtual void OnItemRemoved(object item, int index)
        {
            RemoveContainer(index);
        }

        private void InsertContainer(object item, int index)
        {
            UIElement container;
            if (IsItemItsOwnContainerOverride(item))
            {
                container = item as UIElement;
            }
            else
            {
                DependencyObject wrapper = GetContainerForItemOverride();
                if (wrapper != null)
                {
                    PrepareContainerForItemOverride(wrapper, item);
                    container = wrapper as UIElement;
                }
                else if (ItemTemplate != null)
                {
                    container = ItemTemplate.LoadContent() as UIElement;
                    FrameworkElement element = container as FrameworkElement;
                    if (element != null)
                    {
                        element.DataContext = item;
                    }
                }
                else
                {
                    container = ContentControl.Present(item, null) ?? new TextBlock();
                }
            }
            containers.Insert(index, container);
            AddChild(container);
        }

        private void RemoveContainer(int index)
        {
            UIElement container = containers[index];
            containers.RemoveAt(index);
            RemoveChild(container);
        }
    }

    public sealed class ItemCollection : PresentationFrameworkCollection<object>
    {
        private readonly ItemsControl owner;

        internal ItemCollection(ItemsControl owner)
        {
            this.owner = owner;
        }

        internal override void OnItemAdded(object item, int index)
        {
            owner.OnItemAdded(item, index);
        }

        internal override void OnItemRemoved(object item, int index)
        {
            owner.OnItemRemoved(item, index);
        }
    }

    // Shows the items of the ItemsControl whose template holds it.
    public sealed class ItemsPresenter : FrameworkElement
    {
        internal override IEnumerable<UIElement> GetVisualChildren()
        {
            ItemsControl owner = templatedParent as ItemsControl;
            if (owner == null)
            {
                return new UIElement[0];
            }
            foreach (UIElement container in owner.ItemContainers)
            {
                if (container != null)
                {
                    container.visualParent = this;
                }
            }
            return owner.ItemContainers;
        }
    }

    public class HeaderedItemsControl : ItemsControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(HeaderedItemsControl), null);

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }
}
