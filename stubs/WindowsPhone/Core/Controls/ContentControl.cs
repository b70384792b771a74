// Stand-in for Silverlight's System.Windows.Controls.ContentControl (Content shown as an element, a template or a TextBlock).
using System.Collections.Generic;
using System.Windows.Markup;

namespace System.Windows.Controls
{
    /// <summary>
    /// ContentControl rebuilds the element that shows its content each time Content or
    /// ContentTemplate changes, and it replaces the previous element. An element given as content
    /// is used as it is. Otherwise the template is loaded with the content as its DataContext, or,
    /// when there is no template, a TextBlock shows the content's ToString. A ContentPresenter in
    /// the control's template shows the owner's element by taking it as its visual child, and it
    /// builds its own element only when its Content differs from the owner's. UserControl adds its
    /// Content element directly as its child.
    /// </summary>
    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(object), typeof(ContentControl), null);
        public static readonly DependencyProperty ContentTemplateProperty =
            DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(ContentControl), null);

        // The element that shows Content (Content itself when it is an element).
        internal UIElement presented;

        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public DataTemplate ContentTemplate
        {
            get { return (DataTemplate)GetValue(ContentTemplateProperty); }
            set { SetValue(ContentTemplateProperty, value); }
        }

        internal override IEnumerable<UIElement> GetUntemplatedChildren()
        {
            return presented == null ? new UIElement[0] : new UIElement[] { presented };
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ContentProperty || e.Property == ContentTemplateProperty)
            {
                UIElement old = presented;
                presented = null;
                RemoveChild(old);
                presented = Present(Content, ContentTemplate);
                AddChild(presented);
                if (e.Property == ContentProperty)
                {
                    OnContentChanged(e.OldValue, e.NewValue);
                }
            }
        }

        protected virtual void OnContentChanged(object oldContent, object newContent)
        {
        }

        // The element that shows content: the element itself, the template built with content as its
        // DataContext, or a TextBlock with the content's text.
        internal static UIElement Present(object content, DataTemplate template)
        {
            if (content == null || content is UIElement)
            {
                return (UIElement)content;
            }
            if (template != null)
            {
                UIElement element = template.LoadContent() as UIElement;
                FrameworkElement fe = element as FrameworkElement;
                if (fe != null)
                {
                    fe.DataContext = content;
                }
                return element;
            }
            TextBlock text = new TextBlock();
            text.Text = content.ToString();
            return text;
        }
    }

    // Shows the Content of the control whose template holds it.
    public class ContentPresenter : FrameworkElement
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(object), typeof(ContentPresenter), null);
        public static readonly DependencyProperty ContentTemplateProperty =
            DependencyProperty.Register("ContentTemplate", typeof(DataTemplate), typeof(ContentPresenter), null);

        private UIElement own;

        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public DataTemplate ContentTemplate
        {
            get { return (DataTemplate)GetValue(ContentTemplateProperty); }
            set { SetValue(ContentTemplateProperty, value); }
        }

        internal override IEnumerable<UIElement> GetVisualChildren()
        {
            ContentControl owner = templatedParent as ContentControl;
            UIElement shown = own;
            if (shown == null && owner != null && owner.presented != null)
            {
                shown = owner.presented;
                shown.visualParent = this;
            }
            return shown == null ? new UIElement[0] : new UIElement[] { shown };
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ContentProperty || e.Property == ContentTemplateProperty)
            {
                ContentControl owner = templatedParent as ContentControl;
                UIElement old = own;
                own = null;
                RemoveChild(old);
                if (owner != null && Equals(Content, owner.Content))
                {
                    return;
                }
                own = ContentControl.Present(Content, ContentTemplate);
                AddChild(own);
            }
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        public static readonly DependencyProperty ContentProperty =
            DependencyProperty.Register("Content", typeof(UIElement), typeof(UserControl), null);

        public UIElement Content
        {
            get { return (UIElement)GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        internal override IEnumerable<UIElement> GetUntemplatedChildren()
        {
            return Content == null ? new UIElement[0] : new UIElement[] { Content };
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ContentProperty)
            {
                RemoveChild((UIElement)e.OldValue);
                AddChild((UIElement)e.NewValue);
            }
        }
    }
}
