/*
 * Runs a delegate while holding a monitor on the given object, waiting at most timeout
 * milliseconds to get it. Monitor.TryEnter treats -1 as waiting forever and 0 as not waiting. If
 * the monitor is not acquired, the delegate is skipped rather than run without the lock. The
 * finally block releases the monitor even when the delegate throws, and the exception still
 * reaches the caller.
 */
using System;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
namespace WelriTia.Utility
{
    public static class Lock
    {
        public static T Try<T>(Object objLock, Int32 timeout, Func<T> f)
        {
            if (Monitor.TryEnter(objLock, timeout))
            {
                try
                {
                    return f();
                }
                finally
                {
                    Monitor.Exit(objLock);
                }
            }
            // The caller cannot tell a skipped call from a delegate that returned default(T).
            return default(T);
        }

        public static void Try(Object objLock, Int32 timeout, Action f)
        {
            if (Monitor.TryEnter(objLock, timeout))
            {
                try
                {
                    f();
                }
                finally
                {
                    Monitor.Exit(objLock);
                }
            }
        }
    }
}
