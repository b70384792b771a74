// Stand-in for Silverlight's System.Windows.VisualStateManager and visual-state types (no states: nothing is drawn).
using System.Collections;
using System.Collections.Generic;

namespace System.Windows
{
    public class VisualStateManager : DependencyObject
    {
        /// <summary>
        /// Always a new empty list here; Silverlight returns the element's own VisualStateGroups
        /// collection.
        /// </summary>
        public static IList GetVisualStateGroups(FrameworkElement obj)
        {
            return new List<VisualStateGroup>();
        }
    }

    public sealed class VisualStateGroup : DependencyObject
    {
        public string Name { get; set; }

        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanging;
    }

    public sealed class VisualState : DependencyObject
    {
        public string Name { get; set; }
    }

    public sealed class VisualStateChangedEventArgs : EventArgs
    {
        public VisualState NewState { get; internal set; }

        public VisualState OldState { get; internal set; }
    }
}
