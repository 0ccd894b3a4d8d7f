// Stand-in for the phone itself: each Device is one simulated Android device in this process, with its own
// application context, system services and hardware. Code runs "on" a device through Device.Current, which
// follows the async flow, so two devices can talk to each other in one test.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Android.Host
{
    public partial class Device
    {
        static readonly AsyncLocal<Device> current = new AsyncLocal<Device>();
        static readonly List<Device> all = new List<Device>();

        // System services by the name passed to Context.GetSystemService; each stand-in area adds its own.
        public static readonly ConcurrentDictionary<string, Func<Device, object>> ServiceFactories =
            new ConcurrentDictionary<string, Func<Device, object>>();

        readonly ConcurrentDictionary<string, object> services = new ConcurrentDictionary<string, object>();

        public static Device Default { get; } = new Device("default");

        public static Device Current => current.Value ?? Default;

        public static IReadOnlyList<Device> All { get { lock (all) return all.ToArray(); } }

        public string Name { get; }

        public Device(string name)
        {
            Name = name;
            lock (all) all.Add(this);
        }

        // Runs the code on this device: Device.Current is this device inside it and in what it starts.
        public void Run(Action action)
        {
            var previous = current.Value;
            current.Value = this;
            try { action(); }
            finally { current.Value = previous; }
        }

        public T Run<T>(Func<T> func)
        {
            var previous = current.Value;
            current.Value = this;
            try { return func(); }
            finally { current.Value = previous; }
        }

        public object GetService(string name)
        {
            if (name == null || !ServiceFactories.TryGetValue(name, out var factory))
                return null;
            return services.GetOrAdd(name, _ => Run(() => factory(this)));
        }
    }
}
