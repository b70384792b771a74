// Stand-in for Silverlight's System.Windows.Controls.Control (appearance properties kept, template applied on load, focus).
using System.Collections.Generic;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// Keeps the appearance properties with their defaults. The template is built once, either on
    /// loading or through ApplyTemplate. After that it replaces the untemplated children as the
    /// only visual child. If Template changes after the template was built, the template is
    /// dropped, and it is rebuilt at once only while loaded. Focus keeps one focused control in a
    /// static field shared by all controls. It raises LostFocus on the previous control only if
    /// that control is still loaded, then raises GotFocus, and always returns true, whereas
    /// Silverlight returns false for a control that cannot take focus.
    /// </summary>
    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), typeof(Control), null);
        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Control), null);
        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof(Brush), typeof(Control), new PropertyMetadata(new SolidColorBrush(Colors.Black)));
        public static readonly DependencyProperty FontFamilyProperty =
            DependencyProperty.Register("FontFamily", typeof(FontFamily), typeof(Control), null);
        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register("FontSize", typeof(double), typeof(Control), new PropertyMetadata(20.0));
        public static readonly DependencyProperty HorizontalContentAlignmentProperty =
            DependencyProperty.Register("HorizontalContentAlignment", typeof(HorizontalAlignment), typeof(Control), new PropertyMetadata(HorizontalAlignment.Center));
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true));
        public static readonly DependencyProperty TemplateProperty =
            DependencyProperty.Register("Template", typeof(ControlTemplate), typeof(Control), null);

        private static Control focused;
        private UIElement templateRoot;

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        public Brush BorderBrush
        {
            get { return (Brush)GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public FontFamily FontFamily
        {
            get { return (FontFamily)GetValue(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public HorizontalAlignment HorizontalContentAlignment
        {
            get { return (HorizontalAlignment)GetValue(HorizontalContentAlignmentProperty); }
            set { SetValue(HorizontalContentAlignmentProperty, value); }
        }

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public ControlTemplate Template
        {
            get { return (ControlTemplate)GetValue(TemplateProperty); }
            set { SetValue(TemplateProperty, value); }
        }

        // Gives this control the focus: the previously focused control gets LostFocus, this one GotFocus.
        public bool Focus()
        {
            if (focused == this)
            {
                return true;
            }
            Control previous = focused;
            focused = this;
            // An element that has left the screen (its page closed or navigated away) gets no LostFocus.
            if (previous != null && previous.IsLoaded)
            {
                previous.RaiseLostFocus();
            }
            RaiseGotFocus();
            return true;
        }

        // Builds the template's tree if it is not built yet; true when a new tree was built.
        public bool ApplyTemplate()
        {
            if (templateRoot != null || Template == null)
            {
                return false;
            }
            templateRoot = Template.Instantiate(this);
            if (templateRoot != null)
            {
                AddChild(templateRoot);
            }
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate()
        {
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            FrameworkElement root = templateRoot as FrameworkElement;
            return root == null ? null : root.FindName(childName) as DependencyObject;
        }

        internal override IEnumerable<UIElement> GetVisualChildren()
        {
            if (templateRoot != null)
            {
                return new UIElement[] { templateRoot };
            }
            return GetUntemplatedChildren();
        }

        // The children shown when no template is applied (a ContentControl's content, an ItemsControl's items).
        internal virtual IEnumerable<UIElement> GetUntemplatedChildren()
        {
            return new UIElement[0];
        }

        internal override void OnLoading()
        {
            ApplyTemplate();
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == TemplateProperty && templateRoot != null)
            {
                UIElement old = templateRoot;
                templateRoot = null;
                RemoveChild(old);
                if (IsLoaded)
                {
                    ApplyTemplate();
                }
            }
        }
    }
}
