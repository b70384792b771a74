// Stand-in for the phone itself: tells when the app is idle (UI thread empty, no web request in flight, no busy threads).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;

namespace Phone
{
    /// <summary>
    /// Idle: the UI dispatcher has no pending work, no HTTP request is in flight (counted from the
    /// "HttpHandlerDiagnosticListener" events that HttpWebRequest/HttpClient write), no pool work is waiting
    /// to run (a web callback queued between two steps of a request), and the process used little CPU,
    /// all over a quiet period (so work on pool threads between a response and its UI update is waited for).
    /// </summary>
    internal static class Idle
    {
        private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(150);
        private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(25);
        private static int requestsInFlight;

        /// <summary>Starts counting HTTP requests; call before the app makes any.</summary>
        public static void Watch()
        {
            RequestCounter.Start();
        }

        public static int RequestsInFlight
        {
            get { return Volatile.Read(ref requestsInFlight); }
        }

        /// <summary>Waits until idle; false when still busy after the timeout.</summary>
        public static bool Wait(TimeSpan timeout)
        {
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch quiet = null;
            TimeSpan cpuAtQuietStart = TimeSpan.Zero;
            while (total.Elapsed < timeout)
            {
                bool busy = Deployment.Current.Dispatcher.PendingCount > 0 || RequestsInFlight > 0 || ThreadPool.PendingWorkItemCount > 0;
                if (busy)
                {
                    quiet = null;
                }
                else if (quiet == null)
                {
                    quiet = Stopwatch.StartNew();
                    cpuAtQuietStart = CpuTime();
                }
                else if (quiet.Elapsed >= QuietPeriod)
                {
                    TimeSpan used = CpuTime() - cpuAtQuietStart;
                    if (used.TotalMilliseconds < quiet.Elapsed.TotalMilliseconds * 0.3)
                    {
                        return true;
                    }
                    quiet = null;
                }
                Thread.Sleep(Poll);
            }
            return false;
        }

        private static TimeSpan CpuTime()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                return process.TotalProcessorTime;
            }
        }

        private sealed class RequestCounter : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            private static IDisposable subscription;

            public static void Start()
            {
                if (subscription == null)
                {
                    subscription = DiagnosticListener.AllListeners.Subscribe(new RequestCounter());
                }
            }

            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener")
                {
                    listener.Subscribe(this, (name, request, context) => true);
                }
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                {
                    Interlocked.Increment(ref requestsInFlight);
                }
                else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                {
                    Interlocked.Decrement(ref requestsInFlight);
                }
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }
        }
    }
}
