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
        Task ended = Task.CompletedTask;
        bool initialized;

        // Listens under the device's own user id until StopSyncMessage ends the sync; a start that
        // comes while the previous run is still ending waits for that run to end.
        public async Task StartSyncMessage()
        {
            var running = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var end = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Task previous;
            lock (this)
            {
                if (sync != null && !sync.Task.IsCompleted) return;
                sync = running;
                previous = ended;
                ended = end.Task;
            }
            await previous;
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
                end.SetResult(true);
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
