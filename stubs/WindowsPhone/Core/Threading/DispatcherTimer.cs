// Stand-in for Silverlight's System.Windows.Threading.DispatcherTimer (ticks on the UI thread).
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherTimer
    {
        private Timer timer;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled
        {
            get { return timer != null; }
            set
            {
                if (value)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
        }

        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            TimeSpan period = Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);
            Timer t = null;
            t = new Timer(_ => Dispatcher.UI.BeginInvoke(() => OnTimer(t)));
            timer = t;
            t.Change(period, period);
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private void OnTimer(Timer source)
        {
            if (timer != source)
            {
                return;
            }
            EventHandler handler = Tick;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
