/*
 * These tests drive the NearBy implementation on the default phone and on separately created peer
 * devices, checking advertising flags, RFCOMM reachability, LE scan results and the events that
 * reach the registered handlers. OnPhone launches the app, builds a Phone whose handlers record
 * every event, runs the test body, and then always stops listening and the app. Peer wraps a new
 * Device whose NearBy is built and initialized inside Device.Run, so B's calls execute on B, and
 * it records only server events. Most checks poll with WaitFor, because the events arrive on other
 * threads after the calls return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Host;
using EvleNia;
using EvleNia.android;
using Xunit;
using DependencyService = Xamarin.Forms.DependencyService;

namespace landenex.Tests
{
    // INearBy part 1: listening, discovery, Nearby packets and the peer table, on the phone and a peer device.
    public class NearByTests
    {
        /// <summary>
        /// UserA is the name the phone listens under and the user id that peers write with; UserB
        /// is used only to name an unknown connection.
        /// </summary>
        const string UserA = "0200000000000A01", UserB = "0100000000000B02";

        /// <summary>
        /// Polls the condition every 20 ms until the deadline, then checks it once more, so a
        /// condition that becomes true right at the deadline still counts. It returns false only if
        /// that final check fails.
        /// </summary>
        static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
                if (condition()) return true;
            return condition();
        }

        // The phone's NearBy, as the shared app gets it, with what reaches its two handlers.
        class Phone
        {
            public INearBy NB = DependencyService.Get<INearBy>();
            /// <summary>
            /// The handlers append from other threads, so every Add and every read of these lists
            /// takes the list's lock.
            /// </summary>
            public List<(object Sender, ServerEventArgs E)> Server = new List<(object, ServerEventArgs)>();
            public List<(object Sender, SocketEventArgs E)> Socket = new List<(object, SocketEventArgs)>();

            public Phone()
            {
                // The first delegate receives server events and the second receives socket events.
                // Each event is stored with its sender, so tests can check that the sender is NB
                // itself.
                NB.Initialize((s, e) => { lock (Server) Server.Add((s, e)); }, (s, e) => { lock (Socket) Socket.Add((s, e)); });
            }

            public bool Saw(Func<ServerEventArgs, bool> match) { lock (Server) return Server.Any(x => match(x.E)); }

            public void Listen()
            {
                NB.StartListening(UserA);
                // Waits until NB's own flag and the device's Nearby both report advertising. One
                // flag alone could change before the other.
                Assert.True(WaitFor(() => NB.IsAdvertised && Device.Default.Nearby.IsAdvertising));
            }

            public void Quiet()
            {
                NB.StopListening();
                Assert.True(WaitFor(() => !NB.IsAdvertised && !Device.Default.Nearby.IsAdvertising));
            }
        }

        // A peer device running its own NearBy; B's code runs on B.
        class Peer
        {
            public Device Device;
            public NearBy NB;
            public List<ServerEventArgs> Server = new List<ServerEventArgs>();

            public Peer(string name)
            {
                Device = new Device(name);
                // The NearBy is constructed on B, so any platform lookups it makes resolve against
                // B rather than the phone.
                NB = Device.Run(() => new NearBy());
                // Socket events on B are discarded. Only server events are kept, and they are kept
                // without their sender.
                Device.Run(() => NB.Initialize((s, e) => { lock (Server) Server.Add(e); }, (s, e) => { }));
            }

            public bool Saw(Func<ServerEventArgs, bool> match) { lock (Server) return Server.Any(match); }

            public void Discover(string endpoint)
            {
                Device.Run(NB.StartDiscovery);
                // Discovery is complete for the test only once a Connection event names the
                // expected endpoint.
                Assert.True(WaitFor(() => Saw(e => e.EventType == ServerEventTypes.Connection && e.NBID == endpoint)));
            }

            /// <summary>
            /// Runs the write on B with UserA as the user id. The task's result tells whether the
            /// write succeeded, and callers block on it with .Result.
            /// </summary>
            public Task<bool> Write(string endpoint, byte[] bytes) => Device.Run(() => NB.WriteNBSocketAsync(UserA, endpoint, PT.MSG, bytes));
        }

        static void OnPhone(Action<Phone> test)
        {
            // The app is started before the Phone is built, so the Phone's DependencyService
            // lookup and Initialize run against a launched app.
            var activity = Launcher.Program.Start(Device.Default, _ => { });
            var phone = new Phone();
            try { test(phone); }
            finally
            {
                phone.NB.StopListening();
                WaitFor(() => !phone.NB.IsAdvertised && !Device.Default.Nearby.IsAdvertising);
                Launcher.Program.Stop(Device.Default, activity, _ => { });
            }
        }

        // Whether b reaches an RFCOMM listener for uuid on the phone.
        static bool Reachable(Device b, string uuid) => b.Run(() =>
        {
            var adapter = ((BluetoothManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService)).Adapter;
            // Opens an insecure RFCOMM socket from b to the phone's Bluetooth address for this
            // uuid. A successful Connect means something accepts on it, an IOException means
            // nothing does, and the socket is closed either way.
            var socket = adapter.GetRemoteDevice(Device.Default.BluetoothAddress).CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID.FromString(uuid));
            try { socket.Connect(); return true; }
            catch (System.IO.IOException) { return false; }
            finally { socket.Close(); }
        });

        [Fact]
        public void InitializeRelaysServerEventsWithNearByAsSender() => OnPhone(phone =>
        {
            phone.Listen();

            // The cast assumes Value is a bool for this event type.
            Assert.True(WaitFor(() => phone.Saw(e => e.EventType == ServerEventTypes.ADVERT_STATE_CHANGED && (bool)e.Value)));
            // Checks every recorded server event, not only the advertising one.
            lock (phone.Server) Assert.All(phone.Server, x => Assert.Same(phone.NB, x.Sender));
        });

        [Fact]
        public void StartListeningBringsUpServersAndAdvertisingAndStopListeningUndoesThem() => OnPhone(phone =>
        {
            var b = new Device("scanner");
            var scan = new Scan();
            // Starts an LE scan with no filters or settings before listening, so the scan can see
            // the advertisement from the moment it begins.
            b.Run(() => ((BluetoothManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.BluetoothService)).Adapter.BluetoothLeScanner.StartScan(null, null, scan));

            phone.Listen();

            Assert.Equal(UserA, Device.Default.Nearby.AdvertisedName);
            Assert.Equal(Xing.NBSID, Device.Default.Nearby.AdvertisedServiceId);
            // All three RFCOMM services must accept a connection while listening.
            Assert.All(new[] { Xing.BTSID, Xing.BTCID, Xing.BTDID }, uuid => Assert.True(Reachable(b, uuid)));
            Assert.True(WaitFor(() => scan.Saw(Xing.LESID)));

            phone.Quiet();
            // After Quiet, the BTSID listener no longer accepts connections.
            Assert.False(Reachable(b, Xing.BTSID));
        });

        class Scan : Android.Bluetooth.LE.ScanCallback
        {
            readonly List<string> uuids = new List<string>();
            /// <summary>
            /// The query is lowercased to match the lowercased stored uuids, so the case of the
            /// constants does not matter.
            /// </summary>
            public bool Saw(string uuid) { lock (uuids) return uuids.Contains(uuid.ToLowerInvariant()); }
            public override void OnScanResult(Android.Bluetooth.LE.ScanCallbackType callbackType, Android.Bluetooth.LE.ScanResult result)
            {
                // ServiceUuids is null for results that carry no service uuids, and then nothing
                // is added. Repeated results add duplicates, which Contains ignores.
                lock (uuids) uuids.AddRange(result.ScanRecord.ServiceUuids?.Select(u => u.ToString().ToLowerInvariant()) ?? Enumerable.Empty<string>());
            }
        }

        [Fact]
        public void StopThenStartListensAgain() => OnPhone(phone =>
        {
            var b = new Device("dialer");
            phone.Listen();
            phone.Quiet();

            phone.Listen();
            Assert.True(Reachable(b, Xing.BTSID));

            // A stop queued right before a start leaves the device listening.
            phone.NB.StopListening();
            // StopListening and StartListening are called back to back without waiting. After a
            // second, advertising must be on, so the stop may not take effect after the start.
            phone.NB.StartListening(UserA);
            Thread.Sleep(1000);
            Assert.True(phone.NB.IsAdvertised && Device.Default.Nearby.IsAdvertising);
        });

        [Fact]
        public void DiscoveryReportsTheAdvertisingPeerUntilCancelled() => OnPhone(phone =>
        {
            phone.Listen();
            var b = new Peer("seeker");

            // B expects the phone's own Nearby endpoint id in the Connection event.
            b.Discover(Device.Default.Nearby.LocalEndpointId);

            // The discovered peer's UserID is the name the phone advertises, UserA.
            Assert.True(b.Saw(e => e.EventSource == ServerEventSource.GoogleNearby && e.UserID == UserA && e.NBID == Device.Default.Nearby.LocalEndpointId));
            // Discovery runs both Nearby discovery and an LE scan. CancelDiscovery must clear both
            // by the time it returns, since the next check does not wait.
            Assert.True(b.NB.IsInDiscovery && b.NB.IsLEScanning);
            b.Device.Run(b.NB.CancelDiscovery);
            Assert.False(b.NB.IsInDiscovery || b.NB.IsLEScanning);
        });

        [Fact]
        public void PacketOfSeveralChunksReachesThePeerOnce() => OnPhone(phone =>
        {
            phone.Listen();
            var b = new Peer("sender");
            b.Discover(Device.Default.Nearby.LocalEndpointId);
            // Each byte is i * 7 truncated to a byte. For example, i = 37 gives 259, which becomes
            // 3, so the comparison checks content and order, not just length.
            var bytes = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();

            Assert.True(b.Write(Device.Default.Nearby.LocalEndpointId, bytes).Result);

            Assert.True(WaitFor(() => phone.Socket.Count > 0));
            // The extra 300 ms gives a duplicate delivery time to arrive before Assert.Single
            // checks the count.
            Thread.Sleep(300);
            var (sender, e) = Assert.Single(phone.Socket);
            Assert.Same(phone.NB, sender);
            // SenderIP carries B's Nearby endpoint id, not a network address.
            Assert.Equal(b.Device.Nearby.LocalEndpointId, e.SenderIP);
            Assert.Equal(PT.MSG, e.TypeOfEvent);
            Assert.Equal(bytes, e.PacketObject);
            // B is not cleaned up by OnPhone, so its discovery is cancelled here.
            b.Device.Run(b.NB.CancelDiscovery);
        });

        [Fact]
        public void ConnectionStateReachesBothSidesAndTheReceiverEventsGoUp() => OnPhone(phone =>
        {
            phone.Listen();
            var b = new Peer("linker");
            var a = Device.Default.Nearby.LocalEndpointId;
            b.Discover(a);
            // A single write is what brings the connection up, and it must succeed.
            Assert.True(b.Write(a, new byte[] { 1 }).Result);

            // Each side reports ContectorState true naming the other side's endpoint.
            Assert.True(WaitFor(() => phone.Saw(e => e.EventType == ServerEventTypes.ContectorState && e.NBID == b.Device.Nearby.LocalEndpointId && (bool)e.Value)));
            Assert.True(b.Saw(e => e.EventType == ServerEventTypes.ContectorState && e.NBID == a && (bool)e.Value));

            phone.Quiet();
            // Quiet on the phone must make B see the connection to the phone go false.
            Assert.True(WaitFor(() => b.Saw(e => e.EventType == ServerEventTypes.ContectorState && e.NBID == a && !(bool)e.Value)));
            // The adapter going off reaches the caller from GNB's receiver.
            Assert.True(WaitFor(() => phone.Saw(e => e.EventSource == ServerEventSource.Bluetooth)));
            b.Device.Run(b.NB.CancelDiscovery);
        });

        [Fact]
        public void AConnectionThatFailsIsRetriedOnTheNextWrite() => OnPhone(phone =>
        {
            phone.Listen();
            var b = new Peer("retrier");
            var a = Device.Default.Nearby.LocalEndpointId;
            b.Discover(a);
            // The phone stops listening after B has discovered it, so B's next write has nothing
            // to connect to.
            phone.Quiet();

            // This write fails and returns false.
            Assert.False(b.Write(a, new byte[] { 1, 2 }).Result);

            phone.Listen();
            // Once the phone listens again, the next write connects and succeeds.
            Assert.True(b.Write(a, new byte[] { 3, 4 }).Result);
            Assert.True(WaitFor(() => phone.Socket.Count > 0));
            // Only the second payload arrives; the failed one is not delivered later.
            Assert.Equal(new byte[] { 3, 4 }, Assert.Single(phone.Socket).E.PacketObject);
            b.Device.Run(b.NB.CancelDiscovery);
        });

        [Fact]
        public void AnUnknownPeerIsListedUntilItIsNamed() => OnPhone(phone =>
        {
            phone.Listen();
            // c is a bare Device with no NearBy, so it calls its Nearby layer directly.
            var c = new Device("nameless");
            var a = Device.Default.Nearby.LocalEndpointId;

            // A peer that asks for a connection without a name.
            c.Run(() => c.Nearby.RequestConnectionAsync("", a, new GNB.ClientLifecycleCallback(c.Nearby, null, null)));

            // A request with an empty name makes the phone list c's endpoint as unknown.
            Assert.True(WaitFor(() => phone.NB.GetUnknownNBConnection().Contains(c.Nearby.LocalEndpointId)));
            phone.NB.UpdateNBConnection(UserB, c.Nearby.LocalEndpointId);
            // Naming the endpoint with UserB removes it from the unknown list.
            Assert.Empty(phone.NB.GetUnknownNBConnection());
        });

        [Fact]
        public void GuardsAnswerFalseBeforeListeningAndStartServerForwardsToListening() => OnPhone(phone =>
        {
            Assert.False(phone.NB.IsLEScanning);
            Assert.False(phone.NB.IsSyncFileServerConnected);
            // Before listening, these guards answer false without connecting.
            Assert.False(phone.NB.ConnectBTStreamServer("02:00:00:00:00:01").Result);

            // StartServer returns a task that leads to advertising, and StopServer ends it.
            phone.NB.StartServer(UserA).Wait();
            Assert.True(WaitFor(() => phone.NB.IsAdvertised));
            phone.NB.StopServer();
            Assert.True(WaitFor(() => !phone.NB.IsAdvertised));
        });
    }
}
