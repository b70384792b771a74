// Stand-in for Silverlight's System.Windows.FrameworkElement (DataContext inheritance, names, resources, styles, Loaded).
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Markup;

namespace System.Windows
{
    public abstract class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), null);
        public static readonly DependencyProperty NameProperty =
            DependencyProperty.Register("Name", typeof(string), typeof(FrameworkElement), new PropertyMetadata(""));
        public static readonly DependencyProperty TagProperty =
            DependencyProperty.Register("Tag", typeof(object), typeof(FrameworkElement), null);
        public static readonly DependencyProperty StyleProperty =
            DependencyProperty.Register("Style", typeof(Style), typeof(FrameworkElement), null);
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty MarginProperty =
            DependencyProperty.Register("Margin", typeof(Thickness), typeof(FrameworkElement), null);
        public static readonly DependencyProperty HorizontalAlignmentProperty =
            DependencyProperty.Register("HorizontalAlignment", typeof(HorizontalAlignment), typeof(FrameworkElement), new PropertyMetadata(HorizontalAlignment.Stretch));
        public static readonly DependencyProperty VerticalAlignmentProperty =
            DependencyProperty.Register("VerticalAlignment", typeof(VerticalAlignment), typeof(FrameworkElement), new PropertyMetadata(VerticalAlignment.Stretch));
        public static readonly DependencyProperty LanguageProperty =
            DependencyProperty.Register("Language", typeof(XmlLanguage), typeof(FrameworkElement), null);

        private ResourceDictionary resources;
        internal NameScope nameScope;

        // The control whose template built this element (set by the XAML loader).
        internal DependencyObject templatedParent;

        public object DataContext
        {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        public string Name
        {
            get { return (string)GetValue(NameProperty); }
            set { SetValue(NameProperty, value); }
        }

        public object Tag
        {
            get { return GetValue(TagProperty); }
            set { SetValue(TagProperty, value); }
        }

        public Style Style
        {
            get { return (Style)GetValue(StyleProperty); }
            set { SetValue(StyleProperty, value); }
        }

        public double Width
        {
            get { return (double)GetValue(WidthProperty); }
            set { SetValue(WidthProperty, value); }
        }

        public double Height
        {
            get { return (double)GetValue(HeightProperty); }
            set { SetValue(HeightProperty, value); }
        }

        public double ActualWidth
        {
            // Always 0 in this stub, which does no layout; Silverlight gives the element's
            // rendered width once layout has run.
            get { return 0; }
        }

        /// <summary>
        /// Always 0 in this stub, for the same reason as ActualWidth; Silverlight gives the
        /// rendered height after layout.
        /// </summary>
        public virtual double ActualHeight
        {
            get { return 0; }
        }

        public Thickness Margin
        {
            get { return (Thickness)GetValue(MarginProperty); }
            set { SetValue(MarginProperty, value); }
        }

        public HorizontalAlignment HorizontalAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); }
            set { SetValue(HorizontalAlignmentProperty, value); }
        }

        public VerticalAlignment VerticalAlignment
        {
            get { return (VerticalAlignment)GetValue(VerticalAlignmentProperty); }
            set { SetValue(VerticalAlignmentProperty, value); }
        }

        public XmlLanguage Language
        {
            get { return (XmlLanguage)GetValue(LanguageProperty); }
            set { SetValue(LanguageProperty, value); }
        }

        public DependencyObject Parent
        {
            get { return logicalParent; }
        }

        public ResourceDictionary Resources
        {
            get
            {
                if (resources == null)
                {
                    resources = new ResourceDictionary();
                }
                return resources;
            }
            set { resources = value; }
        }

        internal bool HasResources
        {
            get { return resources != null; }
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event EventHandler LayoutUpdated;

        public BindingExpressionBase SetBinding(DependencyProperty dp, Binding binding)
        {
            return SetBindingExpression(dp, binding);
        }

        public BindingExpression GetBindingExpression(DependencyProperty dp)
        {
            return base.GetBindingExpression(dp);
        }

        public object FindName(string name)
        {
            for (DependencyObject e = this; e != null; e = VisualTreeParent(e))
            {
                FrameworkElement element = e as FrameworkElement;
                if (element != null && element.nameScope != null)
                {
                    return element.nameScope.Find(name);
                }
            }
            return null;
        }

        private static DependencyObject VisualTreeParent(DependencyObject e)
        {
            UIElement element = e as UIElement;
            return element == null ? null : (element.logicalParent ?? element.visualParent);
        }

        internal override bool TryGetInheritedValue(DependencyProperty dp, out object value)
        {
            if (dp == DataContextProperty)
            {
                FrameworkElement parent = (logicalParent ?? visualParent) as FrameworkElement;
                if (parent != null)
                {
                    value = parent.GetValue(dp);
                    return true;
                }
            }
            value = null;
            return false;
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == DataContextProperty)
            {
                OnDataContextChanged();
            }
            else if (e.Property == StyleProperty)
            {
                ClearStyleValues();
                Style style = (Style)e.NewValue;
                if (style != null)
                {
                    style.ApplyTo(this);
                }
            }
        }

        internal override void OnParentChanged()
        {
            OnInheritedDataContextChanged();
        }

        // The parent's DataContext may have changed: re-read it unless this element has its own.
        internal void OnInheritedDataContextChanged()
        {
            BindingExpression own = GetBindingExpression(DataContextProperty);
            if (own != null)
            {
                own.Refresh();
            }
            if (!HasLocalValue(DataContextProperty))
            {
                OnDataContextChanged();
            }
        }

        private void OnDataContextChanged()
        {
            foreach (BindingExpression expression in BindingExpressions)
            {
                if (expression.UsesDataContext && expression.TargetProperty != DataContextProperty)
                {
                    expression.Refresh();
                }
            }
            foreach (UIElement child in new List<UIElement>(GetVisualChildren()))
            {
                FrameworkElement element = child as FrameworkElement;
                if (element != null)
                {
                    element.OnInheritedDataContextChanged();
                }
            }
        }

        internal override void RaiseLoadedChanged(bool loaded)
        {
            RoutedEventHandler handler = loaded ? Loaded : Unloaded;
            if (handler != null)
            {
                handler(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        // The resource called key, looked up from this element up the tree, then in the application.
        internal object FindResource(object key)
        {
            for (DependencyObject e = this; e != null; e = VisualTreeParent(e))
            {
                FrameworkElement element = e as FrameworkElement;
                if (element != null && element.resources != null && element.resources.Contains(key))
                {
                    return element.resources[key];
                }
            }
            if (Application.Current != null && Application.Current.Resources.Contains(key))
            {
                return Application.Current.Resources[key];
            }
            return null;
        }
    }
}
