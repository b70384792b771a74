// Stand-in for Silverlight's System.Windows.Input event types (gestures, keys, mouse, manipulation) and the Key enumeration.
namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }

        public Point GetPosition(UIElement relativeTo)
        {
            // Always (0,0) whatever relativeTo is; Silverlight gives the touch point relative to
            // that element.
            return new Point(0, 0);
        }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public sealed class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; private set; }

        public int PlatformKeyCode
        {
            // The Key value is given; Silverlight gives the platform's own key code instead.
            get { return (int)Key; }
        }

        public bool Handled { get; set; }
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class MouseButtonEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }

        public Point GetPosition(UIElement relativeTo)
        {
            return new Point(0, 0);
        }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        // Stand-in extra: the driver builds one for a drag or flick that moved by translation.
        public ManipulationCompletedEventArgs(Point translation)
        {
            TotalManipulation = new ManipulationDelta(translation);
        }

        public bool Handled { get; set; }

        public ManipulationDelta TotalManipulation { get; private set; }
    }

    public sealed class ManipulationDelta
    {
        internal ManipulationDelta(Point translation)
        {
            Translation = translation;
            Scale = new Point(1, 1);
        }

        public Point Translation { get; private set; }

        public Point Scale { get; private set; }
    }

    public enum Key
    {
        None = 0,
        Back = 1,
        Tab = 2,
        Enter = 3,
        Shift = 4,
        Ctrl = 5,
        Alt = 6,
        CapsLock = 7,
        Escape = 8,
        Space = 9,
        PageUp = 10,
        PageDown = 11,
        End = 12,
        Home = 13,
        Left = 14,
        Up = 15,
        Right = 16,
        Down = 17,
        Insert = 18,
        Delete = 19,
        D0 = 20,
        D1 = 21,
        D2 = 22,
        D3 = 23,
        D4 = 24,
        D5 = 25,
        D6 = 26,
        D7 = 27,
        D8 = 28,
        D9 = 29,
        A = 30,
        B = 31,
        C = 32,
        D = 33,
        E = 34,
        F = 35,
        G = 36,
        H = 37,
        I = 38,
        J = 39,
        K = 40,
        L = 41,
        M = 42,
        N = 43,
        O = 44,
        P = 45,
        Q = 46,
        R = 47,
        S = 48,
        T = 49,
        U = 50,
        V = 51,
        W = 52,
        X = 53,
        Y = 54,
        Z = 55,
        Unknown = 255
    }
}
