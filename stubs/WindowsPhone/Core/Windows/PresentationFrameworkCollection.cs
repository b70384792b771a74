// Stand-in for Silverlight's System.Windows.PresentationFrameworkCollection<T> (a list that tells its owner of changes).
using System.Collections;
using System.Collections.Generic;

namespace System.Windows
{
    public abstract class PresentationFrameworkCollection<T> : DependencyObject, IList<T>, IList
    {
        private readonly List<T> items = new List<T>();

        public int Count
        {
            get { return items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        bool IList.IsFixedSize
        {
            get { return false; }
        }

        bool ICollection.IsSynchronized
        {
            get { return false; }
        }

        object ICollection.SyncRoot
        {
            get { return items; }
        }

        public T this[int index]
        {
            get { return items[index]; }
            set
            {
                RemoveAt(index);
                Insert(index, value);
            }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { this[index] = (T)value; }
        }

        public void Add(T value)
        {
            Insert(items.Count, value);
        }

        public void Insert(int index, T value)
        {
            items.Insert(index, value);
            OnItemAdded(value, index);
        }

        public bool Remove(T value)
        {
            int index = items.IndexOf(value);
            if (index < 0)
            {
                return false;
            }
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T value = items[index];
            items.RemoveAt(index);
            OnItemRemoved(value, index);
        }

        public void Clear()
        {
            while (items.Count > 0)
            {
                RemoveAt(items.Count - 1);
            }
        }

        public bool Contains(T value)
        {
            return items.Contains(value);
        }

        public int IndexOf(T value)
        {
            return items.IndexOf(value);
        }

        public void CopyTo(T[] array, int index)
        {
            items.CopyTo(array, index);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }

        int IList.Add(object value)
        {
            Add((T)value);
            return items.Count - 1;
        }

        bool IList.Contains(object value)
        {
            return value is T && Contains((T)value);
        }

        int IList.IndexOf(object value)
        {
            return value is T ? IndexOf((T)value) : -1;
        }

        void IList.Insert(int index, object value)
        {
            Insert(index, (T)value);
        }

        void IList.Remove(object value)
        {
            if (value is T)
            {
                Remove((T)value);
            }
        }

        void ICollection.CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        internal virtual void OnItemAdded(T item, int index)
        {
        }

        internal virtual void OnItemRemoved(T item, int index)
        {
        }
    }
}
