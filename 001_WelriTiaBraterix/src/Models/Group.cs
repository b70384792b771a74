/*
 * A named list of items that enumerates as its Items list; two groups count as equal when their
 * Keys match.
 */
using System;
using System.Collections.Generic;

namespace WelriTia.Braterix.Models
{
    public class Group<T> : IEnumerable<T>
    {
        public Group()
        {
        }

        /// <summary>
        /// Copies the given items into a new list; the parameterless constructor leaves Items null
        /// until set.
        /// </summary>
        public Group(string name, IEnumerable<T> items)
        {
            Key = name;
            Items = new List<T>(items);
        }

        public override bool Equals(object obj)
        {
            Group<T> that = obj as Group<T>;

            // Items are not compared; a group whose Key is null throws here.
            return that != null && this.Key.Equals(that.Key);
        }

        public string Key
        {
            get;
            set;
        }

        public IList<T> Items
        {
            get;
            set;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Items.GetEnumerator();
        }

    }
}
