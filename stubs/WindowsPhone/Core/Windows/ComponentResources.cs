// Stand-in helper for Silverlight's "/Assembly;component/path" resource URIs (the XAML and files embedded in an assembly).
using System.IO;
using System.Reflection;

namespace System.Windows
{
    internal static class ComponentResources
    {
        // Splits uri into the assembly and the resource name; a path without ";component/" is in the application's assembly.
        internal static Assembly Resolve(Uri uri, out string path)
        {
            string text = uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString;
            int query = text.IndexOf('?');
            if (query >= 0)
            {
                text = text.Substring(0, query);
            }
            int marker = text.IndexOf(";component/", StringComparison.OrdinalIgnoreCase);
            if (marker >= 0)
            {
                path = text.Substring(marker + ";component/".Length);
                return FindAssembly(text.Substring(0, marker).TrimStart('/'));
            }
            path = text.TrimStart('/');
            return Application.Current == null ? Assembly.GetEntryAssembly() : Application.Current.GetType().Assembly;
        }

        internal static Stream Open(Uri uri)
        {
            string path;
            Assembly assembly = Resolve(uri, out path);
            return Open(assembly, path);
        }

        internal static Stream Open(Assembly assembly, string path)
        {
            if (assembly == null)
            {
                return null;
            }
            Stream stream = assembly.GetManifestResourceStream(path);
            if (stream != null)
            {
                return stream;
            }
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (string.Equals(name, path, StringComparison.OrdinalIgnoreCase))
                {
                    return assembly.GetManifestResourceStream(name);
                }
            }
            return null;
        }

        internal static Assembly FindAssembly(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(assembly.GetName().Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return assembly;
                }
            }
            try
            {
                return Assembly.Load(new AssemblyName(name));
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
