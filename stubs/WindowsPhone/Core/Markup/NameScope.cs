// Stand-in helper: the names of one XAML load (a file, or one copy of a template), as FindName searches them.
using System.Collections.Generic;

namespace System.Windows.Markup
{
    internal sealed class NameScope
    {
        private readonly Dictionary<string, object> names = new Dictionary<string, object>();

        internal void Register(string name, object element)
        {
            names[name] = element;
        }

        internal object Find(string name)
        {
            object element;
            return name != null && names.TryGetValue(name, out element) ? element : null;
        }
    }
}
