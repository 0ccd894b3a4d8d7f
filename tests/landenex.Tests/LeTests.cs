/*
 * Runs the Bluetooth LE side of INearBy on simulated devices. A single Phone fixture starts the
 * app's activity on Device.Default and keeps the phone's INearBy listening for the whole class.
 * Each test then creates peers running their own NearBy, or plain advertisers, and drives scans,
 * packets, streams and verification from the phone. Adapter events reported to the phone collect
 * in the static Phone.Told list, which Told and ScanFor search by LE address. Asynchronous
 * outcomes are checked by polling with Wait instead of callbacks, so each check allows a few
 * seconds for delivery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth.LE;
using Android.Host;
using Android.OS;
using EvleNia;
using EvleNia.android;
using Xamarin.Forms;
using Xamarin.Forms.Xml;
using Xunit;
using Device = Android.Host.Device;

namespace landenex.Tests
{
    // Issue 7: the LE side of INearBy between the phone (the app, started as Android does, listening through INearBy)
    // and peer devices that run NearBy themselves or only advertise.
    public class LeTests : IClassFixture<LeTests.Phone>
    {
        /// <summary>
        /// xUnit builds one instance for the class and disposes it after the last test. Startup,
        /// initialization and listening therefore happen once, and every test shares that listening
        /// state.
        /// </summary>
        public sealed class Phone : IDisposable
        {
            /// <summary>
            /// Static, so the static helpers can search it. Every access locks the list because the
            /// server-event callback adds to it from another thread. It grows for the fixture's
            /// lifetime; only RescanReportsAKnownPeerAgain clears it.
            /// </summary>
            public static readonly List<ServerEventArgs> Told = new List<ServerEventArgs>();
            readonly landenex.Droid.MainActivity activity;

            public Phone()
            {
                // Order matters here: the activity starts first, then Initialize, then
                // StartListening. Of the two callbacks, the first records server events and the
                // second ignores socket events.
                activity = Launcher.Program.Start(Device.Default, _ => { });
                NB.Initialize((s, e) => { lock (Told) Told.Add(e); }, (s, e) => { });
                NB.StartListening(ClientDB.EvleNia_UserID);
                // Listening begins asynchronously. If advertising has not started within five
                // seconds, the constructor fails, and with it every test in the class.
                Assert.True(Wait(() => NB.IsAdvertised), "the phone listens");
            }

            public void Dispose()
            {
                // Teardown reverses startup: listening stops and the phone waits until it no
                // longer advertises, then pauses briefly before the activity is stopped.
                NB.StopListening();
                Assert.True(Wait(() => !NB.IsAdvertised));
                Thread.Sleep(300);
                Launcher.Program.Stop(Device.Default, activity, _ => { });
            }
        }

        // A device running its own NearBy, listening under its own user id until disposed.
        sealed class Peer : IDisposable
        {
            public readonly Device Device;
            public readonly INearBy NB;
            /// <summary>
            /// A fresh random id from NewUserID, so separate peers listen under different ids.
            /// </summary>
            public readonly string UserID = NewUserID();
            /// <summary>
            /// Both lists are filled by the peer's callbacks under locks; tests read them without
            /// locking.
            /// </summary>
            public readonly List<SocketEventArgs> Packets = new List<SocketEventArgs>();
            public readonly List<StreamEventArgs> Streams = new List<StreamEventArgs>();

            public Peer(string name)
            {
                Device = new Device(name);
                // NearBy is built and started inside Device.Run so that it runs on the peer's
                // device, not the phone. Run hands back the lambda's result, which becomes this
                // peer's NB.
                NB = Device.Run(() =>
                {
                    var n = new NearBy();
                    n.Initialize((s, e) => { }, (s, e) => { lock (Packets) Packets.Add(e); });
                    n.OnStreamReceived += (s, e) => { lock (Streams) Streams.Add(e); };
                    n.StartListening(UserID);
                    return n;
                });
                Assert.True(Wait(() => NB.IsAdvertised), "the peer listens");
            }

            /// <summary>
            /// The address the phone scans for, connects to and writes to.
            /// </summary>
            public string Address => Device.BluetoothAddress;

            public void Dispose()
            {
                Device.Run(() => NB.StopListening());
                // Unlike the fixture's teardown, the result of this wait is not asserted.
                Wait(() => !NB.IsAdvertised);
            }
        }

        /// <summary>
        /// Resolved through DependencyService on every access rather than stored.
        /// </summary>
        static INearBy NB => DependencyService.Get<INearBy>();

        /// <summary>
        /// "01" plus the hex of the first 7 bytes of a random GUID: 2 + 14 = 16 characters.
        /// </summary>
        static string NewUserID() => "01" + Convert.ToHexString(Guid.NewGuid().ToByteArray(), 0, 7);

        /// <summary>
        /// Polls every 20 ms until the condition holds or ms milliseconds pass (5000 by default).
        /// The condition is always evaluated at least once. A timeout returns false instead of
        /// throwing, so callers choose whether to assert.
        /// </summary>
        static bool Wait(Func<bool> condition, int ms = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        static ServerEventArgs Told(string address)
        {
            // Takes the first event from the adapter source whose LEID matches the address, or
            // null. Events from other sources are skipped.
            lock (Phone.Told) return Phone.Told.FirstOrDefault(e => e.EventSource == ServerEventSource.Adapter && e.LEID == address);
        }

        // The phone scans until it is told about the address.
        static ServerEventArgs ScanFor(string address)
        {
            NB.StartLEScanning();
            Assert.True(NB.IsLEScanning);
            // The timeout is not asserted. If nothing arrives, the final lookup returns null and
            // the caller's check on told?.EventType fails instead.
            Wait(() => Told(address) != null);
            NB.StopLEScanning();
            return Told(address);
        }

        // The phone's Bluetooth runs a classic discovery and learns the names of the devices around.
        static void LearnNames()
        {
            var adapter = Device.Default.BluetoothAdapter;
            // Waits for any earlier discovery to finish before starting, because StartDiscovery's
            // result is asserted.
            Assert.True(Wait(() => !adapter.IsDiscovering) && adapter.StartDiscovery());
            // Blocks until this discovery ends, so the names are known before the caller scans.
            Assert.True(Wait(() => !adapter.IsDiscovering));
        }

        // A device that does not run the app, advertising its name and the given services.
        static Device Advertiser(string name, params string[] uuids)
        {
            var device = new Device(name);
            var data = new AdvertiseData.Builder().SetIncludeDeviceName(true);
            // Only the device name and the listed service UUIDs go into the advert; this device
            // runs no NearBy.
            foreach (var uuid in uuids) data.AddServiceUuid(ParcelUuid.FromString(uuid));
            device.BluetoothAdapter.BluetoothLeAdvertiser.StartAdvertising(new AdvertiseSettings.Builder().Build(), data.Build(), new AdvertiseCallback());
            return device;
        }

        [Fact]
        public void ScanTellsTheUserIDInThePeersName()
        {
            using var a = new Peer("A");
            // The peer's Bluetooth name is set to its user id, so the name learnt by classic
            // discovery carries that id.
            a.Device.BluetoothName = a.UserID;
            // A's advert carries only the app's service; the phone knows A's name from a classic discovery.
            LearnNames();

            var told = ScanFor(a.Address);

            Assert.Equal(ServerEventTypes.OnNearby_UserID, told?.EventType);
            Assert.Equal(a.UserID, told.UserID);
        }

        [Fact]
        public void LeCallsBeforeListeningAreSkipped()
        {
            new Device("B").Run(() =>
            {
                var nb = new NearBy();
                nb.Initialize((s, e) => { }, (s, e) => { });
                nb.StartLEScanning();
                Assert.False(nb.IsLEScanning);
            });
        }

        [Fact]
        public void ScanTellsTheUserIDInTheServiceUuid()
        {
            var userid = NewUserID();
            // The 16-character id is cut into 8, 4 and 4 characters to form the first three UUID
            // groups; the remaining groups are fixed.
            var c = Advertiser("EvleNia", $"{userid[..8]}-{userid[8..12]}-{userid[12..]}-9A47-3C61F0B2D8E5");

            var told = ScanFor(c.BluetoothAddress);

            Assert.Equal(ServerEventTypes.OnNearby_UserID, told?.EventType);
            Assert.Equal(userid, told.UserID);
        }

        [Fact]
        public void ScanReadsTheLocalNameFromTheRawRecord()
        {
            var userid = NewUserID();
            var c = new Device("Speaker");
            LearnNames();
            // Renamed since the phone learnt "Speaker": only the advert's record carries the new name.
            c.BluetoothName = userid;
            // Advertising starts only after the rename, so the advert carries the new name.
            c.BluetoothAdapter.BluetoothLeAdvertiser.StartAdvertising(new AdvertiseSettings.Builder().Build(), new AdvertiseData.Builder().SetIncludeDeviceName(true).Build(), new AdvertiseCallback());

            var told = ScanFor(c.BluetoothAddress);

            Assert.Equal(ServerEventTypes.OnNearby_UserID, told?.EventType);
            Assert.Equal(userid, told.UserID);
        }

        [Fact]
        public void ScanNamesAnUnknownAdvertiserByItsMac()
        {
            var c = Advertiser("Speaker");

            var told = ScanFor(c.BluetoothAddress);

            Assert.Equal(ServerEventTypes.OnNearby_UserID, told?.EventType);
            // An advertiser unknown to the app is expected under the id that Xing.MACIDToUserID
            // derives from its MAC, keeping its advertised name.
            Assert.Equal(Xing.MACIDToUserID(c.BluetoothAddress, CLIENT_TYPE.MOBILEI), told.UserID);
            Assert.Equal("Speaker", told.UserName);
        }

        [Fact]
        public async Task RescanReportsAKnownPeerAgain()
        {
            var c = Advertiser("Speaker");
            Assert.NotNull(ScanFor(c.BluetoothAddress));
            NB.StartLEScanning();
            try
            {
                Thread.Sleep(100);
                // Events are cleared after the scan has started, so any event found afterwards
                // comes from ReScanAsync and not from the ScanFor above.
                lock (Phone.Told) Phone.Told.Clear();
                await NB.ReScanAsync();
                Assert.True(Wait(() => Told(c.BluetoothAddress) != null));
            }
            finally
            {
                NB.StopLEScanning();
            }
        }

        [Fact]
        public void OpportunisticScanOnApi33RunsInTheAlternateMode()
        {
            // Runs only where the simulated phone reports API 33.
            Assert.Equal(BuildVersionCodes.Tiramisu, Build.VERSION.SdkInt);
            NB.StopLEScanning();
            // Ends any scan still running so that the count afterwards reflects only the
            // opportunistic start.
            Assert.True(Wait(() => Device.Default.BluetoothAdapter.RunningScans.Count == 0));
            NB.StartLEOpportunisticScanning();
            try
            {
                Assert.True(Wait(() => Device.Default.BluetoothAdapter.RunningScans.Count == 1));
                // The opportunistic start is expected to run as a single balanced-mode scan.
                Assert.Equal(ScanMode.Balanced, Device.Default.BluetoothAdapter.RunningScans[0].ScanMode);
            }
            finally
            {
                NB.StopLEScanning();
            }
        }

        [Fact]
        public void TwoStartsQueuedBehindTheMainThreadRunOneScanThatStops()
        {
            var starts = new Thread[2];
            // Both threads are started while the main thread is held by the 300 ms sleep, so both
            // StartLEScanning calls wait on it together. They are joined after the block returns.
            Device.Default.RunOnMainThread(() =>
            {
                for (int i = 0; i < starts.Length; i++) (starts[i] = new Thread(NB.StartLEScanning)).Start();
                Thread.Sleep(300);
            });
            foreach (var start in starts) start.Join();
            // Read before stopping: the two queued starts must have produced one running scan, and
            // that scan must end after a single StopLEScanning.
            var running = Device.Default.BluetoothAdapter.RunningScans.Count;

            NB.StopLEScanning();

            Assert.Equal(1, running);
            Assert.True(Wait(() => Device.Default.BluetoothAdapter.RunningScans.Count == 0));
        }

        [Fact]
        public void ScannedPeerIsKeptWhenTheNextScanStarts()
        {
            var c = Advertiser("Speaker");
            Assert.NotNull(ScanFor(c.BluetoothAddress));
            // With the advertiser disabled, a new scan start and stop must not drop its verified
            // state.
            c.BluetoothAdapter.Disable(); // out of range now

            NB.StartLEScanning();
            NB.StopLEScanning();

            Assert.True(NB.LeIsVerified(c.BluetoothAddress));
        }

        [Fact]
        public async Task PacketLargerThanTheMtuReachesThePeerOnce()
        {
            using var a = new Peer("A");
            // 500 bytes with values 0..255 followed by 0..243.
            var payload = Enumerable.Range(0, 500).Select(i => (byte)i).ToArray();

            Assert.True(await NB.ConnectSocket(a.Address));
            Assert.True(await NB.WriteLEPacketAsync(a.Address, PT.MSG, payload));

            Thread.Sleep(200);
            // Single checks that the payload arrived as one packet, delivered once and whole.
            var packet = Assert.Single(a.Packets);
            Assert.Equal(Device.Default.BluetoothAddress, packet.SenderIP);
            Assert.Equal(PT.MSG, packet.TypeOfEvent);
            Assert.Equal(payload, packet.PacketObject);
            Assert.True(await NB.DisconnectSocket(a.Address));
        }

        [Fact]
        public async Task LinkDroppedByThePeerIsOpenedAnew()
        {
            using var a = new Peer("A");
            Assert.True(await NB.ConnectSocket(a.Address));
            // The peer stops and restarts listening, which drops the phone's link; the later write
            // must open a new one.
            a.Device.Run(() => a.NB.StopListening());
            Assert.True(Wait(() => !a.NB.IsAdvertised));
            a.Device.Run(() => a.NB.StartListening(a.UserID));
            Assert.True(Wait(() => a.NB.IsAdvertised));

            Assert.True(await NB.WriteLEPacketAsync(a.Address, PT.MSG, new byte[] { 7 }));
            Assert.True(Wait(() => a.Packets.Count == 1));
        }

        [Fact]
        public async Task ReadAnswersThePeersUserID()
        {
            using var a = new Peer("A");

            // The value read back from the peer is its user id as ASCII bytes; null fails the
            // comparison.
            var value = await NB.GetSocket(a.Address);

            Assert.Equal(a.UserID, value == null ? null : Encoding.ASCII.GetString(value));
            Assert.True(await NB.ReadSocket(a.Address));
        }

        [Fact]
        public async Task StreamGoesOverTheDataCharacteristic()
        {
            using var a = new Peer("A");
            var bytes = new byte[] { 1, 2, 3, 4, 5 };

            Assert.True(await NB.ConnectLEStreamServer(a.Address));
            Assert.True(await NB.WriteLEStreamAsync(bytes));

            Assert.True(Wait(() => a.Streams.Count > 0));
            Assert.Equal(StreamEventTypes.DataOnReceive, a.Streams[0].TypeOfEvent);
            Assert.Equal(Device.Default.BluetoothAddress, a.Streams[0].Address);
            Assert.Equal(bytes, a.Streams[0].Packet);

            // Once the stream server is disconnected, the second write must not reach the peer, so
            // only the first stream event remains.
            NB.DisconnectLEStreamServer();
            await NB.WriteLEStreamAsync(bytes);
            Thread.Sleep(200);
            Assert.Single(a.Streams);
        }

        [Fact]
        public void VerifyFindsTheAppOnAPeer()
        {
            using var a = new Peer("A");
            // The peer is registered under the placeholder app user id and starts unverified.
            NB.UpdateLEConnection(Xing.FailSafe.EvleNiaAppUser.UserID, a.Address);
            Assert.False(NB.LeIsVerified(a.Address));

            NB.LeStartVerify(a.Address);

            Assert.True(Wait(() => NB.LeIsVerified(a.Address)));
            Assert.DoesNotContain(a.Address, NB.GetUnknownLEConnection());
        }

        [Fact]
        public void DeviceWithoutTheAppIsReportedUnknownUntilRemoved()
        {
            // A device with no NearBy: verification finishes, yet the address is listed as unknown
            // until RemoveLEConnection removes it.
            var c = new Device("C");
            NB.UpdateLEConnection(Xing.FailSafe.EvleNiaAppUser.UserID, c.BluetoothAddress);

            NB.LeStartVerify(c.BluetoothAddress);

            Assert.True(Wait(() => NB.GetUnknownLEConnection().Contains(c.BluetoothAddress)));
            Assert.True(NB.LeIsVerified(c.BluetoothAddress));
            NB.RemoveLEConnection(c.BluetoothAddress);
            Assert.DoesNotContain(c.BluetoothAddress, NB.GetUnknownLEConnection());
        }
    }
}
