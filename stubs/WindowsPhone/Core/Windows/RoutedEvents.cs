// Stand-in for Silverlight's System.Windows.RoutedEvent, RoutedEventArgs and RoutedEventHandler.
namespace System.Windows
{
    public sealed class RoutedEvent
    {
        internal RoutedEvent(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
}
