// Stand-in for Silverlight's System.Windows.Media.Animation.Timeline and Storyboard (a storyboard completes as soon as it begins).
using System.Windows.Markup;

namespace System.Windows.Media.Animation
{
    /// <summary>
    /// Begin raises Completed at once, children first, and Stop does nothing; Silverlight completes
    /// only after the animations run.
    /// </summary>
    public abstract class Timeline : DependencyObject
    {
        public event EventHandler Completed;

        internal void RaiseCompleted()
        {
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }
    }

    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        public Storyboard()
        {
            Children = new TimelineCollection();
        }

        public TimelineCollection Children { get; private set; }

        public void Begin()
        {
            foreach (Timeline child in Children)
            {
                child.RaiseCompleted();
            }
            RaiseCompleted();
        }

        public void Stop()
        {
        }
    }

    public sealed class TimelineCollection : PresentationFrameworkCollection<Timeline>
    {
    }
}
