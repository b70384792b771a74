// Stand-in for Microsoft.Phone.Shell.PhoneApplicationService, IdleDetectionMode and the lifetime event args (Microsoft.Phone.dll).
using System;
using System.Collections.Generic;
using System.Windows;

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled = 0,
        Disabled = 1,
    }

    public sealed class LaunchingEventArgs : EventArgs
    {
    }

    public sealed class ClosingEventArgs : EventArgs
    {
    }

    public sealed class DeactivatedEventArgs : EventArgs
    {
    }

    public sealed class ActivatedEventArgs : EventArgs
    {
        public ActivatedEventArgs(bool isApplicationInstancePreserved)
        {
            IsApplicationInstancePreserved = isApplicationInstancePreserved;
        }

        public bool IsApplicationInstancePreserved { get; private set; }
    }

    /// <summary>
    /// The app's lifetime object (declared in App.xaml's ApplicationLifetimeObjects). State survives deactivation
    /// (tombstoning) and is emptied by Launching and Closing. The Raise* methods are stand-in extras the phone
    /// driver calls.
    /// </summary>
    public class PhoneApplicationService : IApplicationService
    {
        /// <summary>
        /// This stub keeps State in memory as live object references, while the phone serializes
        /// State when the app is tombstoned, so objects that cannot be serialized fail there but
        /// not here.
        /// </summary>
        private readonly Dictionary<string, object> state = new Dictionary<string, object>();

        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IDictionary<string, object> State
        {
            get { return state; }
        }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ClosingEventArgs> Closing;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        /// <summary>
        /// StartService and StopService do nothing in this stub, so the lifetime events fire only
        /// through the Raise methods below, never from the platform.
        /// </summary>
        public void StartService(ApplicationServiceContext context)
        {
        }

        public void StopService()
        {
        }

        public void RaiseLaunching()
        {
            state.Clear();
            EventHandler<LaunchingEventArgs> handler = Launching;
            if (handler != null)
            {
                handler(this, new LaunchingEventArgs());
            }
        }

        public void RaiseClosing()
        {
            EventHandler<ClosingEventArgs> handler = Closing;
            if (handler != null)
            {
                handler(this, new ClosingEventArgs());
            }
            state.Clear();
        }

        public void RaiseDeactivated()
        {
            EventHandler<DeactivatedEventArgs> handler = Deactivated;
            if (handler != null)
            {
                handler(this, new DeactivatedEventArgs());
            }
        }

        public void RaiseActivated(bool instancePreserved)
        {
            EventHandler<ActivatedEventArgs> handler = Activated;
            if (handler != null)
            {
                handler(this, new ActivatedEventArgs(instancePreserved));
            }
        }
    }
}
