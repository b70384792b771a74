// Stand-in for Silverlight's System.Windows.ResourceDictionary (keyed resources, merged dictionaries, Source).
using System.Collections;
using System.Collections.Generic;
using System.Windows.Markup;

namespace System.Windows
{
    public class ResourceDictionary : DependencyObject, IDictionary<object, object>, IDictionary
    {
        private readonly Dictionary<object, object> entries = new Dictionary<object, object>();
        private readonly MergedDictionaryCollection mergedDictionaries = new MergedDictionaryCollection();
        private Uri source;

        // The phone's theme resources behind the application's dictionary (see Application.Resources).
        internal ResourceDictionary Fallback { get; set; }

        public PresentationFrameworkCollection<ResourceDictionary> MergedDictionaries
        {
            get { return mergedDictionaries; }
        }

        // Setting Source loads the dictionary XAML at that URI (e.g. /Braterix;component/Themes/DarkTheme.xaml) into this one.
        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                if (value != null)
                {
                    XamlLoader.LoadComponent(this, value);
                }
            }
        }

        public int Count
        {
            get { return entries.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        bool IDictionary.IsFixedSize
        {
            get { return false; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return entries; }
        }

        public ICollection<object> Keys
        {
            get { return entries.Keys; }
        }

        public ICollection<object> Values
        {
            get { return entries.Values; }
        }

        ICollection IDictionary.Keys
        {
            get { return entries.Keys; }
        }

        ICollection IDictionary.Values
        {
            get { return entries.Values; }
        }

        // This dictionary's value for key, else the last merged dictionary's that has it; null when none has.
        public object this[object key]
        {
            get
            {
                object value;
                TryGetValue(key, out value);
                return value;
            }
            set { entries[key] = value; }
        }

        public void Add(object key, object value)
        {
            entries.Add(key, value);
        }

        public bool Contains(object key)
        {
            object value;
            return TryGetValue(key, out value);
        }

        public bool ContainsKey(object key)
        {
            return Contains(key);
        }

        public bool Remove(object key)
        {
            return entries.Remove(key);
        }

        public void Clear()
        {
            entries.Clear();
        }

        public bool TryGetValue(object key, out object value)
        {
            if (key != null && entries.TryGetValue(key, out value))
            {
                return true;
            }
            for (int i = mergedDictionaries.Count - 1; i >= 0; i--)
            {
                if (mergedDictionaries[i].TryGetValue(key, out value))
                {
                    return true;
                }
            }
            if (Fallback != null)
            {
                return Fallback.TryGetValue(key, out value);
            }
            value = null;
            return false;
        }

        // foreach (DictionaryEntry e in dictionary): this dictionary's own entries.
        public IDictionaryEnumerator GetEnumerator()
        {
            return ((IDictionary)entries).GetEnumerator();
        }

        IEnumerator<KeyValuePair<object, object>> IEnumerable<KeyValuePair<object, object>>.GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        void ICollection<KeyValuePair<object, object>>.Add(KeyValuePair<object, object> item)
        {
            entries.Add(item.Key, item.Value);
        }

        bool ICollection<KeyValuePair<object, object>>.Contains(KeyValuePair<object, object> item)
        {
            return ((ICollection<KeyValuePair<object, object>>)entries).Contains(item);
        }

        void ICollection<KeyValuePair<object, object>>.CopyTo(KeyValuePair<object, object>[] array, int index)
        {
            ((ICollection<KeyValuePair<object, object>>)entries).CopyTo(array, index);
        }

        bool ICollection<KeyValuePair<object, object>>.Remove(KeyValuePair<object, object> item)
        {
            return ((ICollection<KeyValuePair<object, object>>)entries).Remove(item);
        }

        void IDictionary.Remove(object key)
        {
            entries.Remove(key);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)entries).CopyTo(array, index);
        }

        private sealed class MergedDictionaryCollection : PresentationFrameworkCollection<ResourceDictionary>
        {
        }
    }
}
