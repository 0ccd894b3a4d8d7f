/*
 * Runs a Bluetooth RFCOMM stream endpoint. Start launches a thread that opens a listening socket
 * and accepts connections, and each accepted client gets its own reader that pulls packets, scales
 * them by the volume and raises them through the stream handler, but only while the client's
 * address equals the one given to StartListening. Incoming and outgoing sockets are kept in two
 * lists, each guarded by its own lock object and deduplicated by remote address. KeepAlive is the
 * flag every loop checks, so Stop clears it before closing sockets. Outgoing audio goes through
 * WriteStream to CurrentSocket, and failures are reported through the server handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.Bluetooth;
using Java.Util;
using System.Threading;

namespace EvleNia.android
{
    public partial class NearBy
    {
        public partial class BtStreamServer : Java.Lang.Object, IDisposable
        {
            /// <summary>
            /// Adapter supplied by the caller; the server only uses it to open the listening socket
            /// in ServerThreadLoop.
            /// </summary>
            private BluetoothAdapter Adapter;
            private Thread ServerThread;
            /// <summary>
            /// Set on the server thread once listening starts, and closed by Stop or by the loop's
            /// finally block.
            /// </summary>
            private BluetoothServerSocket ServerSocket { get; set; }
            /// <summary>
            /// Service UUID built from Xing.BTCID; a connecting peer has to use the same UUID to
            /// reach this listener.
            /// </summary>
            private Java.Util.UUID BTCID = UUID.FromString(Xing.BTCID);

            /// <summary>
            /// Both handlers are cleared by Dispose, which is why every raise uses the
            /// null-conditional invoke.
            /// </summary>
            private EventHandler<ServerEventArgs> OnServerEventRedirect;
            private EventHandler<StreamEventArgs> OnStreamEventRedirect;

            /// <summary>
            /// Both start at the pooled value that StopListening also restores; CurrentAddress acts
            /// as the filter for which client's data gets forwarded.
            /// </summary>
            private string CurrentUserID { get; set; } = Strings.StringPool.GetString39();
            private string CurrentAddress { get; set; } = Strings.StringPool.GetString39();

            /// <summary>
            /// Separate lock objects for the two lists, so incoming reader threads and outgoing
            /// writes do not block each other.
            /// </summary>
            private object oIncomingSockets = new object();
            private List<BluetoothSocket> IncomingSockets = new List<BluetoothSocket>();

            private object oOutgoingSockets = new object();
            private List<BluetoothSocket> OutgoingSockets = new List<BluetoothSocket>();

            /// <summary>
            /// Read by the accept loop and by every reader loop; setting it false lets them leave
            /// after their current blocking call ends.
            /// </summary>
            private bool KeepAlive { get; set; } = false;
            private bool IsStarted = false;
            /// <summary>
            /// The socket WriteStream writes to; CancelBTConnect clears it, after which writes are
            /// skipped.
            /// </summary>
            private BluetoothSocket CurrentSocket = null;
            /// <summary>
            /// Counts write failures that were reported; it is capped at 3 in WriteStream.
            /// </summary>
            private int CurrentSocketFailNotificationCount = 0;

            /// <summary>
            /// Only stores the adapter and handlers; no socket or thread exists until Start.
            /// </summary>
            public BtStreamServer(BluetoothAdapter adapter, EventHandler<ServerEventArgs> onServerEventRedirect, EventHandler<StreamEventArgs> onStreamEventRedirect)
            {
                Adapter = adapter;
                OnServerEventRedirect = onServerEventRedirect;
                OnStreamEventRedirect = onStreamEventRedirect;
            }

            /// <summary>
            /// Detaches the handlers so later events go nowhere; it does not close sockets or end
            /// threads, which Stop does.
            /// </summary>
            public void Dispose()
            {
                OnServerEventRedirect = null;
                OnStreamEventRedirect = null;
            }

            #region Sockets

            private void AddIncomingSocket(BluetoothSocket socket)
            {

                // Any exception inside the lock is swallowed, so a socket whose RemoteDevice
                // cannot be read simply stays untracked.
                lock (oIncomingSockets)
                {
                    try
                    {
                        var temp = IncomingSockets.FirstOrDefault(m => m.RemoteDevice.Address == socket.RemoteDevice.Address);
                        // Only the first socket seen for an address is tracked; a second
                        // connection from the same device is not added, though its reader thread
                        // still runs and disposes it.
                        if (temp == null)
                            IncomingSockets.Add(socket);
                    }
                    catch
                    {
                    }
                }
            }

            private void RemoveIncomingSocket(string address = null)
            {
                lock (oIncomingSockets)
                {
                    try
                    {
                        // A null or empty address means remove everything, which Stop and
                        // StopListening rely on; each socket is closed before the list is cleared.
                        if (string.IsNullOrEmpty(address))
                        {
                            foreach (var item in IncomingSockets)
                            {
                                NearBy.Close(item);
                            }
                            IncomingSockets.Clear();
                        }
                        else
                        {
                            // Only the first match is closed and removed; nothing happens if the
                            // address is not in the list.
                            var temp = IncomingSockets.FirstOrDefault(m => m.RemoteDevice.Address == address);
                            if (temp != null)
                            {
                                NearBy.Close(temp);
                                IncomingSockets.Remove(temp);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("NEARBY: Error removing socket: " + ex.Message);
                    }
                }
            }

            private void AddOutgoingSocket(BluetoothSocket socket)
            {
                // Mirrors AddIncomingSocket: duplicates by address are not added and exceptions
                // are swallowed.
                lock (oOutgoingSockets)
                {
                    try
                    {
                        var temp = OutgoingSockets.FirstOrDefault(m => m.RemoteDevice.Address == socket.RemoteDevice.Address);
                        if (temp == null)
                            OutgoingSockets.Add(socket);
                    }
                    catch
                    {
                    }
                }
            }

            private BluetoothSocket GetOutgoingSocket(string address)
            {
                lock (oOutgoingSockets)
                {
                    try
                    {
                        // Returns null both when no socket matches and when the lookup throws.
                        return OutgoingSockets.FirstOrDefault(m => m.RemoteDevice.Address == address);
                    }
                    catch 
                    {
                        return null;
                    }
                }
            }

            private void RemoveOutgoingSocket(string address = null)
            {
                lock (oOutgoingSockets)
                {
                    try
                    {
                        // Same rules as RemoveIncomingSocket: empty address closes and clears all,
                        // otherwise the first match is closed and removed.
                        if (string.IsNullOrEmpty(address))
                        {
                            foreach (var item in OutgoingSockets)
                            {
                                NearBy.Close(item);
                            }
                            OutgoingSockets.Clear();
                        }
                        else
                        {
                            var temp = OutgoingSockets.FirstOrDefault(m => m.RemoteDevice.Address == address);
                            if (temp != null)
                            {
                                NearBy.Close(temp);
                                OutgoingSockets.Remove(temp);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("NEARBY: Error removing outgoing socket: " + ex.Message);
                    }
                }
            }

            #endregion

            public bool Start()
            {
                // A second call while started does nothing and returns false.
                if (IsStarted == false)
                {
                    IsStarted = true;
                    KeepAlive = true;
                    try
                    {
                        // Accept blocks, so listening runs on a dedicated thread rather than the
                        // caller's.
                        ServerThread = new Thread(new ThreadStart(ServerThreadLoop));
                        ServerThread.Name = Strings.StringPool.GetString146();
                        ServerThread.Start();
                        IsStarted = true;
                        return true;
                    }
                    catch (Exception)
                    {
                        // KeepAlive was set just above, so a failure to create or start the thread
                        // reports STREAMSERVER_STATUS false unless Stop ran in between.
                        if (KeepAlive)
                            OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.BT, EventType = ServerEventTypes.STREAMSERVER_STATUS, Value = false });
                    }
                }
                return false;
            }

            public void Stop()
            {
                // Flags are cleared before sockets are closed, so a loop woken by the closing sees
                // KeepAlive false and exits instead of retrying.
                if (IsStarted == true)
                {
                    IsStarted = false;
                    KeepAlive = false;
                    try
                    {
                        RemoveIncomingSocket();
                        RemoveOutgoingSocket();
                        // Closing the server socket makes a blocked Accept throw, which releases
                        // the server thread.
                        NearBy.Close(ServerSocket);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("NEARBY: Error stopping bluetooth: " + ex.Message);
                    }
                }
            }

            /// <summary>
            /// Only sets the filter; readers already running start forwarding packets from the
            /// matching address on their next read.
            /// </summary>
            public void StartListening(string userid, string address)
            {
                CurrentUserID = userid;
                CurrentAddress = address;
            }

            /// <summary>
            /// Clearing the address stops forwarding, and closing every incoming socket makes each
            /// reader's next read fail, ending its loop.
            /// </summary>
            public void StopListening()
            {
                CurrentUserID = Strings.StringPool.GetString39();
                CurrentAddress = Strings.StringPool.GetString39();
                RemoveIncomingSocket();
            }

            /// <summary>
            /// Runs on its own thread because Accept blocks. Accept errors are logged and the loop
            /// retries while KeepAlive holds. If opening the listener fails, STATUS false is raised
            /// and Start may be called again.
            /// </summary>
            private void ServerThreadLoop()
            {
                try
                {
                    // Opens an insecure RFCOMM listener registered under a pooled service name and
                    // BTCID; a throw here goes to the outer catch.
                    ServerSocket = Adapter.ListenUsingInsecureRfcommWithServiceRecord(Strings.StringPool.GetString147(), BTCID);

                    while (KeepAlive)
                    {
                        try
                        {
                            System.Diagnostics.Debug.WriteLine("NEARBY: Waiting for new bluetooth connection...");

                            // Blocks until a peer connects or the server socket is closed.
                            BluetoothSocket client = ServerSocket.Accept();
                            if (client != null)
                            {
                                // Each client gets its own thread, named with the pooled prefix
                                // plus the remote address, so one slow reader does not hold up
                                // Accept.
                                var thread = new Thread(new ParameterizedThreadStart(ClientListenerThreadLoop));
                                thread.Name = Strings.StringPool.GetString149() + client.RemoteDevice.Address;
                                thread.Start(client);
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine("NEARBY: Error creating server: " + ex.Message);
                        }
                    }

                }
                catch (Exception)
                {
                    if (KeepAlive)
                    {
                        IsStarted = false;
                        OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.BT, EventType = ServerEventTypes.STREAMSERVER_STATUS, Value = false });
                    }
                }
                finally
                {
                    // A Stop that came before the listener was opened could not close it.
                    if (!KeepAlive) NearBy.Close(ServerSocket);
                }
            }

            /// <summary>
            /// Started through ParameterizedThreadStart; after the first await with
            /// ConfigureAwait(false) the loop continues on thread-pool threads.
            /// </summary>
            private async void ClientListenerThreadLoop(object client)
            {
                string address = null;
                string name = null;

                // The as cast gives null for a non-socket argument; the null-conditional Dispose
                // below covers that case.
                var Client = client as BluetoothSocket;
                try
                {
                    address = Client.RemoteDevice.Address;
                    name = Client.RemoteDevice.Name;
                    System.Diagnostics.Debug.WriteLine("NEARBY: connected with: " + address);

                    // Tracked so that Stop and StopListening can close this socket from another
                    // thread.
                    AddIncomingSocket(Client);

                    try
                    {
                        // Moving the timestamp back 10 s makes the first forwarded packet raise
                        // STREAMING at once; after that it is raised at most every 10 s, e.g.
                        // packets at 0 s and 4 s give one event, the next comes on the first
                        // packet after 10 s.
                        DateTime lastNotified = DateTime.Now;
                        lastNotified = lastNotified.AddSeconds(-10);

                        while (KeepAlive && Client.IsConnected)
                        {
                            // A new 60 s source is made on every iteration. If one iteration runs
                            // that long, the registered callback closes Client.
                            using (var cancellationSource = new CancellationTokenSource(60000))
                            using (cancellationSource.Token.Register(() => NearBy.Close(Client)))
                            {
                                // A fresh buffer each pass, so a handler that keeps the Packet
                                // array is not overwritten by the next read.
                                byte[] buffer = new byte[Xing.AudioStreamPacketSize];

                                try
                                {
                                    // The read passes a 500 ms token; length can be smaller than
                                    // the buffer and is passed on as is.
                                    int length = await Client.InputStream.ReadAsync(buffer, 0, buffer.Length, new System.Threading.CancellationTokenSource(500).Token).ConfigureAwait(false);
                                    // Packets from a non-matching address are still read, keeping
                                    // the stream drained, but are dropped.
                                    if (IsAddressEquals(Client) == true)
                                    {
                                        RaiseDataAvailable(address, buffer, length);
                                        if (DateTime.Now > lastNotified)
                                        {
                                            lastNotified = DateTime.Now;
                                            lastNotified = lastNotified.AddSeconds(10);

                                            OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.BT, EventType = ServerEventTypes.STREAMSERVER_STREAMING, UserID = name, BTID = address });
                                        }
                                    }
                                }
                                catch (TimeoutException)
                                {
                                    System.Diagnostics.Debug.WriteLine("NEARBY: stream timeout");
                                    // Every caught exception breaks the loop; the finally blocks
                                    // then untrack and dispose the socket.
                                    break;
                                }
                                catch (OperationCanceledException)
                                {
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine("NEARBY: error reading stream: " + ex.Message);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("NEARBY: Error listening stream: " + ex.Message);
                    }
                    finally
                    {
                        // Removes by address, which closes the first tracked socket for this
                        // device.
                        RemoveIncomingSocket(address);
                    }
                }
                finally
                {
                    Client?.Dispose();
                }
            }

            private bool IsAddressEquals(BluetoothSocket Client)
            {
                // False whenever no address is set, so nothing is forwarded before StartListening
                // or after StopListening.
                return string.IsNullOrEmpty(CurrentAddress) == false && Client != null && CurrentAddress == Client.RemoteDevice.Address;
            }

            private void RaiseDataAvailable(string address, byte[] data, int length)
            {
                // Volume is applied in place before raising, so handlers receive the scaled bytes;
                // only the first length bytes of Packet are valid.
                ApplyVolume(data, length);
                OnStreamEventRedirect?.Invoke(this, new StreamEventArgs() { Address = address, TypeOfEvent = StreamEventTypes.DATAAVAILABLE, Packet = data, Length = length, Status = true });
            }

            public async Task<BTCONNECTION.RESULT> Connect(string btid)
            {
                // Awaits ConnectBTStreamAsync with 5000 and returns its result unchanged.
                var result = await ConnectBTStreamAsync(btid, 5000);
                // Any non-Success result raises STREAMCLIENT_STATUS false carrying CurrentUserID
                // and CurrentAddress rather than btid.
                if (result != BTCONNECTION.RESULT.Success)
                    OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.BT, EventType = ServerEventTypes.STREAMCLIENT_STATUS, UserID = CurrentUserID, BTID = CurrentAddress, Value = false });
                return result;
            }

            public void Disconnect(string address)
            {
                try
                {
                    // Closes and untracks the outgoing socket for the address; CurrentSocket is
                    // not changed here.
                    RemoveOutgoingSocket(address);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("NEARBY: Error removing connection: " + ex.Message);
                }
            }

            public async Task WriteStream(string address, byte[] bytes)
            {
                // With no connected CurrentSocket the bytes are dropped silently; address is used
                // only when removing after a failure.
                if (CurrentSocket != null && CurrentSocket.IsConnected)
                {
                    // The same 500 ms token covers both the write and the flush.
                    var cancellationToken = new CancellationTokenSource(500).Token;
                    try
                    {
                        await CurrentSocket.OutputStream.WriteAsync(bytes, 0, bytes.Length, cancellationToken); 
                        await CurrentSocket.OutputStream.FlushAsync(cancellationToken);

                        System.Diagnostics.Debug.WriteLine("NEARBY: Wrote to stream: " + bytes.Length);
                    }
                    catch (Exception ex)
                    {
                        // Only the first three failures are logged, reported as
                        // STREAMCLIENT_STATUS false and followed by removing the outgoing socket;
                        // once the count reaches 3 later failures pass silently.
                        if (CurrentSocketFailNotificationCount < 3)
                        {
                            CurrentSocketFailNotificationCount++;
                            System.Diagnostics.Debug.WriteLine("NEARBY: Error while writing stream: " + ex.Message);

                            OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.BT, EventType = ServerEventTypes.STREAMCLIENT_STATUS, UserID = CurrentUserID, BTID = CurrentAddress, Value = false });
                            RemoveOutgoingSocket(address);
                        }
                    }
                }
            }

            // Tracks a new outgoing socket in place of a stale one to the same address, so that
            // Disconnect and a failed write close it.
            private void ReplaceOutgoingSocket(BluetoothSocket socket)
            {
                if (socket == null)
                    return;
                // Removal has to come first: AddOutgoingSocket skips an address already in the
                // list, so without it the new socket would not be tracked.
                RemoveOutgoingSocket(socket.RemoteDevice.Address);
                AddOutgoingSocket(socket);
            }

            // Drops the outgoing socket to the address after a broken pipe.
            private void CancelBTConnect(string address)
            {
                RemoveOutgoingSocket(address);
                // Clearing CurrentSocket makes WriteStream skip writes until another socket is
                // assigned.
                CurrentSocket = null;
            }

            // The stream is 16-bit PCM (Xing.AudioBitPerSample); each delivered sample is scaled by the
            // volume, a fraction from 0 to 1.0, and a muted stream is delivered as silence.
            float Volume = 1.0f;
            bool IsMute;

            public void SetVolume(float vol)
            {
                // No range check here; a value above 1 amplifies and the per-sample clamp in
                // ApplyVolume keeps results within 16 bits.
                Volume = vol;
            }

            public void SetMute(bool isMute)
            {
                IsMute = isMute;
            }

            void ApplyVolume(byte[] data, int length)
            {
                // Mute wins over the volume; at gain 1.0 the bytes are left untouched and the loop
                // is skipped.
                float gain = IsMute ? 0f : Volume;
                if (gain == 1.0f)
                    return;
                // Steps two bytes per sample; with an odd length the last byte is left as it is.
                for (int i = 0; i + 1 < length; i += 2)
                {
                    // Scales and clamps, then truncates to short; e.g. 30000 at gain 1.5 gives
                    // 45000, clamped to 32767.
                    short sample = (short)System.Math.Clamp(BitConverter.ToInt16(data, i) * gain, short.MinValue, short.MaxValue);
                    // Written back low byte first, matching BitConverter on a little-endian
                    // device; e.g. bytes 0x10,0x27 (10000) at gain 0.5 become 0x88,0x13 (5000).
                    data[i] = (byte)sample;
                    data[i + 1] = (byte)(sample >> 8);
                }
            }
        }
    }
}
