// Stand-in for Silverlight's System.Windows.Controls.Primitives.Popup (its child is in the tree only while it is open).
using System.Collections.Generic;
using System.Windows.Markup;

namespace System.Windows.Controls.Primitives
{
    [ContentProperty("Child")]
    public sealed class Popup : FrameworkElement
    {
        public static readonly DependencyProperty ChildProperty =
            DependencyProperty.Register("Child", typeof(UIElement), typeof(Popup), null);
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof(bool), typeof(Popup), null);
        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.Register("HorizontalOffset", typeof(double), typeof(Popup), null);
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register("VerticalOffset", typeof(double), typeof(Popup), null);

        public UIElement Child
        {
            get { return (UIElement)GetValue(ChildProperty); }
            set { SetValue(ChildProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        /// <summary>
        /// The offsets are only stored in this stub; Silverlight places the popup by them.
        /// </summary>
        public double HorizontalOffset
        {
            get { return (double)GetValue(HorizontalOffsetProperty); }
            set { SetValue(HorizontalOffsetProperty, value); }
        }

        public double VerticalOffset
        {
            get { return (double)GetValue(VerticalOffsetProperty); }
            set { SetValue(VerticalOffsetProperty, value); }
        }

        // Stand-in extra: the open popups that are in no element tree, in the order they opened.
        public static readonly List<Popup> Roots = new List<Popup>();

        public event EventHandler Opened;
        public event EventHandler Closed;

        internal override IEnumerable<UIElement> GetVisualChildren()
        {
            return IsOpen && Child != null ? new UIElement[] { Child } : new UIElement[0];
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ChildProperty)
            {
                UIElement old = (UIElement)e.OldValue;
                if (old != null)
                {
                    old.SetLoaded(false);
                    RemoveChild(old);
                }
                UIElement child = (UIElement)e.NewValue;
                if (child != null)
                {
                    child.logicalParent = this;
                    child.OnParentChanged();
                    child.SetLoaded(IsLoaded && IsOpen);
                }
            }
            else if (e.Property == IsOpenProperty)
            {
                // A popup in no tree shows over the whole app while it is open.
                Roots.Remove(this);
                if (logicalParent == null && visualParent == null)
                {
                    if (IsOpen)
                    {
                        Roots.Add(this);
                    }
                    SetLoaded(IsOpen);
                }
                if (Child != null)
                {
                    Child.SetLoaded(IsLoaded && IsOpen);
                }
                EventHandler handler = IsOpen ? Opened : Closed;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
