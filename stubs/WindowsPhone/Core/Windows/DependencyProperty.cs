// Stand-in for Silverlight's System.Windows.DependencyProperty, PropertyMetadata and the change-callback types.
using System.Collections.Generic;

namespace System.Windows
{
    public class DependencyProperty
    {
        public static readonly object UnsetValue = new object();

        private static readonly List<DependencyProperty> registered = new List<DependencyProperty>();

        private DependencyProperty(string name, Type propertyType, Type ownerType, PropertyMetadata metadata, bool attached)
        {
            Name = name;
            PropertyType = propertyType;
            OwnerType = ownerType;
            Metadata = metadata ?? new PropertyMetadata(null);
            IsAttached = attached;
            if (Metadata.DefaultValue == null && propertyType.IsValueType)
            {
                Metadata.DefaultValue = Activator.CreateInstance(propertyType);
            }
        }

        internal string Name { get; private set; }

        internal Type PropertyType { get; private set; }

        internal Type OwnerType { get; private set; }

        internal PropertyMetadata Metadata { get; private set; }

        internal bool IsAttached { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            // This stub checks no arguments, so a null name or owner type is accepted here, unlike
            // Silverlight, which throws ArgumentNullException.
            return Add(new DependencyProperty(name, propertyType, ownerType, typeMetadata, false));
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return Add(new DependencyProperty(name, propertyType, ownerType, defaultMetadata, true));
        }

        public PropertyMetadata GetMetadata(Type forType)
        {
            return Metadata;
        }

        // The property called name that type (or a base type) owns, or null.
        internal static DependencyProperty Find(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                System.Reflection.FieldInfo field = t.GetField(name + "Property",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                if (field != null && field.FieldType == typeof(DependencyProperty))
                {
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                    return (DependencyProperty)field.GetValue(null);
                }
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                lock (registered)
                {
                    foreach (DependencyProperty dp in registered)
                    {
                        if (dp.OwnerType == t && dp.Name == name)
                        {
                            return dp;
                        }
                    }
                }
            }
            return null;
        }

        private static DependencyProperty Add(DependencyProperty dp)
        {
            lock (registered)
            {
                registered.Add(dp);
            }
            return dp;
        }

        public override string ToString()
        {
            return OwnerType.Name + "." + Name;
        }
    }

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback)
        {
            PropertyChangedCallback = propertyChangedCallback;
        }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; set; }

        public PropertyChangedCallback PropertyChangedCallback { get; set; }
    }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }

        public object OldValue { get; private set; }

        public object NewValue { get; private set; }
    }
}
