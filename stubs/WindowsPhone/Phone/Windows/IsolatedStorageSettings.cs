// Stand-in for System.IO.IsolatedStorage.IsolatedStorageSettings (phone platform): a dictionary kept in a file of the app's isolated store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// ApplicationSettings loads the file "__ApplicationSettings" of IsolatedStorageFile.GetUserStoreForApplication()
    /// on first access; Save() writes it. As on the phone, the file's first line names the value types and the
    /// rest is the DataContractSerializer XML of the dictionary.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";

        private static IsolatedStorageSettings applicationSettings;

        /// <summary>
        /// The platform class implements IDictionary&lt;string, object&gt; and has a Values
        /// property. This stub offers only the members below, so it cannot be used where a
        /// dictionary or enumerable is expected.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                if (applicationSettings == null)
                {
                    IsolatedStorageSettings settings = new IsolatedStorageSettings();
                    settings.Load();
                    applicationSettings = settings;
                }
                return applicationSettings;
            }
        }

        /// <summary>
        /// Stand-in extra for the phone driver: a new launch is a new process, which reads the
        /// settings file again.
        /// </summary>
        public static void Unload()
        {
            applicationSettings = null;
        }

        public object this[string key]
        {
            get { return values[key]; }
            set { values[key] = value; }
        }

        public int Count
        {
            get { return values.Count; }
        }

        public ICollection<string> Keys
        {
            get { return values.Keys; }
        }

        public void Add(string key, object value)
        {
            values.Add(key, value);
        }

        public bool Contains(string key)
        {
            return values.ContainsKey(key);
        }

        public bool Remove(string key)
        {
            return values.Remove(key);
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            object stored;
            if (values.TryGetValue(key, out stored) && stored is T)
            {
                value = (T)stored;
                return true;
            }
            value = default(T);
            return false;
        }

        public void Clear()
        {
            values.Clear();
        }

        public void Save()
        {
            Type[] types = KnownTypes(values.Values);
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (IsolatedStorageFileStream stream = store.CreateFile(FileName))
            {
                StreamWriter header = new StreamWriter(stream);
                header.WriteLine(string.Join("\t", types.Select(t => t.AssemblyQualifiedName)));
                header.Flush();
                new DataContractSerializer(typeof(Dictionary<string, object>), types).WriteObject(stream, values);
            }
        }

        private void Load()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                {
                    return;
                }
                try
                {
                    using (IsolatedStorageFileStream stream = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                    {
                        string header = ReadLine(stream);
                        Type[] types = header.Split(new[] { '\t' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(name => Type.GetType(name, false))
                            .Where(t => t != null)
                            .ToArray();
                        DataContractSerializer serializer = new DataContractSerializer(typeof(Dictionary<string, object>), types);
                        Dictionary<string, object> stored = (Dictionary<string, object>)serializer.ReadObject(stream);
                        foreach (KeyValuePair<string, object> pair in stored)
                        {
                            values[pair.Key] = pair.Value;
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("IsolatedStorageSettings: the settings file cannot be read, starting empty: " + e.Message);
                    values.Clear();
                }
            }
        }

        private static Type[] KnownTypes(IEnumerable<object> stored)
        {
            return stored.Where(v => v != null).Select(v => v.GetType()).Distinct().ToArray();
        }

        /// <summary>Reads the header line byte by byte, so the stream stays at the start of the XML.</summary>
        private static string ReadLine(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                bytes.Add((byte)b);
            }
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }
    }
}
