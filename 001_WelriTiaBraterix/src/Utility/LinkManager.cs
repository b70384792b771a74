/*
 * Keeps a string-to-string map of named links that persists across runs in LinkLib.txt, with one
 * key and value per line separated by a tab. The constructor loads the file. SaveLink and
 * DeleteLink change the map in memory and set a dirty flag, and SaveDictToLocalStorage rewrites
 * the whole file only when that flag is set. SharedInstance lazily creates one shared instance,
 * but the public constructor still allows separate instances, each loading the file itself.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Text;
using System.IO;
using WelriTia.Utility;

namespace WelriTia.Braterix.Utility
{
    public class LinkManager
    {
        const string StorageFileName = "LinkLib.txt";
        static LinkManager _instance;
        /// <summary>
        /// Set when SaveLink or DeleteLink actually changes the map; only the constructor clears
        /// it.
        /// </summary>
        bool _DictChanged;
        Dictionary<string, string> LinkDictionary { get; set; }

        public static LinkManager SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LinkManager();
                }
                return _instance;
            }
        }

        public LinkManager()
        {
            LinkDictionary = new Dictionary<string, string>();
            this.LoadDictFromLocalStorage();
            _DictChanged = false;
        }

        public string TryGetLink(string key, string defaultLink)
        {
            string link = defaultLink;
            if (LinkDictionary != null)
            {
                if (LinkDictionary.ContainsKey(key))
                {
                    link = this.LinkDictionary[key];
                }
            }
            return link;
        }

        /// <summary>
        /// Null keys or links are ignored, and saving the value already stored leaves the dirty
        /// flag alone, so on its own it causes no rewrite.
        /// </summary>
        public void SaveLink(string key, string link)
        {
            if (LinkDictionary != null && key != null && link != null)
            {
                if (LinkDictionary.ContainsKey(key))
                {
                    if (LinkDictionary[key] != link)
                    {
                        this.LinkDictionary[key] = link;
                        _DictChanged = true;
                    }
                }
                else
                {
                    this.LinkDictionary.Add(key, link);
                    _DictChanged = true;
                }
            }
        }

        public void DeleteLink(string key)
        {
            if (LinkDictionary != null && key != null)
            {
                if (LinkDictionary.ContainsKey(key))
                {
                    this.LinkDictionary.Remove(key);
                    _DictChanged = true;
                }
            }
        }

        /// <summary>
        /// Each pair is written as key, tab, value and a line break. The format relies on keys and
        /// values holding no tab or line break, since loading splits on both.
        /// </summary>
        public void SaveDictToLocalStorage()
        {
            if (!_DictChanged) { return; }

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> pair in this.LinkDictionary)
            {
                string line = pair.Key + "\t" + pair.Value;
                sb.AppendLine(line);
            }

            Utilities.WriteStringToFile("", StorageFileName, sb.ToString());
        }

        private void LoadDictFromLocalStorage()
        {
            LinkDictionary.Clear();
            string saveStr = Utilities.ReadFile("", StorageFileName);
            if (!string.IsNullOrEmpty(saveStr))
            {
                TextReader tr = new StringReader(saveStr);
                string line = null;
                while ((line = tr.ReadLine()) != null)
                {
                    // Lines that do not split into exactly two parts, blank lines among them, are
                    // skipped.
                    var splits = line.Split('\t');
                    if (splits.Length == 2)
                    {
                        this.LinkDictionary.Add(splits[0], splits[1]);
                    }
                }
            }
        }
    }
}
