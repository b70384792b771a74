// Stand-in for Silverlight's System.Windows.Data.BindingExpression: keeps a target property equal to a source path,
// following INotifyPropertyChanged (and property changes of dependency objects) of every object on the path.
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Markup;

namespace System.Windows.Data
{
    public abstract class BindingExpressionBase
    {
    }

    public sealed class BindingExpression : BindingExpressionBase
    {
        private readonly DependencyObject target;
        private readonly string[] steps;
        private readonly List<Action> unsubscribe = new List<Action>();
        private object leafOwner;
        private PropertyInfo leafProperty;

        internal BindingExpression(DependencyObject target, DependencyProperty dp, Binding binding)
        {
            this.target = target;
            TargetProperty = dp;
            ParentBinding = binding;
            string path = binding.Path == null ? "" : binding.Path.Path;
            // The path is split only at dots, so an indexer step such as Items[0] is looked up as
            // a plain property name and fails, whereas Silverlight's binding would index into
            // Items.
            steps = path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public Binding ParentBinding { get; private set; }

        internal DependencyProperty TargetProperty { get; private set; }

        internal bool IsUpdatingTarget { get; private set; }

        internal bool UsesDataContext
        {
            get { return ParentBinding.Source == null; }
        }

        internal void Attach()
        {
            Refresh();
        }

        internal void Detach()
        {
            Unsubscribe();
        }

        // Walks the path again from the source, listens to each object on it and sets the target.
        internal void Refresh()
        {
            Unsubscribe();
            leafOwner = null;
            leafProperty = null;
            bool resolved;
            object value = Resolve(out resolved);
            object targetValue = resolved ? ToTarget(value) : TargetProperty.Metadata.DefaultValue;
            IsUpdatingTarget = true;
            try
            {
                target.SetValue(TargetProperty, targetValue);
            }
            finally
            {
                IsUpdatingTarget = false;
            }
        }

        // The target property changed: a TwoWay binding writes the value back to the source.
        internal void OnTargetChanged()
        {
            // This writes back on every change of the target, each keystroke included, whereas
            // Silverlight by default updates the source of a TextBox.Text binding only when the
            // box loses focus.
            if (IsUpdatingTarget || ParentBinding.Mode != BindingMode.TwoWay || leafProperty == null || !leafProperty.CanWrite)
            {
                return;
            }
            object value = target.GetValue(TargetProperty);
            if (ParentBinding.Converter != null)
            {
                value = ParentBinding.Converter.ConvertBack(value, leafProperty.PropertyType, ParentBinding.ConverterParameter, Culture);
            }
            try
            {
                leafProperty.SetValue(leafOwner, XamlValueConverter.ChangeType(value, leafProperty.PropertyType));
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[binding] cannot write " + leafProperty.Name + " back: " + (e.InnerException ?? e).Message);
            }
        }

        private CultureInfo Culture
        {
            get { return ParentBinding.ConverterCulture ?? CultureInfo.CurrentCulture; }
        }

        private object RootSource()
        {
            if (ParentBinding.Source != null)
            {
                return ParentBinding.Source;
            }
            FrameworkElement element = target as FrameworkElement;
            if (element == null)
            {
                return null;
            }
            if (TargetProperty == FrameworkElement.DataContextProperty)
            {
                FrameworkElement parent = (element.logicalParent ?? element.visualParent) as FrameworkElement;
                return parent == null ? null : parent.DataContext;
            }
            return element.DataContext;
        }

        private object Resolve(out bool resolved)
        {
            object current = RootSource();
            resolved = false;
            if (current == null && UsesDataContext)
            {
                return null;
            }
            foreach (string step in steps)
            {
                if (current == null)
                {
                    return null;
                }
                Listen(current, step);
                PropertyInfo property = FindProperty(current.GetType(), step);
                if (property != null)
                {
                    leafOwner = current;
                    leafProperty = property;
                    current = property.GetValue(current, null);
                    continue;
                }
                DependencyObject d = current as DependencyObject;
                DependencyProperty dp = d == null ? null : DependencyProperty.Find(d.GetType(), step);
                if (dp == null)
                {
                    Console.Error.WriteLine("[binding] no property " + step + " on " + current.GetType().Name);
                    return null;
                }
                leafOwner = null;
                leafProperty = null;
                current = d.GetValue(dp);
            }
            resolved = true;
            return current;
        }

        private object ToTarget(object value)
        {
            if (ParentBinding.Converter != null)
            {
                value = ParentBinding.Converter.Convert(value, TargetProperty.PropertyType, ParentBinding.ConverterParameter, Culture);
            }
            if (value == DependencyProperty.UnsetValue)
            {
                return TargetProperty.Metadata.DefaultValue;
            }
            try
            {
                return XamlValueConverter.ChangeType(value, TargetProperty.PropertyType);
            }
            catch (Exception)
            {
                Console.Error.WriteLine("[binding] cannot use a " + value.GetType().Name + " for " + TargetProperty);
                return TargetProperty.Metadata.DefaultValue;
            }
        }

        private void Listen(object source, string name)
        {
            INotifyPropertyChanged notifier = source as INotifyPropertyChanged;
            if (notifier != null)
            {
                PropertyChangedEventHandler handler = (sender, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                    {
                        Refresh();
                    }
                };
                notifier.PropertyChanged += handler;
                unsubscribe.Add(() => notifier.PropertyChanged -= handler);
            }
            DependencyObject d = source as DependencyObject;
            if (d != null)
            {
                EventHandler<DependencyPropertyChangedEventArgs> handler = (sender, e) =>
                {
                    if (e.Property.Name == name)
                    {
                        Refresh();
                    }
                };
                d.ValueChanged += handler;
                unsubscribe.Add(() => d.ValueChanged -= handler);
            }
        }

        private void Unsubscribe()
        {
            foreach (Action action in unsubscribe)
            {
                action();
            }
            unsubscribe.Clear();
        }

        // The public instance property called name, taking the most derived one when a property is hidden with new.
        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property;
                }
            }
            return null;
        }
    }
}
