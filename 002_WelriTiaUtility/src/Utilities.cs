/*
 * Static helpers for a Windows Phone app: message boxes through the XNA Guide, URL string
 * handling, page state dictionaries, isolated storage files, visual tree searches and SHA-1
 * hashing. The URL helpers share one parser, GetQueryKeyValuesFromurl, which CompareUrls and
 * GetQueryParameter both use. UniqueUrl adds a "foodummy" parameter and
 * RemoveDummyParametersFromUrl strips it again. Every file helper opens the application's user
 * store and builds its paths with Path.Combine, and most of them go through the OpenFile
 * overloads. Many methods log exceptions through Logger instead of throwing, so callers often get
 * an empty, null or unchanged result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xna.Framework.GamerServices;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Phone.Info;
using System.Threading;
using System.Windows.Media;
using System.Windows.Data;
using System.Security.Cryptography;

namespace WelriTia.Utility
{
    public static class Utilities
    {
        /// <summary>
        /// Shows a box with a single button and blocks until the user dismisses it. Any exception
        /// from the Guide is logged and swallowed.
        /// </summary>
        public static void ShowMessage(string title, string message, string buttonContent)
        {
            try
            {
                IAsyncResult result = Guide.BeginShowMessageBox(title, message, new string[] { buttonContent }, 0, MessageBoxIcon.None, null, null);
                Guide.EndShowMessageBox(result);
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// EndShowMessageBox blocks until the box closes. It returns the zero-based index of the
        /// pressed button, or null if the box was dismissed without a choice. Unlike the one-button
        /// overload, this one lets exceptions reach the caller.
        /// </summary>
        public static int? ShowMessage(string title, string message, params string[] buttonContents)
        {
            IAsyncResult result = Guide.BeginShowMessageBox(title, message, buttonContents, 0, MessageBoxIcon.None, null, null);
            return Guide.EndShowMessageBox(result);
        }

        public static void ShowMemory(string message)
        {
            // The value is the app's current memory use in bytes, reported by
            // DeviceExtendedProperties and unboxed to long.
            long memory = (long)DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage");
            Logger.Log(message + ": Memory = " + memory);
        }

        /// <summary>
        /// A null or empty key becomes a null array, which means CompareUrls ignores no keys.
        /// </summary>
        public static bool IsSameUrl(string url1, string url2, string queryKeyToIgnore = null)
        {
            string [] queryKeys = null;
            if (string.IsNullOrEmpty(queryKeyToIgnore) == false)
            {
                queryKeys = new string[] { queryKeyToIgnore };
            }

            return CompareUrls(url1, url2, queryKeys);
        }

        /// <summary>
        /// Two URLs match when the parts before '?' are equal (ordinal and case-sensitive) and each
        /// non-ignored query key exists in both with the same value. Parameter order does not
        /// matter. For example, "p?a=1&amp;t=5" and "p?t=9&amp;a=1" match when "t" is ignored.
        /// </summary>
        public static bool CompareUrls(string url1, string url2, string[] queryKeysToIgnore)
        {
            bool isSameUrl = true;

            try
            {
                // If either URL is null, the else branch compares them directly: both null gives
                // true, and only one null gives false.
                if ((url1 != null) && (url2 != null))
                {
                    List<string> queryKeys2Ignore = new List<string>();
                    if ((queryKeysToIgnore != null) && (queryKeysToIgnore.Length > 0))
                    {
                        queryKeys2Ignore.AddRange(queryKeysToIgnore);
                    }

                    string main1 = RemoveQueryStringFromUrl(url1);
                    string main2 = RemoveQueryStringFromUrl(url2);

                    // check the host/main part of the url
                    if (main1.Equals(main2) == false)
                    {
                        isSameUrl = false;
                    }
                    else
                    {
                        Dictionary<string, string> queryKeyValues1 = GetQueryKeyValuesFromurl(url1);
                        Dictionary<string, string> queryKeyValues2 = GetQueryKeyValuesFromurl(url2);

                        // This loop checks that each non-ignored key of url1 appears in url2 with
                        // the same value.
                        foreach (string key1 in queryKeyValues1.Keys)
                        {
                            if (queryKeys2Ignore.Contains(key1) == false)
                            {
                                if (queryKeyValues2.ContainsKey(key1) == false)
                                {
                                    isSameUrl = false;
                                    break;
                                }
                                else
                                {
                                    if (queryKeyValues2[key1] != queryKeyValues1[key1])
                                    {
                                        isSameUrl = false;
                                        break;
                                    }
                                }
                            }
                        }

                        // The reverse pass finds keys that only url2 has. Without it, "p?a=1&b=2"
                        // would count as equal to "p?a=1".
                        foreach (string key2 in queryKeyValues2.Keys)
                        {
                            if (queryKeys2Ignore.Contains(key2) == false)
                            {
                                if (queryKeyValues1.ContainsKey(key2) == false)
                                {
                                    isSameUrl = false;
                                    break;
                                }
                                else
                                {
                                    if (queryKeyValues1[key2] != queryKeyValues2[key2])
                                    {
                                        isSameUrl = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    isSameUrl = (url1 == url2);
                }
            }
            catch (Exception ex)
            {
                // After an exception the flag keeps its current value. That is true unless a
                // mismatch was already found.
                Logger.Log(ex.ToString());
            }

            return isSameUrl;
        }

        public static string RemoveQueryStringFromUrl(string url)
        {
            string main = url;
            int queryIndex = url.IndexOf("?");
            if (queryIndex > 0)
            {
                main = url.Substring(0, queryIndex);
            }

            return main;
        }

        /// <summary>
        /// Splits the text after the first '?' into pairs on '&amp;', then each pair on '='. For
        /// example, "u?a=1&amp;b=2" gives {a:1, b:2}. Without a '?' the result is an empty
        /// dictionary. Values are not URL-decoded.
        /// </summary>
        public static Dictionary<string, string> GetQueryKeyValuesFromurl(string url)
        {
            Dictionary<string, string> keyValues = new Dictionary<string, string>();
            try
            {
                string queryString = "";
                int queryIndex = url.IndexOf("?");
                if (queryIndex > 0)
                {
                    queryString = url.Substring(queryIndex + 1, url.Length - queryIndex - 1);
                    string [] pairs = queryString.Split('&');
                    if ((pairs != null) && (pairs.Length > 0))
                    {
                        foreach (string pair in pairs)
                        {
                            string[] keyvalues = pair.Split('=');
                            // Only pairs that split into exactly two parts are kept, so "flag" and
                            // "a=1=2" are skipped.
                            if ((keyvalues != null) && (keyvalues.Length == 2))
                            {
                                // Add throws on a repeated key. The catch then returns only the
                                // pairs gathered so far, so "u?a=1&a=2&b=3" yields {a:1}.
                                keyValues.Add(keyvalues[0], keyvalues[1]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }

            return keyValues;
        }

        public static string GetFullUrl(string host, string url)
        {
            string fullUrl = url;
            if ((url != null) && (url.ToLower().StartsWith("http://") == false) && (url.ToLower().StartsWith("https://") == false))
            {
                string newHost = host.TrimEnd('/');
                fullUrl = newHost + "/" + url.TrimStart('/');
            }
            return fullUrl;
        }

        /// <summary>
        /// Unlike GetFullUrl, the scheme check here is case-sensitive, and a null or empty relative
        /// URL returns rootUrl itself.
        /// </summary>
        public static string ComposeFullUrl(string rootUrl, string relativeUrl)
        {
            string composedUrl = "";
            if ((relativeUrl == null) || (relativeUrl == ""))
            {
                composedUrl = rootUrl;
            }
            else if (relativeUrl.StartsWith("http://") || relativeUrl.StartsWith("https://"))
            {
                composedUrl = relativeUrl;
            }
            else
            {
                // relative url
                if (relativeUrl.StartsWith("/"))
                {
                    composedUrl = rootUrl.TrimEnd('/') + relativeUrl;
                }
                else
                {
                    composedUrl = rootUrl + relativeUrl;
                }
            }

            return composedUrl;
        }

        public static string ApplyRelativeurl(string baseurl, string relativeUrl)
        {
            Uri uri = new Uri(baseurl, UriKind.Absolute);
            Uri resolvedUri = new Uri(uri, relativeUrl);
            return resolvedUri.AbsoluteUri;
        }

        /// <summary>
        /// Returns null when the key is absent. The parsing rules of GetQueryKeyValuesFromurl
        /// apply, so a key without '=' is never found.
        /// </summary>
        public static string GetQueryParameter(string url, string key)
        {
            string valueRet = null;
            Dictionary<string, string> keyValues = GetQueryKeyValuesFromurl(url);

            if (keyValues.ContainsKey(key))
            {
              valueRet = keyValues[key];
            }

            return valueRet;
        }

        /// <summary>
        /// Removes the existing "key=value" pair, then appends the new one with '&amp;', or with '?'
        /// when no query is left.
        /// </summary>
        public static string SetQueryParameter(string url, string key, string value)
        {
            string s = key + "=";
            string source = url;
            if (url.Contains(s))
            {
                int startIndex = url.IndexOf(s);
                // The search for '&' starts at the pair, so the '&' it finds ends this pair and is
                // removed with it. For example, "u?k=2&a=1" becomes "u?a=1", and the method then
                // returns "u?a=1&k=v".
                int copyEndIndex = url.IndexOf('&', startIndex);
                if (copyEndIndex > 0)
                {
                    source = url.Substring(0, startIndex) + url.Substring(copyEndIndex + 1, url.Length - copyEndIndex - 1);
                }
                else
                {
                    // When the pair is last, the character before it ('?' or '&') is dropped too,
                    // e.g. "u?a=1&k=2" becomes "u?a=1" and "u?k=2" becomes "u".
                    source = url.Substring(0, startIndex - 1);
                }
            }

            // The separator is chosen after the old pair is gone. For example, "u?k=2" is reduced
            // to "u" and so becomes "u?k=v".
            string newUrl = string.Format("{0}{1}{2}={3}", source, source.Contains("?") ? "&" : "?", key, value);
            return newUrl;
        }

        /// <summary>
        /// Removes the first "foodummy=" pair, which UniqueUrl adds, using the same cutting rules
        /// as SetQueryParameter. For example, "u?a=1&amp;foodummy=9" becomes "u?a=1" and
        /// "u?foodummy=9" becomes "u".
        /// </summary>
        public static string RemoveDummyParametersFromUrl(string url)
        {
            string s = "foodummy=";
            string source = url;
            if (url.Contains(s))
            {
                int startIndex = url.IndexOf(s);
                int copyEndIndex = url.IndexOf('&', startIndex);
                if (copyEndIndex > 0)
                {
                    source = url.Substring(0, startIndex) + url.Substring(copyEndIndex + 1, url.Length - copyEndIndex - 1);
                }
                else
                {
                    source = url.Substring(0, startIndex - 1);
                }
            }

            return source;
        }

        //get a rand url
        public static string UniqueUrl(string url)
        {
            string uniqueUrl = "";
            DateTime now = DateTime.Now;
            if (url == null)
            {
                return "";
            }

            if (url.Contains("?"))
            {
                // ToFileTimeUtc is a count of 100-nanosecond intervals, so calls made at different
                // ticks get different values. For example, "u?a=1" becomes "u?a=1&foodummy="
                // followed by that count.
                uniqueUrl = url + "&foodummy=" + now.ToFileTimeUtc().ToString();
                return uniqueUrl;
            }
            else
            {
                uniqueUrl = url + "?foodummy=" + now.ToFileTimeUtc().ToString();
                return uniqueUrl;
            }
        }

        /// <summary>
        /// Works as an upsert: removing first avoids the exception that Add throws for an existing
        /// key.
        /// </summary>
        public static void SaveState(this IDictionary<string, object> state, string key, object value)
        {
            if (state.ContainsKey(key))
            {
                state.Remove(key);
            }
            state.Add(key, value);
        }

        /// <summary>
        /// Does nothing when the key is absent.
        /// </summary>
        public static void RemoveState(IDictionary<string, object> state, string key)
        {
            if (state.ContainsKey(key))
            {
                state.Remove(key);
            }
        }

        /// <summary>
        /// Lets code observe changes to any property of an element by binding that property to a
        /// newly registered attached property. The callback is that property's change handler.
        /// </summary>
        public static void RegisterForNotification(string property, FrameworkElement frameworkElement, PropertyChangedCallback OnCallBack)
        {
            Binding myBinding = new Binding(property);
            myBinding.Source = frameworkElement;

            // The property is named "ListenAttached" plus the property name and is owned by
            // UserControl. Its default value is null, so the first value the binding delivers
            // counts as a change.
            DependencyProperty myDependencyProperty = DependencyProperty.RegisterAttached("ListenAttached" + property, typeof(object), typeof(UserControl), new PropertyMetadata(null, OnCallBack));

            // From here on the binding copies each new value of the source property into the
            // attached property, and that triggers OnCallBack.
            frameworkElement.SetBinding(myDependencyProperty, myBinding);
        }

        // get the absolute position of a control on the screen
        public static Point GetScreenOffset(UIElement element)
        {
            // Maps the element's top-left corner into the coordinate space of the application's
            // root visual.
            GeneralTransform gt = element.TransformToVisual(Application.Current.RootVisual);
            Point offset = gt.Transform(new Point(0, 0));
            return offset;
        }

        public static T GetValue<T>(this IDictionary<string, object> dict, string key, T defaultValue)
        {
            if (dict.ContainsKey(key))
            {
                // The stored object is cast directly to T, so a value of another type throws
                // instead of falling back to defaultValue.
                return (T)dict[key];
            }
            else
            {
                return defaultValue;
            }
        }

        public static T GetValue<T>(this IDictionary<string, T> dict, string key, T defaultValue)
        {
            if (dict.ContainsKey(key))
            {
                // No cast is needed because the dictionary is already typed by T.
                return dict[key];
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Runs the action on the UI dispatcher and blocks the calling thread until it finishes. An
        /// exception thrown by the action is raised again on the calling thread.
        /// </summary>
        public static void ExecuteUIAction(System.Action action)
        {
            ManualResetEvent resetEvent = new ManualResetEvent(false);
            Exception thrownException = null;

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    thrownException = exception;
                }
                finally
                {
                    // Set runs in finally so the waiting thread is released whether the action
                    // succeeds or throws.
                    resetEvent.Set();
                }
            });

            resetEvent.WaitOne();

            if (thrownException != null)
            {
                // The original exception becomes the InnerException, which keeps its type and
                // stack trace.
                throw new Exception(thrownException.Message, thrownException);
            }
        }

        /// <summary>
        /// Logs the whole text of the file. OpenFile yields null if the store refuses to open it.
        /// </summary>
        public static void PrintFileFromISStorage(string path, string fileName)
        {
            IsolatedStorageFileStream fs = OpenFile(path, fileName, FileMode.Open, FileAccess.Read);
            TextReader tr = new StreamReader(fs);
            Logger.Log(tr.ReadToEnd());
            tr.Close();
            fs.Close();
        }

        public static void WriteStringToFile(string path, string fileName, string content)
        {
            // FileMode.Create replaces any existing content of the file.
            IsolatedStorageFileStream fs = OpenFile(path, fileName, FileMode.Create, FileAccess.Write);
            TextWriter tw = new StreamWriter(fs);
            tw.Write(content);
            // Closing the writer flushes its buffered text. It is closed before the stream.
            tw.Close();
            fs.Close();
        }

        /// <summary>
        /// Returns an empty string when the file is missing, and the file's full text otherwise.
        /// </summary>
        public static string ReadFile(string path, string fileName)
        {
            string content = "";
            if (FileExists(path, fileName))
            {
                IsolatedStorageFileStream fs = OpenFile(path, fileName, FileMode.Open, FileAccess.Read);
                TextReader tr = new StreamReader(fs);
                content = tr.ReadToEnd();
                tr.Close();
                fs.Close();
            }

            return content;
        }

        public static IsolatedStorageFileStream OpenFile(string path, string fileName, FileMode mode, FileAccess access)
        {
            return OpenFile(System.IO.Path.Combine(path, fileName), mode, access);
        }

        /// <summary>
        /// On IsolatedStorageException this logs the message and returns null. Other exceptions,
        /// such as a missing file opened with FileMode.Open, reach the caller.
        /// </summary>
        public static IsolatedStorageFileStream OpenFile(string filePath, FileMode mode, FileAccess access)
        {
            IsolatedStorageFileStream fs = null;
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            try
            {
                fs = IsoStorage.OpenFile(filePath, mode, access);
            }
            catch (IsolatedStorageException ex)
            {
                Logger.Log(ex.Message);
            }

            return fs;
        }

        public static bool FileExists(string path, string fileName)
        {
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            string filePath = System.IO.Path.Combine(path, fileName);
            return IsoStorage.FileExists(filePath);
        }

        /// <summary>
        /// A missing file is a no-op, and every exception is swallowed.
        /// </summary>
        public static void DeleteFile(string path, string fileName)
        {
            try
            {
                IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
                string filePath = System.IO.Path.Combine(path, fileName);
                if (IsoStorage.FileExists(filePath))
                {
                    IsoStorage.DeleteFile(filePath);
                }
            }
            catch (Exception)
            {
            }            
        }

        /// <summary>
        /// The store's DeleteDirectory only removes an empty directory, so the files matched by
        /// "*.*" are deleted first. Any failure, including one from removing the directory, is
        /// swallowed.
        /// </summary>
        public static void DeleteDirectory(string path)
        {
            try
            {
                IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
                // These are bare file names. DeleteFile joins each one with path again.
                string[] subDirectories = GetFileNamesInFolder(path, "*.*");
                if (subDirectories != null && subDirectories.Length > 0)
                {
                    foreach (string subDirectory in subDirectories)
                    {
                        DeleteFile(path, subDirectory);
                    }
                }

                IsoStorage.DeleteDirectory(path);
            }
            catch (Exception)
            {
            }
        }

        public static bool DirectoryExists(string path)
        {        
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            return IsoStorage.DirectoryExists(path);
        }

        public static void CreateDirectory(string dir)
        {
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            try
            {
                IsoStorage.CreateDirectory(dir);
            }
            catch (IsolatedStorageException ex)
            {
                Logger.Log(ex.Message);
            }
        }

        public static string[] GetSubDirectories(string path)
        {
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            return IsoStorage.GetDirectoryNames(path);
        }

        /// <summary>
        /// Returns the bare names of files in path whose names begin with startWithStr. The
        /// wildcard does the first filtering, and StartsWith checks each returned name again.
        /// </summary>
        public static string[] GetFileNames(string path, string startWithStr)
        {
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            string filePath = System.IO.Path.Combine(path, startWithStr + "*");
            string[] allFiles = IsoStorage.GetFileNames(filePath);
            List<string> resultFiles = new List<string>(1);
            foreach (string file in allFiles)
            {
                if (file.StartsWith(startWithStr))
                {
                    resultFiles.Add(file);
                }
            }

            return resultFiles.ToArray();
        }

        public static string[] GetFileNamesInFolder(string path, string fileNamePattern)
        {
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            string filePath = System.IO.Path.Combine(path, fileNamePattern);
            string[] allFiles = IsoStorage.GetFileNames(filePath);
            return allFiles;
        }

        /// <summary>
        /// Deletes every file in the directory when it holds at least maxFileCount files or the
        /// store has 50 MB or less free. Otherwise it leaves the directory alone. A missing
        /// directory is a no-op.
        /// </summary>
        public static void CleanDirectory(string path, int maxFileCount)
        {
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            try
            {
                if (!IsoStorage.DirectoryExists(path))
                {
                    return;
                }

                string filePath = System.IO.Path.Combine(path, "*.*");
                string[] allFiles = IsoStorage.GetFileNames(filePath);
                // Integer division turns bytes into whole megabytes. For example, 52,428,800 bytes
                // gives 50, which is not above 50, so the cleanup runs.
                long freeSpace = IsoStorage.AvailableFreeSpace / (1024 * 1024);
                // With maxFileCount 100, a directory of 99 files and 200 MB free is kept. One of
                // 100 files is emptied completely.
                if ((allFiles.Length < maxFileCount) && (freeSpace > 50))
                {
                    // few files and enough free space, nothing to do
                    return;
                }

                foreach (string file in allFiles)
                {
                    // Each file has its own try, so one failed delete does not stop the others.
                    try
                    {
                        IsoStorage.DeleteFile(System.IO.Path.Combine(path, file));
                    }
                    catch (Exception ex)
                    {
                        Logger.Log("Failed to delete file, exception: {0}", ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to clean directory, exception: {0}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Copies a file within the store and creates the destination directory if needed. A
        /// missing source file is a no-op, and errors are logged.
        /// </summary>
        public static void CopyFile(string srcPath, string srcFileName, string dstPath, string dstFileName)
        {
            IsolatedStorageFile IsoStorage = IsolatedStorageFile.GetUserStoreForApplication();
            try
            {
                if (FileExists(srcPath, srcFileName))
                {
                    IsolatedStorageFileStream readFs = OpenFile(srcPath, srcFileName, FileMode.Open, FileAccess.Read);
                    if (!DirectoryExists(dstPath))
                    {
                        CreateDirectory(dstPath);
                    }
                    // FileMode.Create overwrites an existing destination file.
                    IsolatedStorageFileStream writeFs = OpenFile(dstPath, dstFileName, FileMode.Create, FileAccess.Write);

                    CopyStream(readFs, writeFs);

                    readFs.Close();
                    writeFs.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Failed to copy file, exception: {0}", ex.StackTrace);
            }
        }

        private static void CopyStream(Stream input, Stream output)
        {
            // Copies in 32 KB chunks until Read returns 0 at the end of the input.
            byte[] buffer = new byte[32768];
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Returns the SHA-1 hash of the string's UTF-8 bytes as lowercase hex. A null s throws at
        /// the ToString call.
        /// </summary>
        public static string GetSHAHashString(string s)
        {
            StringBuilder hex = new StringBuilder();

            byte[] bytes = Encoding.UTF8.GetBytes(s.ToString());

            SHA1Managed sha1 = new SHA1Managed();
            byte[] hashBytes = sha1.ComputeHash(bytes);

            for (int i = 0; i < hashBytes.Length; i++)
            {
                // "x2" writes two lowercase hex digits per byte, so the 20-byte hash becomes 40
                // characters.
                hex.Append(hashBytes[i].ToString("x2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// Searches the visual tree depth-first for elements whose runtime type equals type
        /// exactly, so subclasses do not match.
        /// </summary>
        public static List<DependencyObject> FindControls(DependencyObject o, Type type)
        {
            List<DependencyObject> controls = new List<DependencyObject>();
            int count = VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(o, i);
                if (child.GetType() == type)
                {
                    controls.Add(child);
                }
                else
                {
                    // Only non-matching children are searched further, so elements nested inside a
                    // match are not collected.
                    List<DependencyObject> matched = FindControls(child, type);
                    if (matched != null && matched.Count > 0)
                    {
                        controls.AddRange(matched);
                    }
                }
            }
            return controls;
        }

        public static List<DependencyObject> FindControlsRecursively(DependencyObject o, Type type)
        {
            List<DependencyObject> controls = new List<DependencyObject>();
            int count = VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(o, i);
                if (child.GetType() == type)
                {
                    controls.Add(child);
                }

                // FindControls runs on every child, matched or not, so elements nested directly
                // inside a match are collected too.
                List<DependencyObject> matched = FindControls(child, type);
                if (matched != null && matched.Count > 0)
                {
                    controls.AddRange(matched);
                }
            }
            return controls;
        }

        /// <summary>
        /// Returns the first depth-first element whose runtime type equals type exactly, or null if
        /// there is none.
        /// </summary>
        public static DependencyObject FindControl(DependencyObject o, Type type)
        {
            DependencyObject found = null;
            int count = VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(o, i);
                if (child.GetType() == type)
                {
                    found = child;
                    break;
                }
                else
                {
                    found = FindControl(child, type);
                    if (found != null)
                    { 
                        break;
                    }
                }
            }
            return found;
        }

        public static VisualStateGroup FindVisualState(FrameworkElement element, string name)
        {
            if (element == null)
                return null;
            // Only the groups attached to this element itself are searched. Its children are not
            // visited.
            IList visualStateGroups = VisualStateManager.GetVisualStateGroups(element);
            foreach (VisualStateGroup group in visualStateGroups)
            {
                if (group.Name == name)
                    return group;
            }
            return null;
        }

        /// <summary>
        /// Returns the first ScrollViewer found depth-first. Because it uses "is", subclasses also
        /// match, unlike the exact type test in FindControl.
        /// </summary>
        public static DependencyObject FindScrollerViewer(DependencyObject o)
        {
            DependencyObject found = null;
            int count = VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < count; i++)
            {
                DependencyObject element = VisualTreeHelper.GetChild(o, i);
                if (element is ScrollViewer)
                {
                    found = element;
                    break;
                }
                else
                {
                    found = FindScrollerViewer(element);
                    if (found != null)
                    {
                        break;
                    }
                }
            }
            return found;
        }

        public static string GetImageFileExtension(string link)
        {
            string extension = "";            
            try
            {
                // Path.GetExtension includes the leading dot, for example ".png", and returns an
                // empty string when there is no extension. If it throws, the failure is logged and
                // "" is returned.
                extension = System.IO.Path.GetExtension(link);
            }
            catch (Exception)
            {
                Logger.Log("Failed to get extension");
            }

            return extension;
        }
    }
}
