// Stand-in for Silverlight's System.Windows enumerations used by the app and its XAML.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public enum TextWrapping
    {
        Wrap = 1,
        NoWrap = 2
    }

    public enum TextTrimming
    {
        None,
        WordEllipsis
    }

}
