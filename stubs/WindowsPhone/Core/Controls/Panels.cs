// Stand-in for Silverlight's System.Windows.Controls panels: Panel, UIElementCollection, Grid, StackPanel, Canvas (no layout).
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    [ContentProperty("Children")]
    public abstract class Panel : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), typeof(Panel), null);

        private readonly UIElementCollection children;

        protected Panel()
        {
            children = new UIElementCollection(this);
        }

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        public UIElementCollection Children
        {
            get { return children; }
        }

        internal override IEnumerable<UIElement> GetVisualChildren()
        {
            return children;
        }
    }

    public sealed class UIElementCollection : PresentationFrameworkCollection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        internal override void OnItemAdded(UIElement item, int index)
        {
            owner.AddChild(item);
        }

        internal override void OnItemRemoved(UIElement item, int index)
        {
            owner.RemoveChild(item);
        }
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty =
            DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty RowSpanProperty =
            DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty =
            DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public Grid()
        {
            RowDefinitions = new RowDefinitionCollection();
            ColumnDefinitions = new ColumnDefinitionCollection();
        }

        public RowDefinitionCollection RowDefinitions { get; private set; }

        public ColumnDefinitionCollection ColumnDefinitions { get; private set; }

        public static int GetRow(FrameworkElement element)
        {
            return (int)element.GetValue(RowProperty);
        }

        public static void SetRow(FrameworkElement element, int value)
        {
            element.SetValue(RowProperty, value);
        }

        public static int GetColumn(FrameworkElement element)
        {
            return (int)element.GetValue(ColumnProperty);
        }

        public static void SetColumn(FrameworkElement element, int value)
        {
            element.SetValue(ColumnProperty, value);
        }

        public static int GetRowSpan(FrameworkElement element)
        {
            return (int)element.GetValue(RowSpanProperty);
        }

        public static void SetRowSpan(FrameworkElement element, int value)
        {
            element.SetValue(RowSpanProperty, value);
        }

        public static int GetColumnSpan(FrameworkElement element)
        {
            return (int)element.GetValue(ColumnSpanProperty);
        }

        public static void SetColumnSpan(FrameworkElement element, int value)
        {
            element.SetValue(ColumnSpanProperty, value);
        }
    }

    public sealed class RowDefinition : DependencyObject
    {
        public RowDefinition()
        {
            Height = new GridLength(1, GridUnitType.Star);
        }

        /// <summary>
        /// Height is a plain property here, not a dependency property as in Silverlight, so it
        /// cannot be the target of a binding or a style setter.
        /// </summary>
        public GridLength Height { get; set; }
    }

    public sealed class ColumnDefinition : DependencyObject
    {
        public ColumnDefinition()
        {
            Width = new GridLength(1, GridUnitType.Star);
        }

        public GridLength Width { get; set; }
    }

    public sealed class RowDefinitionCollection : PresentationFrameworkCollection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : PresentationFrameworkCollection<ColumnDefinition>
    {
    }

    public class StackPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(StackPanel), new PropertyMetadata(Orientation.Vertical));

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }
    }

    public class Canvas : Panel
    {
        /// <summary>
        /// Only Left is given; Silverlight's Canvas also has Top and ZIndex.
        /// </summary>
        public static readonly DependencyProperty LeftProperty =
            DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), null);

        public static double GetLeft(UIElement element)
        {
            return (double)element.GetValue(LeftProperty);
        }

        public static void SetLeft(UIElement element, double length)
        {
            element.SetValue(LeftProperty, length);
        }
    }

    public enum Orientation
    {
        Vertical,
        Horizontal
    }
}
