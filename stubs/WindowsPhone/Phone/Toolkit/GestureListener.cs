// Stand-in for the toolkit's Microsoft.Phone.Controls.GestureService, GestureListener and gesture event args (Silverlight for Windows Phone Toolkit).
using System;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    public static class GestureService
    {
        public static readonly DependencyProperty GestureListenerProperty =
            DependencyProperty.RegisterAttached("GestureListener", typeof(GestureListener), typeof(GestureService), new PropertyMetadata(OnGestureListenerChanged));

        /// <summary>The element's listener, created when it has none (as the toolkit does).</summary>
        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            GestureListener listener = (GestureListener)obj.GetValue(GestureListenerProperty);
            if (listener == null)
            {
                listener = new GestureListener();
                SetGestureListener(obj, listener);
            }
            return listener;
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            obj.SetValue(GestureListenerProperty, value);
        }

        private static void OnGestureListenerChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            GestureListener listener = e.NewValue as GestureListener;
            if (listener != null)
            {
                listener.Element = obj as UIElement;
            }
        }
    }

    /// <summary>The gestures on one element; the phone driver raises them with the Raise* stand-in extras.</summary>
    public class GestureListener : DependencyObject
    {
        internal UIElement Element { get; set; }

        /// <summary>
        /// The toolkit's listener also raises DragStarted, DragDelta, DragCompleted, GestureBegin
        /// and GestureCompleted, which this stub does not have.
        /// </summary>
        public event EventHandler<GestureEventArgs> Tap;

        public event EventHandler<GestureEventArgs> DoubleTap;

        public event EventHandler<GestureEventArgs> Hold;

        public event EventHandler<FlickGestureEventArgs> Flick;

        public event EventHandler<PinchStartedGestureEventArgs> PinchStarted;

        public event EventHandler<PinchGestureEventArgs> PinchDelta;

        public event EventHandler<PinchGestureEventArgs> PinchCompleted;

        /// <summary>Stand-in extra: a flick with these velocities (pixels per second; negative = left/up).</summary>
        public void RaiseFlick(double horizontalVelocity, double verticalVelocity)
        {
            FlickGestureEventArgs e = new FlickGestureEventArgs(horizontalVelocity, verticalVelocity);
            e.OriginalSource = Element;
            Raise(Flick, e);
        }

        /// <summary>Stand-in extra: a tap.</summary>
        public void RaiseTap()
        {
            Raise(Tap, new GestureEventArgs { OriginalSource = Element });
        }

        /// <summary>Stand-in extra: a double tap.</summary>
        public void RaiseDoubleTap()
        {
            Raise(DoubleTap, new GestureEventArgs { OriginalSource = Element });
        }

        /// <summary>Stand-in extra: a hold.</summary>
        public void RaiseHold()
        {
            Raise(Hold, new GestureEventArgs { OriginalSource = Element });
        }

        /// <summary>Stand-in extra: a pinch from start to the given distance ratio (PinchStarted, PinchDelta, PinchCompleted).</summary>
        public void RaisePinch(double distanceRatio)
        {
            Raise(PinchStarted, new PinchStartedGestureEventArgs { OriginalSource = Element });
            Raise(PinchDelta, new PinchGestureEventArgs(distanceRatio) { OriginalSource = Element });
            Raise(PinchCompleted, new PinchGestureEventArgs(distanceRatio) { OriginalSource = Element });
        }

        private void Raise<T>(EventHandler<T> handler, T e)
            where T : GestureEventArgs
        {
            if (handler != null)
            {
                handler((object)Element ?? this, e);
            }
        }
    }

    public class GestureEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }

        public bool Handled { get; set; }

        public Point GetPosition(UIElement relativeTo)
        {
            // This stub always returns the origin, while the toolkit returns the touch point's
            // position relative to the given element.
            return new Point(0, 0);
        }
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
        internal FlickGestureEventArgs(double horizontalVelocity, double verticalVelocity)
        {
            HorizontalVelocity = horizontalVelocity;
            VerticalVelocity = verticalVelocity;
            Direction = Math.Abs(horizontalVelocity) >= Math.Abs(verticalVelocity) ? Orientation.Horizontal : Orientation.Vertical;
            double angle = Math.Atan2(verticalVelocity, horizontalVelocity) * 180 / Math.PI;
            Angle = angle < 0 ? angle + 360 : angle;
        }

        public double Angle { get; private set; }

        public Orientation Direction { get; private set; }

        public double HorizontalVelocity { get; private set; }

        public double VerticalVelocity { get; private set; }
    }

    public class MultiTouchGestureEventArgs : GestureEventArgs
    {
    }

    public class PinchStartedGestureEventArgs : MultiTouchGestureEventArgs
    {
        /// <summary>
        /// Distance and Angle stay 0 in this stub, because RaisePinch sets neither, while the
        /// toolkit reports the distance and angle between the two touch points.
        /// </summary>
        public double Distance { get; internal set; }

        public double Angle { get; internal set; }
    }

    public class PinchGestureEventArgs : MultiTouchGestureEventArgs
    {
        internal PinchGestureEventArgs(double distanceRatio)
        {
            DistanceRatio = distanceRatio;
        }

        public double DistanceRatio { get; private set; }

        /// <summary>
        /// This stays 0 in this stub, while the toolkit reports how far the line between the two
        /// fingers has turned since the pinch began.
        /// </summary>
        public double TotalAngleDelta { get; internal set; }
    }
}
