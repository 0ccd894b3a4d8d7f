/*
 * Runs the Android Bluetooth RFCOMM side of NearBy: BtSocketServer listens on a service UUID,
 * reads packets from each accepted peer and sends packets to peers over outgoing sockets, while
 * BtStreamServer connects an outgoing stream socket. Start launches a listener thread, and each
 * accepted socket goes to its own ClientJob, which names the peer and turns framed packets (8-byte
 * header, then body) into events through the two callbacks given to the constructor. Writes go
 * WriteBTSocketAsync → _Write → Connect → Communicating, one at a time under a semaphore, using
 * per-address BTCONNECTION entries in Connections guarded by cnxLock. KeepAlive is shared by all
 * loops, and Stop clears it and closes the sockets to end them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Android.Content;
using Android.OS;
using Android.Util;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms.Xml;
using System.Linq.Expressions;
using System.Threading;
using Activity = Android.App.Activity;

namespace EvleNia.android {
    using Android.Bluetooth;
    public partial class NearBy : INearBy {
        // Hidden strings of the classic servers (thread and service names, device-name markers):
        // placeholders, each its own name; Empty is the empty string. IS_BROKEN_PIPE is the text a
        // lowercased broken-pipe message holds, "broken", as BtSocketServer.Write matches it.
        const string SERVER_THREAD_NAME = nameof(SERVER_THREAD_NAME), CLIENT_THREAD_NAME = nameof(CLIENT_THREAD_NAME), SERVER_ID = nameof(SERVER_ID);
        const string XBR = nameof(XBR), BRX = nameof(BRX), PAM = nameof(PAM), IS_BROKEN_PIPE = "broken";
        const string Empty = "";

        /// <summary>
        /// Debug.WriteLine is conditional on DEBUG, so these traces vanish from builds without that
        /// symbol; the prefix lets them be filtered from other log lines.
        /// </summary>
        static void ShowMessage(string message) => System.Diagnostics.Debug.WriteLine("NEARBY: " + message);

        public partial class BtStreamServer : Java.Lang.Object, System.IDisposable {
            /// <summary>
            /// Polls a small state machine: Connect creates and starts the link, Connecting waits
            /// until the socket reports connected, and Done or Error ends the loop. t grows by 5
            /// per pass of about 5 ms rather than by measured time, so the default 5000 allows
            /// about 1000 passes; time spent inside ConnectAsync is not counted, since t is reset
            /// to 0 just before it.
            /// </summary>
            async Task<BTCONNECTION.RESULT> ConnectBTStreamAsync(String address, double timeout = 5000) {
                BTCONNECTION.RESULT re = BTCONNECTION.RESULT.General; BTCONNECTION.STATE stage = BTCONNECTION.STATE.Connect;
                try {
                    int t = 0;
                    while (true) {
                        switch (stage) {
                            case BTCONNECTION.STATE.Connect:
                                // An outgoing socket for this address that is already connected is
                                // reused at once, and its failure counter is reset.
                                CurrentSocket = GetOutgoingSocket(address);
                                if (CurrentSocket != null && CurrentSocket.IsConnected) {
                                    CurrentSocketFailNotificationCount = 0;
                                    re = BTCONNECTION.RESULT.Success;
                                    return re;
                                }
                                // Error is the fallback: it stays when the device lookup or socket
                                // creation gives null, so the loop ends with RESULT.Error after
                                // one pass.
                                stage = BTCONNECTION.STATE.Error;
                                BluetoothDevice blueDevice = Adapter.GetRemoteDevice(address);
                                if (blueDevice != null) {
                                    CurrentSocket = blueDevice.CreateInsecureRfcommSocketToServiceRecord(BTCID);
                                    // The new socket goes to ReplaceOutgoingSocket before
                                    // connecting, so that happens even when the connect then
                                    // fails.
                                    ReplaceOutgoingSocket(CurrentSocket);
                                    if (CurrentSocket != null) {
                                        if (CurrentSocket.IsConnected) {
                                            stage = BTCONNECTION.STATE.Done;
                                        } else {
                                            t = 0;
                                            // A failed connect surfaces as an exception caught
                                            // below, not as a state.
                                            await CurrentSocket.ConnectAsync();
                                            stage = BTCONNECTION.STATE.Connecting;
                                        }
                                    }
                                }
                                break;
                            // Reached only on passes after ConnectAsync; while the socket is not
                            // connected the loop keeps polling until the timeout.
                            case BTCONNECTION.STATE.Connecting:
                                if (CurrentSocket.IsConnected) {
                                    CurrentSocketFailNotificationCount = 0;
                                    stage = BTCONNECTION.STATE.Done;
                                }
                                break;
                        }
                        if (stage == BTCONNECTION.STATE.Done || stage == BTCONNECTION.STATE.Error) { re = stage == BTCONNECTION.STATE.Done ? BTCONNECTION.RESULT.Success : BTCONNECTION.RESULT.Error; break; }
                        t += 5;
                        if (t >= timeout) { re = BTCONNECTION.RESULT.Timeout; break; }
                        await Task.Delay(5);
                    }
                } catch (IOException se) {
                    // Any exception whose lowercased message contains "broken" counts as a broken
                    // pipe and cancels this address's link so a later attempt starts afresh; every
                    // other failure maps to General.
                    if (se.Message.ToLower().IndexOf(IS_BROKEN_PIPE) >= 0) {
                        this.CancelBTConnect(address);
                        re = BTCONNECTION.RESULT.BrokenPipe;
                    } else
                        re = BTCONNECTION.RESULT.General;
                } catch (System.Exception ex) {
                    if (ex.Message.ToLower().IndexOf(IS_BROKEN_PIPE) >= 0) {
                        this.CancelBTConnect(address);
                        re = BTCONNECTION.RESULT.BrokenPipe;
                    } else
                        re = BTCONNECTION.RESULT.General;
                }
                return re;
            }
        }

        public partial class BtSocketServer : Java.Lang.Object, System.IDisposable {
            /// <summary>
            /// Used for listening, device lookup and discovery; IsScanning treats null as not
            /// scanning.
            /// </summary>
            BluetoothAdapter Adapter;
            /// <summary>
            /// Locked on the list itself because ServerJob adds accepted sockets while Stop closes
            /// and clears them from another thread.
            /// </summary>
            List<BluetoothSocket> Sockets = new List<BluetoothSocket>();
            /// <summary>
            /// A count of one lets only one _Write at a time connect or write, so the shared
            /// CurrentConnection is not switched in the middle of a write.
            /// </summary>
            SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Service UUID for outgoing connections; ServerJob listens on the same Xing.BTSID
            /// value.
            /// </summary>
            Java.Util.UUID BTSID = Java.Util.UUID.FromString(Xing.BTSID);
            BluetoothServerSocket ServerSocket { get; set; }
            System.Threading.Thread ServerThread;
            /// <summary>
            /// Set by the constructor and nulled by Dispose, so threads still running afterwards
            /// raise nothing.
            /// </summary>
            System.EventHandler<ServerEventArgs> OnServerEventRedirect = null;
            System.EventHandler<SocketEventArgs> OnSocketEventRedirect = null;
            /// <summary>
            /// Read by the accept loop and every client read loop on their own threads; Stop clears
            /// it to end them.
            /// </summary>
            bool KeepAlive { get; set; }
            bool IsStarted = false;
            // 1. Connection
            BTCONNECTION CurrentConnection = new BTCONNECTION();
            // 2. Connected
            List<BTCONNECTION> Connections = new List<BTCONNECTION>();
            /// <summary>
            /// Guards Connections; the entries handed out are still changed outside the lock.
            /// </summary>
            object cnxLock = new object();

            public BtSocketServer(BluetoothAdapter adapter, EventHandler<ServerEventArgs> onServerEventRedirect, EventHandler<SocketEventArgs> onSocketEventRedirect) {
                Adapter = adapter;
                OnServerEventRedirect = onServerEventRedirect;
                OnSocketEventRedirect = onSocketEventRedirect;
            }

            /// <summary>
            /// Only detaches the callbacks; it does not stop threads or close sockets, which Stop
            /// does.
            /// </summary>
            public void Dispose() {
                OnServerEventRedirect = null;
                OnSocketEventRedirect = null;
            }

            /// <summary>
            /// Returns true only when this call started the listener thread; false when already
            /// started or when creating or starting the thread threw, which also raises
            /// BTServerTimeout with Value false.
            /// </summary>
            public bool Start() {
                if (!IsStarted) {
                    IsStarted = true;
                    KeepAlive = true;
                    try {
                        ServerThread = new System.Threading.Thread(ServerJob); ServerThread.Name = SERVER_THREAD_NAME;
                        ServerThread.Start();
                        IsStarted = true;
                        return true;
                    } catch (System.Exception) {
                        if (KeepAlive) {
                            OnServerEventRedirect?.Invoke(this, new ServerEventArgs { EventSource = ServerEventSource.Bluetooth, EventType = ServerEventTypes.BTServerTimeout, Value = false });
                        }
                    }
                }
                return false;
            }
            public void Stop() {
                if (IsStarted) {
                    IsStarted = false;
                    // KeepAlive is cleared before the sockets close, so the accept and read loops
                    // see the stop when their blocking calls fail on the closed sockets.
                    KeepAlive = false;
                    try {
                        lock (Sockets) {
                            foreach(var socket in Sockets) {
                                NearBy.Close(socket);
                            }
                            Sockets.Clear();
                        }
                        // Closing the listener makes the blocking Accept in ServerJob throw, so
                        // that thread can leave its loop.
                        NearBy.Close(ServerSocket);
                    } catch (System.Exception) {
                    }
                }
            }
            /// <summary>
            /// Runs on ServerThread: opens the listener, then blocks in Accept until a peer
            /// connects or the listener closes. Each accepted socket is kept in Sockets for Stop
            /// and handed to its own ClientJob thread, named after the remote address.
            /// </summary>
            void ServerJob() {
                try {
                    ServerSocket = Adapter.ListenUsingInsecureRfcommWithServiceRecord(SERVER_ID, Java.Util.UUID.FromString(Xing.BTSID));
                    while (KeepAlive) {
                        try {
                            // Accept errors are swallowed and KeepAlive is checked again, so a
                            // failure caused by Stop ends the loop.
                            BluetoothSocket client = ServerSocket.Accept();
                            if (client != null) {
                                lock (Sockets) Sockets.Add(client);
                                System.Threading.Thread thread = new System.Threading.Thread(ClientJob) { Name = CLIENT_THREAD_NAME + client.RemoteDevice.Address };
                                thread.Start(client);
                            }
                        } catch {
                        }
                    }
                } catch (System.Exception) {
                    // Opening the listener failed: reported as in Start, and Start may be called again.
                    if (KeepAlive) {
                        IsStarted = false;
                        OnServerEventRedirect?.Invoke(this, new ServerEventArgs { EventSource = ServerEventSource.Bluetooth, EventType = ServerEventTypes.BTServerTimeout, Value = false });
                    }
                } finally {
                    // A Stop that came before the listener was opened could not close it.
                    if (!KeepAlive) NearBy.Close(ServerSocket);
                }
            }
            /// <summary>
            /// Runs for one accepted socket: resolves a user ID from the remote device name and
            /// announces the peer, then reads packets until the link drops, stalls or the server
            /// stops. The thread itself ends at the first await that has to wait; with
            /// ConfigureAwait(false) the rest continues on pool threads.
            /// </summary>
            async void ClientJob(object socket) {
                Android.Bluetooth.BluetoothSocket Client = (Android.Bluetooth.BluetoothSocket)socket;
                try {
                    try {
                        String name = Empty;
                        String address = Empty;
                        if (Client != null) {
                            try {
                                name = Client.RemoteDevice.Name;
                                address = Client.RemoteDevice.Address;
                                // With the XBR marker, the whole name plus PAM is Base64-decoded
                                // and read as UTF-8 after its first 16 bytes; if that throws, a
                                // later part of the name plus PAM is decoded and the text from BRX
                                // onward is taken. Without the marker, a name of valid length that
                                // is not already a user ID goes through Xing.UserIDFromBase64. The
                                // result replaces the name only if it is a valid user ID;
                                // otherwise the raw device name is reported.
                                if (!String.IsNullOrEmpty(name)) {
                                    String s = Empty;
                                    int i = name.IndexOf(XBR);
                                    if (i >= 0) {
                                        Byte[] bt = null;
                                        try {
                                            bt = Convert.FromBase64String(name + PAM);
                                            s = Encoding.UTF8.GetString(bt, 16, bt.Length - 16);
                                            // A decoded value that is not yet a user ID but has a
                                            // valid name length needs one more conversion.
                                            if (!ClientDB.IsValidUserID(s) && Xing.IsValidNameLength(s)) s = Xing.UserIDFromBase64(s);
                                        } catch {
                                            try {
                                                bt = Convert.FromBase64String(name.Substring(i + 9) + PAM);
                                                String t = Encoding.UTF8.GetString(bt, 0, bt.Length);
                                                int j = t.IndexOf(BRX);
                                                if (j >= 0) s = t.Substring(j);
                                            } catch {
                                            }
                                        }
                                    } else {
                                        if (Xing.IsValidNameLength(name) && !ClientDB.IsValidUserID(name)) s = Xing.UserIDFromBase64(name);
                                    }
                                    if (ClientDB.IsValidUserID(s)) name = s;
                                }
                                // Both events carry the resolved name and device address; any
                                // error while reading the device or resolving is swallowed, and
                                // the read loop still runs.
                                OnServerEventRedirect?.Invoke(this, new ServerEventArgs { EventSource = ServerEventSource.ClientJob, EventType = ServerEventTypes.BTServerUserEntered, UserID = name, BTID = address, Value = true });
                                OnServerEventRedirect?.Invoke(this, new ServerEventArgs { EventSource = ServerEventSource.ClientJob, EventType = ServerEventTypes.BTServerNotFirstConnection, UserID = name, BTID = address, Value = true });
                            } catch {
                            }
                        }
                        // Each pass reads one packet: an 8-byte header, then Length bytes of body.
                        while (KeepAlive && Client != null && Client.IsConnected) {
                            // When the one-minute token fires it closes the socket, which ends any
                            // read blocked on the stream; a pass that has not finished within a
                            // minute therefore drops the peer.
                            using (var cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                            using (cts.Token.Register(() => NearBy.Close(Client))) {
                                var packet = new BTPACKET();
                                var buff = new byte[8];
                                try {
                                    var length = await Client.InputStream.ReadAsync(buff, 0, 8, cts.Token).ConfigureAwait(false);
                                    OnServerEventRedirect?.Invoke(this, new ServerEventArgs { EventSource = ServerEventSource.Bluetooth, EventType = ServerEventTypes.BTServerPacketLoopCalled, BTID = Client.RemoteDevice.Address });
                                    // BitConverter uses the device's byte order; on little-endian
                                    // devices, bytes 0–1 are the ID, 2–3 the type and 4–7 the body
                                    // length, so 01 00 02 00 80 02 00 00 gives ID "1", type 2,
                                    // Length 640. A read returning fewer than 8 bytes is not
                                    // parsed, and the loop reads again.
                                    if (length == 8) {
                                        packet.ID = BitConverter.ToUInt16(buff, 0).ToString();
                                        packet.Address = Client.RemoteDevice.Address;
                                        packet.Type = (PT)BitConverter.ToUInt16(buff, 2);
                                        packet.Length = BitConverter.ToInt32(buff, 4);
                                        // A Length of zero or less leaves Content unset, so the
                                        // event carries no body.
                                        if (packet.Length > 0) {
                                            packet.Position = 0;
                                            using (var content = new MemoryStream()) {
                                                var chunk = new byte[640];
                                                int bytesToRead = 0, bytesRead = 0;
                                                while (packet.Position < packet.Length) {
                                                    // The body arrives in reads of at most 640 bytes,
                                                    // each with its own 500 ms limit; a 1500-byte body
                                                    // needs at least three reads, of 640, 640 and 220,
                                                    // and more when a read returns less.
                                                    bytesToRead = Math.Min(packet.Length - packet.Position, chunk.Length);
                                                    using (var chunkCts = new CancellationTokenSource(500))
                                                        bytesRead = await Client.InputStream.ReadAsync(chunk, 0, bytesToRead, chunkCts.Token).ConfigureAwait(false);
                                                    // A read of zero bytes means the stream ended; the
                                                    // exception reaches the catch-all below and ends the
                                                    // loop.
                                                    if (bytesRead <= 0) throw new EndOfStreamException();
                                                    content.Write(chunk, 0, bytesRead);
                                                    packet.Position += bytesRead;
                                                }
                                                packet.Content = content.ToArray();
                                            }
                                        }
                                        if (packet != null) {
                                            // SenderPort is fixed at -1 for Bluetooth senders;
                                            // PacketObject holds the raw body bytes.
                                            OnSocketEventRedirect?.Invoke(this, new SocketEventArgs { SenderIP = packet.Address, SenderPort = -1, TypeOfEvent = packet.Type, PacketLength = packet.Length, PacketObject = packet.Content });
                                        }
                                    }
                                } catch (TimeoutException) {
                                    // Every failure, whether timeout, cancellation or read error,
                                    // ends the loop, and the finally then disposes the socket.
                                    break;
                                } catch (OperationCanceledException) {
                                    break;
                                } catch (System.Exception) {
                                    break;
                                }
                            }
                        }
                    } catch {
                        // Errors outside the per-packet handling close the socket before it is
                        // disposed.
                        NearBy.Close(Client);
                    }
                } finally {
                    // Runs on every exit; the socket itself stays in Sockets until Stop clears the
                    // list.
                    if (Client != null) Client.Dispose();
                }
            }
            /// <summary>
            /// The same polling state machine as ConnectBTStreamAsync, run on CurrentConnection
            /// with the BTSID service, where timeout likewise counts 5 per pass. Because
            /// CurrentConnection is the listed entry from GetConnection, the socket set here is the
            /// one _Write then writes to.
            /// </summary>
            public async Task<BTCONNECTION.RESULT> Communicating(double timeout) {
                BTCONNECTION.RESULT re = BTCONNECTION.RESULT.General;
                try {
                    int t = 0;
                    while (true) {
                        switch (CurrentConnection.State) {
                            case BTCONNECTION.STATE.Connect:
                                CurrentConnection.State = BTCONNECTION.STATE.Error;
                                BluetoothDevice blueDevice = Adapter.GetRemoteDevice(CurrentConnection.BTID);
                                if (blueDevice != null) {
                                    CurrentConnection.Socket = blueDevice.CreateInsecureRfcommSocketToServiceRecord(BTSID);
                                    if (CurrentConnection.Socket != null) {
                                        // Reaching Done straight from a fresh socket does not set
                                        // IsConnected; only the Connecting path does, so _Write
                                        // would connect again on its next call.
                                        if (CurrentConnection.Socket.IsConnected) {
                                            CurrentConnection.State = BTCONNECTION.STATE.Done;
                                        } else {
                                            t = 0;
                                            await CurrentConnection.Socket.ConnectAsync();
                                            CurrentConnection.State = BTCONNECTION.STATE.Connecting;
                                        }
                                    }
                                }
                                break;
                            case BTCONNECTION.STATE.Connecting:
                                if (CurrentConnection.Socket.IsConnected) {
                                    CurrentConnection.IsConnected = true;
                                    CurrentConnection.State = BTCONNECTION.STATE.Done;
                                }
                                break;
                        }
                        if (CurrentConnection.State == BTCONNECTION.STATE.Done || CurrentConnection.State == BTCONNECTION.STATE.Error) { re = CurrentConnection.State == BTCONNECTION.STATE.Done ? BTCONNECTION.RESULT.Success : BTCONNECTION.RESULT.Error; break; }
                        t += 5;
                        if (t >= timeout) { re = BTCONNECTION.RESULT.Timeout; break; }
                        await Task.Delay(5);
                    }
                } catch (System.Exception ex) {
                    // A broken pipe closes this address's listed socket but keeps its entry; other
                    // errors give General.
                    if (ex.Message.ToLower().IndexOf(IS_BROKEN_PIPE) >= 0) {
                        this.RemoveConnection(CurrentConnection.BTID);
                        re = BTCONNECTION.RESULT.BrokenPipe;
                    } else
                        re = BTCONNECTION.RESULT.General;
                }
                return re;
            }
            /// <summary>
            /// Resets the listed entry for btid to not connected and state Connect, then runs
            /// Communicating with a 5000 limit on the thread pool; an exception gives General.
            /// </summary>
            public async Task<BTCONNECTION.RESULT> Connect(string btid) {
                BTCONNECTION.RESULT re = BTCONNECTION.RESULT.General;
                // The callers (_Write, WritePacket) hold the semaphore; the link made is btid's listed one.
                try {
                    // An ongoing discovery scan slows connecting, so it is cancelled first.
                    if (Adapter.IsDiscovering) Adapter.CancelDiscovery();
                    CurrentConnection = GetConnection(btid);
                    CurrentConnection.BTID = btid;
                    CurrentConnection.IsConnected = false;
                    CurrentConnection.State = BTCONNECTION.STATE.Connect;
                    re = await Task.Run(() => { return Communicating(5000); });
                } catch {
                }
                return re;
            }

            /// <summary>
            /// Each read creates a new source that cancels after its delay, so every access yields
            /// an independent token.
            /// </summary>
            CancellationToken PacketTimeoutToken { get { return new CancellationTokenSource(TimeSpan.FromMilliseconds(500)).Token; } }
            CancellationToken ConnectTimeoutToken { get { return new CancellationTokenSource(TimeSpan.FromMilliseconds(5000)).Token; } }

            /// <summary>
            /// Returns a copy, so callers can enumerate it while other threads add or remove
            /// entries.
            /// </summary>
            public List<BTCONNECTION> GetConnections() {
                lock (cnxLock) return Connections.ToList();
            }

            // Drops the link to address after a broken pipe, so the next write connects afresh.
            void CancelBTConnect(string address) {
                // RemoveConnection closes the listed socket; removing the entry then makes the
                // next GetConnection create a fresh one with IsConnected false, so _Write
                // reconnects.
                RemoveConnection(address);
                lock (cnxLock) Connections.RemoveAll(c => c.BTID == address);
                // CurrentConnection may still point at the removed entry, so its socket is closed
                // and its flag cleared as well.
                if (CurrentConnection.BTID == address) {
                    NearBy.Close(CurrentConnection.Socket);
                    CurrentConnection.IsConnected = false;
                }
            }

            /// <summary>
            /// Lookup and add happen under one lock, so two callers with the same btid share one
            /// entry instead of creating duplicates.
            /// </summary>
            BTCONNECTION GetConnection(string btid) {
                lock (cnxLock) {
                    var connection = Connections.FirstOrDefault(c => c.BTID == btid);
                    if (connection == null) {
                        connection = new BTCONNECTION { BTID = btid };
                        Connections.Add(connection);
                    }
                    return connection;
                }
            }

            /// <summary>
            /// Does nothing when no entry exists for btid.
            /// </summary>
            void setSocket(string btid, BluetoothSocket socket) {
                lock (cnxLock) {
                    var connection = Connections.FirstOrDefault(c => c.BTID == btid);
                    if (connection != null) {
                        connection.Socket = socket;
                    }
                }
            }

            /// <summary>
            /// Only closes the socket; the entry and its IsConnected flag stay listed.
            /// </summary>
            public void RemoveConnection(string btid) {
                lock (cnxLock) {
                    var connection = Connections.FirstOrDefault(c => c.BTID == btid);
                    if (connection != null) {
                        NearBy.Close(connection.Socket);
                    }
                }
            }

            /// <summary>
            /// Closes connected sockets, ignoring errors on each, then empties the list;
            /// CurrentConnection is left as it is.
            /// </summary>
            public void ClearConnection() {
                lock (cnxLock) {
                    if (Connections.Count > 0) {
                        foreach (var connection in Connections) {
                            try {
                                if (connection.Socket != null && connection.Socket.IsConnected) {
                                    NearBy.Close(connection.Socket);
                                }
                            } catch { }
                        }
                        Connections.Clear();
                    }
                }
            }

            /// <summary>
            /// One retry: any result other than Success, such as BrokenPipe after the link was
            /// dropped, triggers a second _Write that connects afresh; false only when both
            /// attempts fail.
            /// </summary>
            async public Task<bool> WriteBTSocketAsync(string address, PT packetType, byte[] json = null) {
                if (Adapter.IsDiscovering) Adapter.CancelDiscovery();
                var result = await _Write(address, packetType, json);
                if (result != BTCONNECTION.RESULT.Success) {
                    result = await _Write(address, packetType, json);
                    if (result != BTCONNECTION.RESULT.Success) return false;
                }
                return true;
            }

            /// <summary>
            /// Holds the semaphore across connect and write: finds or creates the entry, connects
            /// it when it is not marked connected, then writes one packet with ID "0" and flushes.
            /// </summary>
            async Task<BTCONNECTION.RESULT> _Write(string address, PT packetType, byte[] json = null) {
                BTCONNECTION.RESULT re = BTCONNECTION.RESULT.General;
                NearBy.ShowMessage("_Write");
                await semaphore.WaitAsync();
                try {
                    var connection = GetConnection(address);
                    if (!connection.IsConnected) {
                        re = await Connect(connection.BTID);
                        if (re != BTCONNECTION.RESULT.Success) {
                            NearBy.ShowMessage("_Write BT Connect Fail: " + re);
                            // Returning here still releases the semaphore through finally, but
                            // skips the final trace.
                            return re;
                        }
                        NearBy.ShowMessage("_Write BT Connect Success");
                    }
                    // Length is 0 when json is null.
                    var buff = new BTPACKET { ID = "0", Type = packetType, Content = json, Length = (json != null) ? json.Length : 0 }.ToByteArray();
                    // Write and Flush block on the socket; a closed peer shows as an exception
                    // whose message decides between BrokenPipe and General.
                    connection.Socket.OutputStream.Write(buff, 0, buff.Length);
                    connection.Socket.OutputStream.Flush();
                    re = BTCONNECTION.RESULT.Success;
                    NearBy.ShowMessage("_Write BT Write Success");
                } catch (System.Exception ex) {
                    // The link is dropped so that the retry in WriteBTSocketAsync connects again.
                    if (ex.Message.ToLower().IndexOf(IS_BROKEN_PIPE) >= 0) {
                        NearBy.ShowMessage("_Write BT Write Fail pipe broken");
                        this.CancelBTConnect(address);
                        re = BTCONNECTION.RESULT.BrokenPipe;
                    } else {
                        NearBy.ShowMessage("_Write BT Write Fail general");
                        re = BTCONNECTION.RESULT.General;
                    }
                } finally {
                    semaphore.Release();
                }
                NearBy.ShowMessage("_Write BT Write Return: " + re);
                return re;
            }

            /// <summary>
            /// False when there is no adapter.
            /// </summary>
            public bool IsScanning { get { return Adapter != null && Adapter.IsDiscovering; } }

            /// <summary>
            /// Starts discovery only when an adapter exists and no scan is running.
            /// </summary>
            public void StartScanning() {
                if(!IsScanning && Adapter != null) {
                    Adapter.StartDiscovery();
                }
            }

            /// <summary>
            /// Cancels only a scan that is running.
            /// </summary>
            public void StopScanning() {
                if(IsScanning && Adapter != null) {
                    Adapter.CancelDiscovery();
                }
            }
        }
    }
}
