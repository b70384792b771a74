// Stand-in for Silverlight's System.Windows.Markup.XamlReader (plus GetClassType for the phone's frame).
using System.Reflection;

namespace System.Windows.Markup
{
    public static class XamlReader
    {
        public static object Load(string xaml)
        {
            return XamlLoader.Load(xaml);
        }

        // Stand-in extra: the x:Class type of the XAML resource componentPath in asm, or null.
        public static Type GetClassType(Assembly asm, string componentPath)
        {
            return XamlLoader.GetClassType(asm, componentPath);
        }
    }
}
