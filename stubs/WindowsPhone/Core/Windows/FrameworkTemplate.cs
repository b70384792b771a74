// Stand-in for Silverlight's System.Windows.FrameworkTemplate, DataTemplate and Controls.ControlTemplate (XAML kept, built per use).
using System.Windows.Markup;

namespace System.Windows
{
    public abstract class FrameworkTemplate : DependencyObject
    {
        // The template's XAML as the loader kept it.
        internal XamlTemplate Content { get; set; }

        // A new copy of the template's tree (its own namescope); null for an empty template.
        internal UIElement Instantiate(DependencyObject templatedParent)
        {
            return Content == null ? null : Content.Instantiate(templatedParent) as UIElement;
        }
    }

    public sealed class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent()
        {
            return Content == null ? null : Content.Instantiate(null);
        }
    }
}

namespace System.Windows.Controls
{
    public sealed class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }
}
