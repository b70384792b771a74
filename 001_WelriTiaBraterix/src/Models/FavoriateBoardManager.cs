/*
 * Stores favourite discussion boards as a tab-separated text file in the app's storage. The file
 * has one header line, then one Name<TAB>Link line per board. SaveFavoriateBoardToDisk rewrites
 * the whole file from an array, and LoadFavoriateBoardFromDisk reads it back into DiscussionBoard
 * objects. Both methods log and swallow any exception, so callers never see I/O failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.IsolatedStorage;
using WelriTia.Utility;
using System.IO;
using System.Windows.Controls;
using WelriTia.Braterix.ViewModels;
using System.Windows.Threading;
using System.Windows;


namespace WelriTia.Braterix.Models
{
    public class FavoriateBoardManager
    {
        /// <summary>
        /// 加载收藏的讨论区，如果不存在返回null
        /// </summary>
        /// <returns></returns>
        public static DiscussionBoard[] LoadFavoriateBoardFromDisk()
        {
            // Collects the parsed boards and is returned even when the file is missing or reading
            // fails, so the caller gets an empty array rather than null in those cases.
            List<DiscussionBoard> temp = new List<DiscussionBoard>();
            TextReader reader = null;
            Stream readerStream = null;
            try
            {
                bool exist = Utilities.FileExists("", "favoriateboard.xml");
                if (exist)
                {
                    readerStream = Utilities.OpenFile("", "favoriateboard.xml", FileMode.Open, FileAccess.Read);
                    if (readerStream != null)
                    {
                        reader = new StreamReader(readerStream);
                        // Skips the "#Name\t#Link" header line that SaveFavoriateBoardToDisk
                        // writes first.
                        reader.ReadLine();
                        string line = null;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string[] parts = line.Split('\t');
                            // Only lines with exactly two fields become boards, so a blank line or
                            // a value containing a tab is dropped; for example "A\tB" yields Name
                            // "A" and Link "B".
                            if (parts != null && parts.Length == 2)
                            {
                                DiscussionBoard board = new DiscussionBoard(parts[0], parts[1]);
                                temp.Add(board);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            finally
            {
                if (reader != null)
                {
                    // Closing the StreamReader also closes its underlying stream, and closing a
                    // stream a second time does nothing, so both closes are harmless together.
                    reader.Close();
                }
                if (readerStream != null)
                {
                    readerStream.Close();
                }
            }
            return temp.ToArray();
        }
        /// <summary>
        /// 保存收藏的讨论区到磁盘
        /// </summary>
        /// <param name="boards"></param>
        public static void SaveFavoriateBoardToDisk(DiscussionBoard[] boards)
        {
            if (boards == null)
            {
                return;
            }
            Stream stream = null; ;
            TextWriter writer = null;
            try
            {
                // FileMode.Create truncates any existing file, so the saved array fully replaces
                // the previous contents.
                stream = Utilities.OpenFile("", "favoriateboard.xml", FileMode.Create, FileAccess.Write);
                if (stream != null)
                {
                    writer = new StreamWriter(stream);
                    // The loader skips this header line, and the tab layout must match the
                    // loader's Split('\t').
                    writer.WriteLine("#Name\t#Link");
                    foreach (DiscussionBoard board in boards)
                    {
                        // A tab inside Name or Link would produce more than two fields, and that
                        // board would then be skipped on the next load.
                        writer.WriteLine(board.Name + "\t" + board.Link);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.Message);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }
    }
}
