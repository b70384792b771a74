// Stand-in for ImageTools for Silverlight (ExtendedImage, AnimatedImage, decoders): keeps the image bytes, decodes nothing.
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace ImageTools
{
    public class ImageBase
    {
        public int PixelWidth { get; protected set; }

        public int PixelHeight { get; protected set; }
    }

    public class ExtendedImage : ImageBase
    {
        public event EventHandler LoadingCompleted;

        public event EventHandler<UnhandledExceptionEventArgs> LoadingFailed;

        /// <summary>
        /// Reads the stream; a GIF gives its size from the header, anything else fails as an
        /// unknown format. The result is reported on the UI thread.
        /// </summary>
        public void SetSource(Stream stream)
        {
            byte[] head = new byte[10];
            int read = stream.Read(head, 0, head.Length);
            bool gif = read == head.Length && head[0] == 'G' && head[1] == 'I' && head[2] == 'F';
            if (gif)
            {
                PixelWidth = head[6] | (head[7] << 8);
                PixelHeight = head[8] | (head[9] << 8);
            }
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (gif && LoadingCompleted != null)
                {
                    LoadingCompleted(this, EventArgs.Empty);
                }
                else if (!gif && LoadingFailed != null)
                {
                    LoadingFailed(this, new UnhandledExceptionEventArgs(new NotSupportedException("unknown image format"), false));
                }
            });
        }
    }
}

namespace ImageTools.Controls
{
    public class AnimatedImage : FrameworkElement
    {
        public ExtendedImage Source { get; set; }

        public Stretch Stretch { get; set; }
    }
}

namespace ImageTools.IO
{
    public static class Decoders
    {
        private static readonly System.Collections.Generic.List<Type> decoders = new System.Collections.Generic.List<Type>();

        public static void AddDecoder<TDecoder>()
        {
            if (!decoders.Contains(typeof(TDecoder)))
            {
                decoders.Add(typeof(TDecoder));
            }
        }
    }
}

namespace ImageTools.IO.Gif
{
    public class GifDecoder
    {
    }
}

namespace ImageTools.IO.Png
{
    public class PngDecoder
    {
    }
}

namespace ImageTools.IO.Jpeg
{
    public class JpegDecoder
    {
    }
}

namespace ImageTools.IO.Bmp
{
    public class BmpDecoder
    {
    }
}
