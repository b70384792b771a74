// Stand-in for Microsoft.Xna.Framework.Media.MediaLibrary and Picture (XNA): SavePicture prints the name and byte count.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Media
{
    public sealed class MediaLibrary : IDisposable
    {
        public Picture SavePicture(string name, Stream source)
        {
            MemoryStream copy = new MemoryStream();
            source.CopyTo(copy);
            // Nothing is stored here, unlike XNA, which adds the picture to the phone's Saved
            // Pictures album.
            Microsoft.Phone.Tasks.PhoneOutput.Write("save picture: " + name + " (" + copy.Length + " bytes)");
            return new Picture(name);
        }

        public void Dispose()
        {
        }
    }

    public sealed class Picture : IDisposable
    {
        internal Picture(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public void Dispose()
        {
        }
    }
}
