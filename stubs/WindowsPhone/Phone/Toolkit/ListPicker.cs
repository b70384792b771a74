// Stand-in for the toolkit's Microsoft.Phone.Controls.ListPicker (Silverlight for Windows Phone Toolkit): a picker that always has an item selected.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// The toolkit's ListPicker is an ItemsControl with its own selection; here it reuses Selector's. As on the
    /// phone, the first item is selected (SelectionChanged) as soon as there is one.
    /// </summary>
    public class ListPicker : Selector
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(ListPicker), null);

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        internal override void OnItemAdded(object item, int index)
        {
            base.OnItemAdded(item, index);
            if (SelectedIndex < 0)
            {
                SelectedIndex = 0;
            }
        }
    }
}
