// Stand-in for Silverlight's System.Windows.Media.Imaging bitmaps (the source is kept, nothing is decoded) and the phone's SaveJpeg extension.
using System.IO;

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        // The bytes given to SetSource, kept as they came.
        internal byte[] Data { get; set; }

        public int PixelWidth { get; internal set; }

        public int PixelHeight { get; internal set; }

        public void SetSource(Stream streamSource)
        {
            MemoryStream copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Data = copy.ToArray();
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }

    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            Data = source.Data;
            PixelWidth = source.PixelWidth;
            PixelHeight = source.PixelHeight;
        }
    }

    public static class Extensions
    {
        // Writes the bitmap's original bytes: nothing is re-encoded.
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            if (bitmap.Data != null)
            {
                targetStream.Write(bitmap.Data, 0, bitmap.Data.Length);
            }
        }
    }
}
