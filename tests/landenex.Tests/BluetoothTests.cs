/*
 * Runs NearBy Bluetooth classic traffic between the launched phone (side A) and a second Device
 * running its own NearBy (side B, sometimes a third side C). Each Side starts its NearBy inside
 * its device's Run and records every server, packet, file-sync and stream event into locked lists.
 * Tests poll those lists with WaitFor, and Done bounds each async call. WithPeer builds both
 * sides, runs the test body, then stops B, then A, then the activity. Frame builds the file-sync
 * wire format that the receiving side is expected to parse back into index, count and data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Device = Android.Host.Device;
using EvleNia;
using EvleNia.android;
using Xamarin.Forms;
using Xunit;

namespace landenex.Tests
{
    // Bluetooth classic between the phone (the program, started by the launcher) and a peer device "B"
    // running its own NearBy: packets, file sync and voice stream over the stand-in air.
    public class BluetoothTests
    {
        // Each open link's read blocks a pool thread, as Android's socket streams do; threads are kept
        // ready so that the waits below measure the code rather than the pool's slow thread injection.
        static BluetoothTests() => ThreadPool.SetMinThreads(32, 32);

        static bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(20))
                if (condition()) return true;
            // One last check after the deadline means a condition that became true during the
            // final 20 ms sleep still counts.
            return condition();
        }

        // A call's result, failing (not hanging) when it does not finish.
        static T Done<T>(System.Threading.Tasks.Task<T> task)
        {
            // Fifteen seconds is the longest any single NearBy call may take; a hang turns into a
            // failed assertion.
            Assert.True(task.Wait(15000), "the call did not finish");
            return task.Result;
        }

        // One device's NearBy with what its handlers received.
        sealed class Side
        {
            public Device Device;
            public INearBy NearBy;
            public readonly List<ServerEventArgs> Server = new List<ServerEventArgs>();
            public readonly List<SocketEventArgs> Packets = new List<SocketEventArgs>();
            public readonly List<SyncFileEventArgs> Files = new List<SyncFileEventArgs>();
            public readonly List<StreamEventArgs> Stream = new List<StreamEventArgs>();
            public string Address => Device.BluetoothAddress;

            public Side(Device device, INearBy nearby, string userid)
            {
                Device = device;
                NearBy = nearby;
                device.Run(() =>
                {
                    // The handlers lock their own lists because events come from reader threads;
                    // Got takes the same locks.
                    nearby.Initialize((s, e) => { lock (Server) Server.Add(e); }, (s, e) => { lock (Packets) Packets.Add(e); });
                    nearby.OnSyncFileEvent += (s, e) => { lock (Files) Files.Add(e); };
                    nearby.OnStreamReceived += (s, e) => { lock (Stream) Stream.Add(e); };
                    nearby.StartListening(userid);
                });
                // The constructor returns only once the side is advertised, so a test can connect
                // to it at once.
                Assert.True(WaitFor(() => nearby.IsAdvertised));
            }

            public void Stop()
            {
                Device.Run(() => NearBy.StopListening());
                // Stopping ends by turning Bluetooth off, then the servers stop; the next start waits for it.
                Assert.True(WaitFor(() => !NearBy.IsAdvertised && !Device.BluetoothAdapter.IsEnabled));
                Thread.Sleep(100);
            }

            public T[] Got<T>(List<T> list) { lock (list) return list.ToArray(); }
        }

        // Runs the test with the launched phone and a started peer, and takes both down after.
        static void WithPeer(Action<Side, Side> test)
        {
            var phone = Device.Default;
            var activity = Launcher.Program.Start(phone, _ => { });
            Side a = null, b = null;
            try
            {
                // The phone uses the INearBy registered by the launched app, while the peer builds
                // its NearBy inside its own device's Run.
                a = new Side(phone, DependencyService.Get<INearBy>(), "phone");
                var peer = new Device("B");
                b = new Side(peer, peer.Run(() => new NearBy()), "peer");
                test(a, b);
            }
            finally
            {
                // Stopping in reverse order. The null checks cover a Side constructor that failed
                // partway.
                b?.Stop();
                a?.Stop();
                Launcher.Program.Stop(phone, activity, _ => { });
            }
        }

        // A file sync frame: [type u8][index i64][count i32][length i32][data].
        static byte[] Frame(byte type, long index, int count, byte[] data)
        {
            // The header is 17 bytes: 1 type, 8 index, 4 count and 4 length, so 100 data bytes
            // make a 117-byte frame. BitConverter writes the numbers in the machine's byte order.
            var frame = new byte[17 + data.Length];
            frame[0] = type;
            BitConverter.GetBytes(index).CopyTo(frame, 1);
            BitConverter.GetBytes(count).CopyTo(frame, 9);
            BitConverter.GetBytes(data.Length).CopyTo(frame, 13);
            data.CopyTo(frame, 17);
            return frame;
        }

        /// <summary>
        /// The bytes are seed, seed+1, … and wrap past 255, so different seeds give distinguishable
        /// contents.
        /// </summary>
        static byte[] Bytes(int length, int seed) => Enumerable.Range(seed, length).Select(i => (byte)i).ToArray();

        // 16-bit PCM samples, all of the given value.
        static byte[] Pcm(short value) => Enumerable.Range(0, Xing.AudioStreamPacketSize / 2).SelectMany(_ => BitConverter.GetBytes(value)).ToArray();

        [Fact]
        public void PacketsReachThePeersSocketServer()
        {
            WithPeer((a, b) =>
            {
                var first = Bytes(1500, 1);
                Assert.True(Done(a.NearBy.WriteBTSocketAsync(b.Address, PT.MSG, first)));
                Assert.True(Done(a.NearBy.WriteBTFileAsync(b.Address, PT.MSG, Bytes(10, 7))));

                Assert.True(WaitFor(() => b.Got(b.Packets).Length == 2));
                var got = b.Got(b.Packets);
                // Both write paths arrive as MSG packets. SenderIP holds the phone's Bluetooth
                // address and SenderPort is -1.
                Assert.All(got, p => Assert.Equal((a.Address, -1, PT.MSG), (p.SenderIP, p.SenderPort, p.TypeOfEvent)));
                Assert.Equal(first, got[0].PacketObject);
                Assert.Equal(Bytes(10, 7), got[1].PacketObject);
            });
        }

        [Fact]
        public void BrokenLinkIsRetriedOnceOnAFreshSocket()
        {
            WithPeer((a, b) =>
            {
                Assert.True(Done(a.NearBy.WriteBTSocketAsync(b.Address, PT.MSG, Bytes(4, 1))));
                Assert.True(WaitFor(() => b.Got(b.Packets).Length == 1));

                // The peer restarts its servers: the phone's link to it is dead.
                b.Stop();
                b.Device.Run(() => b.NearBy.StartListening("peer"));
                Assert.True(WaitFor(() => b.NearBy.IsAdvertised));

                // The old socket died when B restarted. This write must still succeed, so the send
                // has to reopen a socket and try again.
                Assert.True(Done(a.NearBy.WriteBTSocketAsync(b.Address, PT.MSG, Bytes(4, 9))));
                Assert.True(WaitFor(() => b.Got(b.Packets).Length == 2));
                Assert.Equal(Bytes(4, 9), b.Got(b.Packets)[1].PacketObject);
            });
        }

        [Fact]
        public void FileSyncDeliversEachPacketUntilTheSenderLeaves()
        {
            WithPeer((a, b) =>
            {
                // B must be listening for the phone's address before the phone connects, or the
                // link is refused.
                b.Device.Run(() => b.NearBy.SyncFileServerListeningStart(a.Address, new Xing.SYNC_FILE_PARAMETER()));
                Assert.True(Done(a.NearBy.ConnectBTFileAsync(b.Address)));
                Assert.True(a.NearBy.IsSyncFileServerConnected);

                // The writes get the time a loaded machine may need (the defaults are 100 and 20 ms).

                Assert.True(Done(a.NearBy.SyncFileClientWriteAsync(Frame(1, 0, 2, Bytes(100, 3)), 1000)));
                // WriteBTFileAsync without an address goes over the file link just opened to B.
                Assert.True(Done(a.NearBy.WriteBTFileAsync(Frame(1, 1, 2, Bytes(50, 5)), 1000)));
                Assert.True(WaitFor(() => b.Got(b.Files).Count(f => f.TypeOfEvent == SyncFileEventTypes.Receive) == 2));
                var got = b.Got(b.Files).Where(f => f.TypeOfEvent == SyncFileEventTypes.Receive).ToArray();
                Assert.All(got, f => Assert.Equal((a.Address, (SyncFilePacketType)1, 2), (f.Address, f.Packet.Type, f.Packet.Count)));
                // The indexes come back as 0 then 1, so frames are delivered in the order they
                // were written.
                Assert.Equal(new long[] { 0, 1 }, got.Select(f => f.Packet.Index));
                Assert.Equal(Bytes(100, 3), got[0].Packet.Data);
                Assert.Equal(Bytes(50, 5), got[1].Packet.Data);
                // Connecting probed the peer's socket service, not its file server.
                Assert.DoesNotContain(b.Got(b.Files), f => f.TypeOfEvent == SyncFileEventTypes.ConnectionLost);

                int before = b.Got(b.Files).Length;
                a.NearBy.SyncFileClientDisconnect(b.Address);
                Assert.False(a.NearBy.IsSyncFileServerConnected);
                // Only events after the disconnect are searched, so the ConnectionLost must come
                // from this disconnect and name the phone.
                Assert.True(WaitFor(() => b.Got(b.Files).Skip(before).Any(f => f.TypeOfEvent == SyncFileEventTypes.ConnectionLost && f.Address == a.Address)));
            });
        }

        [Fact]
        public void FilePacketLargerThanOneReadArrivesWhole()
        {
            WithPeer((a, b) =>
            {
                var parameter = new Xing.SYNC_FILE_PARAMETER();
                b.Device.Run(() => b.NearBy.SyncFileServerListeningStart(a.Address, parameter));
                Assert.True(Done(a.NearBy.SyncFileClientConnect(b.Address)));

                var data = Bytes(4100, 0);
                // 4100 bytes go in one frame and must come back as one Receive event with all the
                // data.
                Assert.True(Done(a.NearBy.SyncFileClientWriteAsync(Frame(1, 7, 1, data), 1000)));
                Assert.True(WaitFor(() => b.Got(b.Files).Any(f => f.TypeOfEvent == SyncFileEventTypes.Receive)));
                Assert.Equal(data, b.Got(b.Files).First(f => f.TypeOfEvent == SyncFileEventTypes.Receive).Packet.Data);

                // A frame whose header arrives in two parts.
                var frame = Frame(1, 8, 1, Bytes(20, 1));
                // The first 5 bytes are the type and half of the index. The receiver has to keep
                // this partial header and finish it when the rest arrives 200 ms later.
                Assert.True(Done(a.NearBy.SyncFileClientWriteAsync(frame.Take(5).ToArray(), 1000)));
                Thread.Sleep(200);
                Assert.True(Done(a.NearBy.SyncFileClientWriteAsync(frame.Skip(5).ToArray(), 1000)));
                Assert.True(WaitFor(() => b.Got(b.Files).Count(f => f.TypeOfEvent == SyncFileEventTypes.Receive) == 2));
                Assert.Equal(Bytes(20, 1), b.Got(b.Files).Last(f => f.TypeOfEvent == SyncFileEventTypes.Receive).Packet.Data);

                // A header whose rest comes after the read timeout: the sender is reported lost.
                parameter.PACKET_TIMEOUT = 100;
                Assert.True(Done(a.NearBy.SyncFileClientWriteAsync(Frame(1, 9, 1, Bytes(8, 2)), 1000)));
                Assert.True(WaitFor(() => b.Got(b.Files).Count(f => f.TypeOfEvent == SyncFileEventTypes.Receive) == 3));
                // The 500 ms pause is well past the 100 ms timeout, so the half header sent next
                // never gets its rest in time.
                Thread.Sleep(500);
                Assert.True(Done(a.NearBy.SyncFileClientWriteAsync(frame.Take(5).ToArray(), 1000)));
                Assert.True(WaitFor(() => b.Got(b.Files).Any(f => f.TypeOfEvent == SyncFileEventTypes.ConnectionLost && f.Address == a.Address)));
            });
        }

        [Fact]
        public void FileLinksCloseWhereAskedAndWhereNotListened()
        {
            WithPeer((a, b) =>
            {
                var device = new Device("C");
                var c = new Side(device, device.Run(() => new NearBy()), "third");
                try
                {
                    // C does not listen for the phone: it closes the link, so writes to it fail.
                    Assert.True(Done(a.NearBy.ConnectBTFileAsync(c.Address)));
                    // C's close reaches the phone after the connect succeeds, so writes are
                    // retried until one reports failure.
                    Assert.True(WaitFor(() => !Done(a.NearBy.SyncFileClientWriteAsync(Frame(1, 0, 1, Bytes(8, 0)), 1000))));

                    // Disconnecting C leaves the link to B, the current one, up.
                    b.Device.Run(() => b.NearBy.SyncFileServerListeningStart(a.Address, new Xing.SYNC_FILE_PARAMETER()));
                    Assert.True(Done(a.NearBy.ConnectBTFileAsync(b.Address)));
                    // C is no longer the current link, so disconnecting it must leave the link to
                    // B up and writable.
                    a.NearBy.SyncFileClientDisconnect(c.Address);
                    Assert.True(a.NearBy.IsSyncFileServerConnected);
                    Assert.True(Done(a.NearBy.SyncFileClientWriteAsync(Frame(1, 0, 1, Bytes(8, 2)), 1000)));
                    Assert.True(WaitFor(() => b.Got(b.Files).Any(f => f.TypeOfEvent == SyncFileEventTypes.Receive)));
                    Assert.DoesNotContain(b.Got(b.Files), f => f.TypeOfEvent == SyncFileEventTypes.ConnectionLost);
                }
                finally
                {
                    c.Stop();
                }
            });
        }

        // A Nearby peer seen without a user id yet is kept by the daily clean-up until its validation has failed 3 times.
        [Fact]
        public void NearbyPeerWithoutUserIdOutlivesTheCleanUp()
        {
            // A Server built with null for all four arguments, so only its own connection
            // bookkeeping is exercised.
            var server = new NearBy.Server(null, null, null, null);
            server.UpdateConnection("", "endpoint", true);
            // RetrieveLastActiveToday runs the clean-up, which must keep the endpoint that has no
            // user id.
            server.RetrieveLastActiveToday().Wait();
            Assert.Equal(new[] { "endpoint" }, server.GetUnknownConnection());
        }

        [Fact]
        public void FileWriteBeforeAnyConnectReturnsFalse()
        {
            var phone = Device.Default;
            var activity = Launcher.Program.Start(phone, _ => { });
            var a = new Side(phone, DependencyService.Get<INearBy>(), "phone");
            try
            {
                Assert.False(a.NearBy.IsSyncFileServerConnected);
                // With no file link ever opened, both write paths must return false, using the
                // default timeouts.
                Assert.False(Done(a.NearBy.SyncFileClientWriteAsync(Frame(1, 0, 1, Bytes(8, 0)))));
                Assert.False(Done(a.NearBy.WriteBTFileAsync(Frame(1, 0, 1, Bytes(8, 0)))));
            }
            finally
            {
                a.Stop();
                Launcher.Program.Stop(phone, activity, _ => { });
            }
        }

        [Fact]
        public void VoiceStreamReachesTheListeningPeer()
        {
            WithPeer((a, b) =>
            {
                b.Device.Run(() => b.NearBy.VoipBTStreamStartListening("phone", a.Address));
                Assert.True(Done(a.NearBy.ConnectBTStreamAsync(b.Address)));

                var voice = Bytes(Xing.AudioStreamPacketSize, 11);
                // Wait is used rather than Done because the result is not asserted; the received
                // event is checked instead.
                a.NearBy.WriteBTStreamAsync(b.Address, voice).Wait(15000);
                Assert.True(WaitFor(() => b.Got(b.Stream).Length == 1));
                var got = b.Got(b.Stream)[0];
                Assert.Equal((a.Address, StreamEventTypes.DATAAVAILABLE, voice.Length), (got.Address, got.TypeOfEvent, got.Length));
                // The delivered Packet buffer may be longer than the data, so only its first
                // Length bytes are compared.
                Assert.Equal(voice, got.Packet.Take(got.Length));
                Assert.True(WaitFor(() => b.Got(b.Server).Any(e => e.EventType == ServerEventTypes.STREAMSERVER_STREAMING && e.BTID == a.Address)));

                a.NearBy.DisconnectBTStreamServer(b.Address);
                b.Device.Run(() => b.NearBy.VoipBTStreamStopListening());
                // After the disconnect and B's stop, this write may fail, so its outcome is
                // ignored; what matters is that B gets no second stream event.
                a.NearBy.WriteBTStreamAsync(b.Address, voice).Wait(15000);
                Thread.Sleep(200);
                Assert.Single(b.Got(b.Stream));
            });
        }

        [Fact]
        public void StreamVolumeScalesSamplesAndMuteSilencesThem()
        {
            WithPeer((a, b) =>
            {
                b.Device.Run(() => b.NearBy.VoipBTStreamStartListening("phone", a.Address));
                Assert.True(Done(a.NearBy.ConnectBTStreamServer(b.Address)));

                // The volume applies on the receiving side: every sample of 1000 must arrive as
                // 500.
                b.NearBy.SetVoipBTStreamVolume(0.5f);
                a.NearBy.WriteBTStreamAsync(b.Address, Pcm(1000)).Wait(15000);
                Assert.True(WaitFor(() => b.Got(b.Stream).Length == 1));
                Assert.Equal(Pcm(500), b.Got(b.Stream)[0].Packet);

                // Muted, every sample of -1000 must arrive as 0 rather than a scaled value.
                b.NearBy.SetVoipBTStreamMute(true);
                a.NearBy.WriteBTStreamAsync(b.Address, Pcm(-1000)).Wait(15000);
                Assert.True(WaitFor(() => b.Got(b.Stream).Length == 2));
                Assert.Equal(Pcm(0), b.Got(b.Stream)[1].Packet);
            });
        }
    }
}
