// Stand-in for Silverlight's System.Windows.Style, Setter, SetterBase and SetterBaseCollection.
using System.Reflection;
using System.Windows.Data;
using System.Windows.Markup;

namespace System.Windows
{
    [ContentProperty("Setters")]
    public sealed class Style : DependencyObject
    {
        public Style()
        {
            Setters = new SetterBaseCollection();
        }

        public Style(Type targetType)
            : this()
        {
            TargetType = targetType;
        }

        public Type TargetType { get; set; }

        public Style BasedOn { get; set; }

        public SetterBaseCollection Setters { get; private set; }

        // Sets each setter's value on element (below the element's own values); BasedOn's setters first.
        internal void ApplyTo(FrameworkElement element)
        {
            if (BasedOn != null)
            {
                BasedOn.ApplyTo(element);
            }
            foreach (SetterBase item in Setters)
            {
                Setter setter = item as Setter;
                if (setter == null)
                {
                    continue;
                }
                DependencyProperty dp = setter.Property ?? DependencyProperty.Find(element.GetType(), setter.PropertyName);
                if (dp != null)
                {
                    element.SetStyleValue(dp, XamlValueConverter.ChangeType(setter.Value, dp.PropertyType));
                    continue;
                }
                PropertyInfo property = BindingExpression.FindProperty(element.GetType(), setter.PropertyName ?? "");
                if (property != null && property.CanWrite)
                {
                    property.SetValue(element, XamlValueConverter.ChangeType(setter.Value, property.PropertyType), null);
                    continue;
                }
                // A setter that names no property of the element is only logged here and the rest
                // of the style still applies; Silverlight reports an error for such a setter.
                Console.Error.WriteLine("[xaml] style setter skipped: no property " + setter.PropertyName + " on " + element.GetType().Name);
            }
        }
    }

    public abstract class SetterBase : DependencyObject
    {
    }

    public sealed class Setter : SetterBase
    {
        public Setter()
        {
        }

        public Setter(DependencyProperty property, object value)
        {
            Property = property;
            PropertyName = property.Name;
            Value = value;
        }

        public DependencyProperty Property { get; set; }

        public object Value { get; set; }

        // The property's name when XAML named one the Style's TargetType does not resolve at load time.
        internal string PropertyName { get; set; }
    }

    public sealed class SetterBaseCollection : PresentationFrameworkCollection<SetterBase>
    {
    }
}
