// Stand-in for Microsoft.Phone.Shell.ShellTile, ShellTileData and StandardTileData (Microsoft.Phone.dll): the app's tiles on the start screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Phone.Tasks;

namespace Microsoft.Phone.Shell
{
    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }

        public int? Count { get; set; }

        public string BackTitle { get; set; }

        public string BackContent { get; set; }

        public Uri BackBackgroundImage { get; set; }
    }

    /// <summary>
    /// The primary tile (NavigationUri "/") comes first. Pinned tiles (NavigationUri and title) are kept in the file
    /// "__ShellTiles" of the app's isolated store, so they stay pinned across runs and go away when the app is
    /// reinstalled; the phone driver lists them and starts the app from them.
    /// </summary>
    public sealed class ShellTile
    {
        private const string FileName = "__ShellTiles";

        private static List<ShellTile> tiles;

        private ShellTile(Uri navigationUri, string title)
        {
            NavigationUri = navigationUri;
            Title = title;
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>Stand-in extra: the tile's front title, for the phone driver.</summary>
        public string Title { get; private set; }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return Tiles.ToArray(); }
        }

        private static List<ShellTile> Tiles
        {
            get
            {
                if (tiles == null)
                {
                    tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative), "") };
                    tiles.AddRange(Load());
                }
                return tiles;
            }
        }

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            if (Tiles.Any(t => t.NavigationUri.OriginalString == navigationUri.OriginalString))
            {
                throw new InvalidOperationException("A tile with this NavigationUri already exists.");
            }
            ShellTile tile = new ShellTile(navigationUri, initialData != null ? initialData.Title : null);
            Tiles.Add(tile);
            Save();
            PhoneOutput.Write("tile pinned: " + tile.Title + " -> " + navigationUri.OriginalString);
        }

        public void Update(ShellTileData data)
        {
            if (data != null && data.Title != null)
            {
                Title = data.Title;
                Save();
            }
        }

        public void Delete()
        {
            if (NavigationUri.OriginalString == "/")
            {
                throw new InvalidOperationException("The primary tile cannot be deleted.");
            }
            Tiles.Remove(this);
            Save();
            PhoneOutput.Write("tile removed: " + NavigationUri.OriginalString);
        }

        /// <summary>Stand-in extra for the phone driver: forget the tiles read so far (after a reinstall).</summary>
        public static void Reset()
        {
            tiles = null;
        }

        private static IEnumerable<ShellTile> Load()
        {
            List<ShellTile> loaded = new List<ShellTile>();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                {
                    return loaded;
                }
                using (StreamReader reader = new StreamReader(store.OpenFile(FileName, FileMode.Open, FileAccess.Read)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string[] parts = line.Split('\t');
                        if (parts.Length == 2)
                        {
                            loaded.Add(new ShellTile(new Uri(parts[0], UriKind.RelativeOrAbsolute), parts[1]));
                        }
                    }
                }
            }
            return loaded;
        }

        private static void Save()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamWriter writer = new StreamWriter(store.CreateFile(FileName)))
            {
                foreach (ShellTile tile in Tiles.Skip(1))
                {
                    writer.WriteLine(tile.NavigationUri.OriginalString + "\t" + (tile.Title ?? "").Replace('\t', ' ').Replace('\n', ' '));
                }
            }
        }
    }
}
