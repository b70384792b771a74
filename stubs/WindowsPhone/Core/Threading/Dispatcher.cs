// Stand-in for Silverlight's System.Windows.Threading.Dispatcher (the phone's one UI thread).
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        internal static readonly Dispatcher UI = new Dispatcher();

        private readonly object gate = new object();
        private readonly Queue<DispatcherOperation> queue = new Queue<DispatcherOperation>();
        private Thread thread;
        private int running;

        private Dispatcher()
        {
        }

        // Stand-in extra: queued plus running work items (the driver waits for 0).
        public int PendingCount
        {
            get
            {
                lock (gate)
                {
                    return queue.Count + running;
                }
            }
        }

        public bool CheckAccess()
        {
            EnsureThread();
            return Thread.CurrentThread == thread;
        }

        public DispatcherOperation BeginInvoke(Action a)
        {
            return Enqueue(new DispatcherOperation(a));
        }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return Enqueue(new DispatcherOperation(() => InvokeDelegate(d, args)));
        }

        // Stand-in extra: runs the action on the UI thread, waits for it and rethrows its exception.
        public void Invoke(Action a)
        {
            if (CheckAccess())
            {
                a();
                return;
            }
            DispatcherOperation op = new DispatcherOperation(a);
            op.Done = new ManualResetEventSlim(false);
            Enqueue(op);
            op.Done.Wait();
            if (op.Error != null)
            {
                ExceptionDispatchInfo.Capture(op.Error).Throw();
            }
        }

        private static void InvokeDelegate(Delegate d, object[] args)
        {
            try
            {
                d.DynamicInvoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private DispatcherOperation Enqueue(DispatcherOperation op)
        {
            EnsureThread();
            lock (gate)
            {
                queue.Enqueue(op);
                Monitor.Pulse(gate);
            }
            return op;
        }

        private void EnsureThread()
        {
            lock (gate)
            {
                if (thread != null)
                {
                    return;
                }
                thread = new Thread(Run);
                thread.Name = "UI";
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            while (true)
            {
                DispatcherOperation op;
                lock (gate)
                {
                    while (queue.Count == 0)
                    {
                        Monitor.Wait(gate);
                    }
                    op = queue.Dequeue();
                    running++;
                }
                try
                {
                    op.Action();
                }
                catch (Exception e)
                {
                    if (op.Done != null)
                    {
                        op.Error = e;
                    }
                    else
                    {
                        Application.ReportUnhandledException(e);
                    }
                }
                finally
                {
                    lock (gate)
                    {
                        running--;
                    }
                    if (op.Done != null)
                    {
                        op.Done.Set();
                    }
                }
            }
        }
    }

    public class DispatcherOperation
    {
        internal readonly Action Action;
        internal ManualResetEventSlim Done;
        internal Exception Error;

        internal DispatcherOperation(Action action)
        {
            Action = action;
        }
    }

    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly Dispatcher dispatcher;

        public DispatcherSynchronizationContext(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            dispatcher.BeginInvoke(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            dispatcher.Invoke(() => d(state));
        }
    }
}
