// Stand-in for Microsoft.Phone.Controls.Panorama and PanoramaItem (Microsoft.Phone.Controls.dll): a hub whose items are all on screen.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// The items are PanoramaItems; the first one (or DefaultItem) is the current one. The user swipes to another
    /// item with the stand-in extra SwipeTo, which raises SelectionChanged.
    /// </summary>
    public class Panorama : ItemsControl
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(object), typeof(Panorama), null);

        private int selectedIndex = -1;
        private object defaultItem;

        public object Title
        {
            get { return GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>The item shown first; setting it makes it the current item (no SelectionChanged).</summary>
        public object DefaultItem
        {
            get { return defaultItem; }
            set
            {
                defaultItem = value;
                int index = Items.IndexOf(value);
                if (index >= 0)
                {
                    selectedIndex = index;
                }
            }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
        }

        public object SelectedItem
        {
            get { return selectedIndex >= 0 && selectedIndex < Items.Count ? Items[selectedIndex] : null; }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>Stand-in extra for the phone driver: the user swipes to item index.</summary>
        public void SwipeTo(int index)
        {
            if (index == selectedIndex || index < 0 || index >= Items.Count)
            {
                return;
            }
            object oldItem = SelectedItem;
            selectedIndex = index;
            object newItem = SelectedItem;
            SelectionChangedEventHandler handler = SelectionChanged;
            if (handler != null)
            {
                handler(this, new SelectionChangedEventArgs(new List<object> { oldItem }, new List<object> { newItem }));
            }
        }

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
    }

    public class PanoramaItem : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(PanoramaItem), null);

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }
}
