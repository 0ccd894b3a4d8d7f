using System;
using System.Threading.Tasks;
using EvleNia;
using Xamarin.Forms;
using Xamarin.Forms.Xml;

namespace landenex
{
    // The shared app's link to the nearby devices: the sync that WifiService runs in the background.
    public class Communicator
    {
        public NB NB { get; } = new NB();
        public bool IsNBStarted { get; private set; }

        public event EventHandler<ServerEventArgs> ServerEvent;
        public event EventHandler<SocketEventArgs> SocketEvent;

        TaskCompletionSource<bool> sync;
        bool initialized;

        // Listens under the device's own user id until StopSyncMessage ends the sync.
        public async Task StartSyncMessage()
        {
            var running = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (this)
            {
                if (sync != null) return;
                sync = running;
            }
            try
            {
                if (!initialized)
                {
                    NB.Adapter.Initialize((s, e) => ServerEvent?.Invoke(s, e), (s, e) => SocketEvent?.Invoke(s, e));
                    initialized = true;
                }
                NB.Adapter.StartListening(ClientDB.EvleNia_UserID);
                IsNBStarted = true;
                await running.Task;
            }
            finally
            {
                if (IsNBStarted)
                {
                    NB.Adapter.StopListening();
                    IsNBStarted = false;
                }
                lock (this) sync = null;
            }
        }

        public void StopSyncMessage()
        {
            lock (this) sync?.TrySetResult(true);
        }
    }

    public class NB
    {
        public INearBy Adapter => DependencyService.Get<INearBy>();
    }
}
