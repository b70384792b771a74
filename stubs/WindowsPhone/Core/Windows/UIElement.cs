// Stand-in for Silverlight's System.Windows.UIElement (the element tree, loaded state and input events; no layout).
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows
{
    public abstract class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        public static readonly RoutedEvent KeyDownEvent = new RoutedEvent("KeyDown");
        public static readonly RoutedEvent KeyUpEvent = new RoutedEvent("KeyUp");

        internal DependencyObject logicalParent;
        internal UIElement visualParent;
        private List<KeyValuePair<RoutedEvent, Delegate>> handledEventsTooHandlers;

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        /// <summary>
        /// Always 0 by 0 in this stub, which does no layout; Silverlight gives the size from the
        /// last layout pass.
        /// </summary>
        public Size RenderSize
        {
            get { return new Size(0, 0); }
        }

        // Stand-in extra: true while the element is in the tree under Application.Current.RootVisual.
        public bool IsLoaded { get; private set; }

        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        /// <summary>
        /// Every handler added here is called for its event even after the event is handled,
        /// whatever handledEventsToo says; Silverlight calls a handler added with false only while
        /// the event is unhandled. Only the key events in RaiseKeyEvent read this list.
        /// </summary>
        public void AddHandler(RoutedEvent routedEvent, Delegate handler, bool handledEventsToo)
        {
            if (handledEventsTooHandlers == null)
            {
                handledEventsTooHandlers = new List<KeyValuePair<RoutedEvent, Delegate>>();
            }
            handledEventsTooHandlers.Add(new KeyValuePair<RoutedEvent, Delegate>(routedEvent, handler));
        }

        /// <summary>
        /// The visual argument is ignored and no positions exist here; Silverlight gives the
        /// transform between the two elements' rendered positions.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            return new GeneralTransform();
        }

        /// <summary>
        /// Does nothing in this stub; Silverlight runs a layout pass here.
        /// </summary>
        public void UpdateLayout()
        {
        }

        // Stand-in extra: a tap on this element (bubbles up the tree like the phone's routed Tap).
        public void RaiseTap()
        {
            GestureEventArgs e = new GestureEventArgs();
            e.OriginalSource = this;
            for (UIElement element = this; element != null && !e.Handled; element = element.RouteParent)
            {
                if (element.Tap != null)
                {
                    element.Tap(element, e);
                }
                element.OnTapped(e);
            }
        }

        // Stand-in extra: a double tap on this element (bubbles like RaiseTap).
        public void RaiseDoubleTap()
        {
            GestureEventArgs e = new GestureEventArgs();
            e.OriginalSource = this;
            for (UIElement element = this; element != null && !e.Handled; element = element.RouteParent)
            {
                if (element.DoubleTap != null)
                {
                    element.DoubleTap(element, e);
                }
            }
        }

        // Stand-in extra: a key press on this element; KeyDown then KeyUp bubble up the tree.
        public void RaiseKey(Key key)
        {
            RaiseKeyEvent(KeyDownEvent, key);
            RaiseKeyEvent(KeyUpEvent, key);
        }

        // Stand-in extra: the end of a manipulation (a drag or flick) on this element.
        public void RaiseManipulationCompleted(ManipulationCompletedEventArgs e)
        {
            e.OriginalSource = this;
            for (UIElement element = this; element != null && !e.Handled; element = element.RouteParent)
            {
                if (element.ManipulationCompleted != null)
                {
                    element.ManipulationCompleted(element, e);
                }
            }
        }

        // Stand-in extra: the end of a touch on this element as the mouse event the phone raises for it.
        public void RaiseMouseLeftButtonUp()
        {
            // Only this element's handlers run; Silverlight's MouseLeftButtonUp is a routed event
            // that bubbles to the ancestors.
            if (MouseLeftButtonUp != null)
            {
                MouseLeftButtonUp(this, new MouseButtonEventArgs { OriginalSource = this });
            }
        }

        internal void RaiseKeyEvent(RoutedEvent routedEvent, Key key)
        {
            KeyEventArgs e = new KeyEventArgs(key);
            e.OriginalSource = this;
            for (UIElement element = this; element != null; element = element.RouteParent)
            {
                KeyEventHandler handler = routedEvent == KeyDownEvent ? element.KeyDown : element.KeyUp;
                if (handler != null && !e.Handled)
                {
                    handler(element, e);
                }
                if (routedEvent == KeyDownEvent && !e.Handled)
                {
                    element.OnKeyPressed(e);
                }
                if (element.handledEventsTooHandlers != null)
                {
                    foreach (KeyValuePair<RoutedEvent, Delegate> pair in element.handledEventsTooHandlers.ToArray())
                    {
                        if (pair.Key == routedEvent)
                        {
                            pair.Value.DynamicInvoke(element, e);
                        }
                    }
                }
            }
        }

        internal void RaiseGotFocus()
        {
            // Only this element's handlers run; in Silverlight GotFocus is a routed event that
            // bubbles to the ancestors.
            if (GotFocus != null)
            {
                GotFocus(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        internal void RaiseLostFocus()
        {
            // Only this element's handlers run; in Silverlight LostFocus is a routed event that
            // bubbles to the ancestors.
            if (LostFocus != null)
            {
                LostFocus(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        internal virtual void OnTapped(GestureEventArgs e)
        {
        }

        internal virtual void OnKeyPressed(KeyEventArgs e)
        {
        }

        private UIElement RouteParent
        {
            get { return visualParent ?? logicalParent as UIElement; }
        }

        // ----- the element tree -----

        // The children VisualTreeHelper reports: logical children plus applied template roots.
        internal virtual IEnumerable<UIElement> GetVisualChildren()
        {
            return new UIElement[0];
        }

        // Makes child a child of this element: sets its parent, loads it if this is loaded, refreshes inherited values.
        internal void AddChild(UIElement child)
        {
            if (child == null)
            {
                return;
            }
            child.logicalParent = this;
            child.OnParentChanged();
            if (IsLoaded)
            {
                child.SetLoaded(true);
            }
        }

        internal void RemoveChild(UIElement child)
        {
            if (child == null || child.logicalParent != this)
            {
                return;
            }
            child.logicalParent = null;
            child.visualParent = null;
            if (child.IsLoaded)
            {
                child.SetLoaded(false);
            }
            child.OnParentChanged();
        }

        internal virtual void OnParentChanged()
        {
        }

        internal void SetLoaded(bool loaded)
        {
            if (IsLoaded == loaded)
            {
                return;
            }
            if (loaded)
            {
                OnLoading();
            }
            IsLoaded = loaded;
            RaiseLoadedChanged(loaded);
            if (IsLoaded != loaded)
            {
                return;
            }
            foreach (UIElement child in new List<UIElement>(GetVisualChildren()))
            {
                if (child != null)
                {
                    child.SetLoaded(loaded);
                }
            }
        }

        // Called just before the element becomes loaded (controls apply their template here).
        internal virtual void OnLoading()
        {
        }

        internal virtual void RaiseLoadedChanged(bool loaded)
        {
        }
    }
}
