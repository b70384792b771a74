/*
 * Runs a delegate either on a new named thread or later on the calling thread's dispatcher through
 * a one-shot DispatcherTimer. In both paths, exceptions from the delegate are caught and passed to
 * Logger.Log instead of propagating.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
namespace WelriTia.Utility
{
    public class ThreadUtilty
    {
        public static void AsynStartDelegate(string name,ThreadStart threadDelegate)
        {
            ThreadStart starter = () =>
            {
                try
                {
                    threadDelegate.Invoke();
                }
                catch(Exception e)
                {
                    Logger.Log(e.ToString());
                }
            };
            // New threads are foreground threads by default, so this one keeps the process alive
            // until the delegate returns.
            Thread asyncThread = new Thread(starter) { Name = name };
            asyncThread.Start();
        }

        public static void AsyncStartDelegateDeferred(string name,ThreadStart delegateToRun, int timeElapseBeforeStart)
        {
            // The timer belongs to the Dispatcher of the thread that calls this method, and Tick
            // runs on that thread, so that thread must run a dispatcher loop.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Tick += (s, args) =>
            {
                try
                {
                    if (s is DispatcherTimer)
                    {
                        DispatcherTimer source = (DispatcherTimer)s;
                        // Stopping before the delegate runs makes the timer fire only once, even
                        // if the delegate throws.
                        source.Stop();
                    }
                    if (delegateToRun != null)
                    {
                        delegateToRun.Invoke();
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.ToString());
                }
            };
            // The arguments are days, hours, minutes, seconds and milliseconds, so 1500 gives a
            // delay of 1.5 seconds.
            timer.Interval = new TimeSpan(0, 0, 0, 0, timeElapseBeforeStart);
            timer.Start();
        }
    }
}
