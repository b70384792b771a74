// Stand-in for Silverlight's System.Windows.Media brushes, FontFamily, ImageSource, Stretch and GeneralTransform (nothing drawn).
using System.Windows.Markup;

namespace System.Windows.Media
{
    public abstract class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register("Color", typeof(Color), typeof(SolidColorBrush), null);

        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color
        {
            get { return (Color)GetValue(ColorProperty); }
            set { SetValue(ColorProperty, value); }
        }

        public override string ToString()
        {
            return Color.ToString();
        }
    }

    public abstract class TileBrush : Brush
    {
        /// <summary>
        /// This is a plain property starting at None, while in Silverlight it is a dependency
        /// property that defaults to Fill.
        /// </summary>
        public Stretch Stretch { get; set; }
    }

    public sealed class ImageBrush : TileBrush
    {
        public ImageSource ImageSource { get; set; }
    }

    public abstract class ImageSource : DependencyObject
    {
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        public string Source { get; private set; }

        public override string ToString()
        {
            return Source;
        }
    }

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    // Positions are not computed: every point maps to itself.
    public class GeneralTransform : DependencyObject
    {
        public Point Transform(Point point)
        {
            return point;
        }
    }
}
