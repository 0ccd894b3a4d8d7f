/*
 * Runs both ends of a Bluetooth RFCOMM file-sync link and includes a small helper for tracked BLE
 * devices. Start launches a thread that accepts connections on the BTDID service record. Only a
 * connection from the address set by StartListening is kept, and each kept connection reads
 * fixed-header packets until it ends, raising Receive, still-alive and ConnectionLost events
 * through the handlers passed to the constructor. For sending, Certificate first opens a probe
 * connection on the RFCOMMDID record and then a second connection on BTDID. Sockets are tracked
 * per remote address in two lists, each with its own lock, so Stop, Disconnect and ending clients
 * can close them.
 */
using System;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Java.Util;
using System.Threading.Tasks;

namespace EvleNia.android
{
    public partial class NearBy : INearBy
    {
        public partial class LeSocketServer : BluetoothGattServerCallback, IDisposable
        {
            /// <summary>
            /// Asks the GATT server to drop each tracked LE device, then empties the list. A device
            /// whose cancel throws is still removed, and the lock keeps the list from changing
            /// while it is walked.
            /// </summary>
            void DisconnectAll()
            {
                lock (oBluetoothLEDevice)
                {
                    if (BluetoothLEDevices.Count > 0)
                    {
                        foreach (BluetoothLEDevice device in BluetoothLEDevices)
                        {
                            try
                            {
                                GattServer.CancelConnection(device.Device);
                            }
                            catch
                            { }
                        }

                        BluetoothLEDevices.Clear();
                    }
                }
            }

            /// <summary>
            /// Advertising start results are only passed on to the base class and are not reported
            /// any further.
            /// </summary>
            class AdvertiserCallback : AdvertiseCallback
            {
                public override void OnStartFailure(AdvertiseFailure errorCode)
                {

                    base.OnStartFailure(errorCode);
                }

                public override void OnStartSuccess(AdvertiseSettings settingsInEffect)
                {

                    base.OnStartSuccess(settingsInEffect);
                }
            }
            /// <summary>
            /// Pairs a remote LE device with a timestamp; LastActive is set when the entry is
            /// created.
            /// </summary>
            class BluetoothLEDevice
            {
                public BluetoothDevice Device;
                public DateTime LastActive = DateTime.Now;
            }
        }
        public partial class BtFileServer : Java.Lang.Object
        {
            BluetoothAdapter Adapter;
            /// <summary>
            /// Service UUID used both by the listener in BackgroundThread and by the second
            /// connection that Certificate opens, so an outgoing transfer reaches a peer running
            /// this same listener.
            /// </summary>
            Java.Util.UUID BTDID = Java.Util.UUID.FromString(Xing.BTDID);
            /// <summary>
            /// Size limits and read timeout used by ReadNextAsync; StartListening replaces this
            /// default instance.
            /// </summary>
            Xing.SYNC_FILE_PARAMETER SYNCFILE_NB = new Xing.SYNC_FILE_PARAMETER();
            /// <summary>
            /// The one remote address whose incoming connections are kept; it is empty while not
            /// listening.
            /// </summary>
            string ListenToAddress { get; set; } = "";
            Thread ServerThread;
            EventHandler<ServerEventArgs> OnServerEventRedirect;
            EventHandler<SyncFileEventArgs> OnSyncFileEventRedirect;

            BluetoothServerSocket ServerSocket { get; set; }
            bool KeepAlive { get; set; }
            /// <summary>
            /// IsStarted guards Start and Stop against repeated calls, while KeepAlive is the flag
            /// the accept and client loops poll in order to end.
            /// </summary>
            bool IsStarted = false;
            BluetoothSocket CurrentSocket;

            public BtFileServer(BluetoothAdapter adapter, EventHandler<ServerEventArgs> onServerEventRedirect, EventHandler <SyncFileEventArgs> onSyncFileEventRedirect)
            {
                this.Adapter = adapter;
                OnServerEventRedirect = onServerEventRedirect;
                OnSyncFileEventRedirect = onSyncFileEventRedirect;
            }
            /// <summary>
            /// Only detaches the two event handlers, so later events go nowhere; threads and
            /// sockets are left for Stop to close.
            /// </summary>
            public void Dispose()
            {
                OnServerEventRedirect = null;
                OnSyncFileEventRedirect = null;
            }
            object oIncomingSockets = new object();
            /// <summary>
            /// Server-side sockets, at most one per remote address, so that Stop or an ending
            /// client can close them.
            /// </summary>
            List<BluetoothSocket> IncomingSockets = new List<BluetoothSocket>();

            void AddIncomingSocket(BluetoothSocket socket)
            {
                lock (oIncomingSockets)
                {
                    try
                    {
                        // Matching is by remote address, so a second socket from an address
                        // already listed is not added.
                        BluetoothSocket found = IncomingSockets.FirstOrDefault(m => m.RemoteDevice.Address == socket.RemoteDevice.Address);
                        if (found == null)
                            IncomingSockets.Add(socket);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// A null or empty address closes and clears every listed socket; otherwise only the
            /// socket matching that address is closed and removed. Errors are swallowed.
            /// </summary>
            void RemoveIncomingSocket(string address = null)
            {
                lock (oIncomingSockets)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(address))
                        {
                            foreach (BluetoothSocket socket in IncomingSockets)
                            {
                                NearBy.Close(socket);
                            }
                            IncomingSockets.Clear();
                        }
                        else
                        {
                            BluetoothSocket found = IncomingSockets.FirstOrDefault(m => m.RemoteDevice.Address == address);
                            if (found != null)
                            {
                                NearBy.Close(found);
                                IncomingSockets.Remove(found);
                            }

                        }
                    }
                    catch { }
                }
            }
            object oOutgoingSockets = new object();
            /// <summary>
            /// Client-side sockets opened by Certificate, at most one per remote address.
            /// </summary>
            List<BluetoothSocket> OutgoingSockets = new List<BluetoothSocket>();

            void AddOutgoingSocket(BluetoothSocket socket)
            {
                lock (oOutgoingSockets)
                {
                    try
                    {
                        BluetoothSocket found = OutgoingSockets.FirstOrDefault(m => m.RemoteDevice.Address == socket.RemoteDevice.Address);
                        if (found == null)
                            OutgoingSockets.Add(socket);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Returns the listed socket for the address, or null when none matches or the lookup
            /// throws.
            /// </summary>
            BluetoothSocket GetOutgoingSocket(string address)
            {
                lock (oOutgoingSockets)
                {
                    try
                    {
                        return OutgoingSockets.FirstOrDefault(m => m.RemoteDevice.Address == address);
                    }
                    catch { }
                }
                return null;

            }

            void RemoveOutgoingSocket(string address = null)
            {
                lock (oOutgoingSockets)
                {
                    try
                    {
                        if (string.IsNullOrEmpty(address))
                        {
                            foreach (BluetoothSocket socket in OutgoingSockets)
                            {
                                NearBy.Close(socket);
                            }
                            OutgoingSockets.Clear();
                        }
                        else
                        {
                            BluetoothSocket found = OutgoingSockets.FirstOrDefault(m => m.RemoteDevice.Address == address);
                            if (found != null)
                            {
                                NearBy.Close(found);
                                OutgoingSockets.Remove(found);
                            }

                        }
                    }
                    catch { }
                }
            }
            /// <summary>
            /// Returns true only for the call that actually starts the accept thread. A call made
            /// while already started returns false.
            /// </summary>
            public bool Start()
            {
                if (!IsStarted)
                {
                    KeepAlive = true;
                    try
                    {

                        ServerThread = new Thread(BackgroundThread);
                        ServerThread.Name = "BFSSTART";
                        ServerThread.Start();
                        // IsStarted is set only after the thread is running, so if thread creation
                        // throws, a later Start can try again.
                        IsStarted = true;

                        return true;
                    }
                    catch (System.Exception ex)
                    {
                        if (KeepAlive)
                        {
                            OnServerEventRedirect?.Invoke(this, new ServerEventArgs()
                            {
                                EventSource = ServerEventSource.BtExternal,
                                EventType = ServerEventTypes.BackgroundStarted,
                                Value = false
                            });
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// KeepAlive is cleared before the sockets are closed, so the accept and client loops
            /// end when their blocked calls fail instead of starting another round.
            /// </summary>
            public void Stop()
            {
                try
                {

                    if (IsStarted)
                    {
                        IsStarted = false;
                        KeepAlive = false;
                        RemoveOutgoingSocket();
                        RemoveIncomingSocket();
                        // Closing the server socket aborts a blocked Accept in BackgroundThread,
                        // which then sees KeepAlive false and leaves its loop.
                        NearBy.Close(ServerSocket);
                    }

                }
                catch (System.Exception ex)
                {
                }

            }
            bool IsListening { get; set; } = false;
            /// <summary>
            /// The parameters are stored before IsListening is set, so clients accepted after this
            /// call read packets with the new limits.
            /// </summary>
            public void StartListening(string address, Xing.SYNC_FILE_PARAMETER parameter)
            {
                SYNCFILE_NB = parameter;
                IsListening = true;
                ListenToAddress = address;
            }
            /// <summary>
            /// Client loops check IsListening on each pass, so they end after their current packet
            /// even if their socket stays open.
            /// </summary>
            public void StopListening()
            {
                ListenToAddress = "";
                IsListening = false;
            }

            private void BackgroundThread()
            {
                try
                {
                    // The insecure variant does not require an authenticated link key. This socket
                    // stays open until Stop or the finally block closes it.
                    ServerSocket = Adapter.ListenUsingInsecureRfcommWithServiceRecord("BluetoothFileSenderReceiver", BTDID);
                    while (KeepAlive)
                    {
                        try
                        {
                            // Accept blocks until a device connects or the server socket is
                            // closed. Any exception is swallowed below and the loop checks
                            // KeepAlive again.
                            BluetoothSocket clientSocket = ServerSocket.Accept();

                            // Sockets from any other address, or any socket arriving while not
                            // listening, are closed.
                            if (clientSocket != null && IsListening && ListenToAddress == clientSocket.RemoteDevice.Address)
                            {
                                // Each accepted peer gets its own thread, named after its address,
                                // so one slow peer does not hold up Accept.
                                Thread th = new Thread(new ParameterizedThreadStart(ClientThread));
                                th.Name = $"BFSS{clientSocket.RemoteDevice.Address}";
                                th.Start(clientSocket);
                            }
                            else
                                NearBy.Close(clientSocket);
                        }
                        catch { }
                    }

                }
                catch (System.Exception ex)
                {
                    // Opening the listener failed: reported as in Start, and Start may be called again.
                    if (KeepAlive)
                    {
                        IsStarted = false;
                        OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventSource = ServerEventSource.BtExternal, EventType = ServerEventTypes.BackgroundStarted, Value = false });
                    }
                }
                finally
                {
                    // A Stop that came before the listener was opened could not close it.
                    if (!KeepAlive) NearBy.Close(ServerSocket);
                }
            }
            /// <summary>
            /// Task.Run hands the work to the thread pool, so the dedicated thread created in
            /// BackgroundThread finishes almost at once.
            /// </summary>
            private void ClientThread(object connection)
            {
                System.Threading.Tasks.Task.Run(async () => {
                    using (BluetoothSocket client = (BluetoothSocket)connection)
                    {
                        string address = client.RemoteDevice.Address;
                        // Listing the socket lets Stop close it from outside, which breaks this
                        // loop's pending read.
                        AddIncomingSocket(client);
                        try
                        {
                            // Starting ten seconds in the past makes the first packet raise
                            // BtStillAlive at once. For example, with packets at 0 s, 3 s and 11
                            // s, events fire at 0 s and 11 s but not at 3 s.
                            DateTime lastActive = DateTime.Now.AddSeconds(-10);
                            while (KeepAlive && IsListening && client.IsConnected)
                            {
                                // A fresh one-minute guard is created for each packet: if one read
                                // plus its event handling takes longer, the registration closes
                                // the socket and the read fails. Disposing the registration before
                                // the next pass detaches it.
                                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                                {
                                    using(CancellationTokenRegistration ctr = cts.Token.Register(() => { NearBy.Close(client); }))
                                    {
                                        // A null packet means end of stream, a bad header, a None
                                        // type or an oversized length; any of these ends the loop and
                                        // the socket is then removed. A lost socket or a read that
                                        // timed out throws instead.
                                        SyncFilePacket packet = await ReadNextAsync(client, SYNCFILE_NB.PACKET_TIMEOUT).ConfigureAwait(false);
                                        // This try covers only the event handlers: a handler that
                                        // throws ends the loop quietly without raising
                                        // ConnectionLost.
                                        try
                                        {
                                            if (packet != null && client != null)
                                            {
                                                OnSyncFileEventRedirect?.Invoke(this, new SyncFileEventArgs()
                                                {
                                                    TypeOfEvent = SyncFileEventTypes.Receive,
                                                    Address = client.RemoteDevice.Address,
                                                    Packet = packet
                                                });  
                                                if (DateTime.Now > lastActive)
                                                {
                                                    // Pushes the next still-alive report ten seconds
                                                    // ahead, which throttles BtStillAlive to at most one
                                                    // per ten seconds for each peer.
                                                    lastActive = DateTime.Now.AddSeconds(10);
                                                    OnServerEventRedirect?.Invoke(this, new ServerEventArgs()
                                                    {
                                                        EventSource = ServerEventSource.BtExternal,
                                                        EventType = ServerEventTypes.BtStillAlive,
                                                        BTID = client.RemoteDevice.Address,
                                                    });
                                                }

                                            }
                                            else
                                                break;
                                        }
                                        catch (TimeoutException)
                                        {
                                            break;
                                        }
                                        catch (OperationCanceledException)
                                        {
                                            break;
                                        }
                                        catch (System.Exception)
                                        {
                                            break;
                                        }
                                    }
                                }

                            }
                        }
                        catch (System.Exception ex)
                        {


                            // Only exceptions from ReadNextAsync or the socket reach here. A loop
                            // that ends normally, through a null packet, Stop or StopListening,
                            // raises no ConnectionLost.
                            OnSyncFileEventRedirect?.Invoke(this, new SyncFileEventArgs()
                            {
                                TypeOfEvent = SyncFileEventTypes.ConnectionLost,
                                Address = address,
                                Packet = null
                            });
                        }
                        finally
                        {
                            // Runs on every exit path so the list never keeps a finished socket;
                            // the using block disposes the client as well.
                            RemoveIncomingSocket(address);
                        }
                    }
                });

            }

            /// <summary>
            /// The 17-byte header holds a type byte at offset 0, an Int64 Index at 1, an Int32
            /// Count at 9 and an Int32 DataLength at 13. Any payload follows the header.
            /// </summary>
            async Task<SyncFilePacket> ReadNextAsync(BluetoothSocket socket, int timeout)
            {
                SyncFilePacket packet = new SyncFilePacket();
                int bytesRead = 0;
                int bytesToRead = 0;
                var headerBuffer = new byte[17];

                try
                {
                    // One timeout covers all reads of the header, including the ones that complete
                    // a short header.
                    using (var cts = new CancellationTokenSource(timeout))
                    {
                        bytesRead = await socket.InputStream.ReadAsync(headerBuffer, 0, 17,  cts.Token);
                        // A single read may return fewer bytes than asked, so further reads
                        // complete the header.
                        for (int n = bytesRead; n > 0 && bytesRead < 17; bytesRead += n)
                            n = await socket.InputStream.ReadAsync(headerBuffer, bytesRead, 17 - bytesRead, cts.Token);
                    }
                    // Zero bytes on the first read means the stream has ended, and the method
                    // returns null.
                    if (bytesRead > 0)
                    {
                        // A header cut short by the end of the stream is rejected.
                        if (bytesRead != 17)
                        {
                            throw new System.IO.InvalidDataException("Wrong header");
                        }
                        packet.Type = (SyncFilePacketType)headerBuffer[0];
                        if (packet.Type == SyncFilePacketType.None)
                        {
                            return null;
                        }

                        // BitConverter uses the platform byte order, so the sender must write
                        // these fields in the same order.
                        packet.Index = BitConverter.ToInt64(headerBuffer, 1);
                        packet.Count = BitConverter.ToInt32(headerBuffer, 9);
                        packet.DataLength = BitConverter.ToInt32(headerBuffer, 13);
                        // A zero or negative length yields a packet that has no Data.
                        if (packet.DataLength > 0)
                        {
                            // Rejecting a length above PACKET_SIZE plus PACKET_SIZE_ADD stops a
                            // corrupt header from causing a huge allocation. For example, with
                            // 1000 and 24, a length of 1025 gives null.
                            if (packet.DataLength > SYNCFILE_NB.PACKET_SIZE + SYNCFILE_NB.PACKET_SIZE_ADD)
                            {
                                return null;
                            }
                            int offset = 0;
                            packet.Data = new byte[packet.DataLength];
                            while (offset < packet.DataLength)
                            {
                                // The payload is read in chunks of at most PACKET_SIZE, each under
                                // its own timeout. For example, a length of 2500 with PACKET_SIZE
                                // 1000 asks for 1000, 1000 and 500 bytes when each read fills its
                                // request.
                                bytesToRead = System.Math.Min(packet.DataLength - offset, SYNCFILE_NB.PACKET_SIZE);
                                using (var ctss = new CancellationTokenSource(timeout))
                                {
                                    bytesRead = await socket.InputStream.ReadAsync(packet.Data, offset, bytesToRead, ctss.Token);
                                }
                                

                                offset += bytesRead;
                            }
                        }

                    }
                    else
                    {
                        packet = null;
                    }

                }
                catch (System.IO.IOException)
                {
                    // The socket is gone: ClientThread raises ConnectionLost.
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // A read timed out: ClientThread raises ConnectionLost as well.
                    throw;
                }
                catch (System.Exception ex)
                {
                    // Other failures, such as the short-header InvalidDataException, turn into a
                    // null packet, which ends the client loop without raising ConnectionLost.
                    packet = null;
                }

                return packet;
            }

            public bool IsConnected => CurrentSocket != null && CurrentSocket.IsConnected;


            /// <summary>
            /// Returns Certificate's result unchanged; the event only reports failure, and success
            /// raises nothing here.
            /// </summary>
            public async Task<BTCONNECTION.RESULT> Connect(string btid)
            {
               
                // The whole two-step connect is given 5000 ms for its first step. Any result other
                // than Success raises a BtConnection event with Value false.
                BTCONNECTION.RESULT result = await Certificate(btid, 5000);

                if(result != BTCONNECTION.RESULT.Success)
                {
                    OnServerEventRedirect?.Invoke(this, new ServerEventArgs()
                    {
                        EventSource = ServerEventSource.BtExternal,
                        EventType = ServerEventTypes.BtConnection,
                        Value = false
                    });

                }
                return result;
            }

            /// <summary>
            /// Closes and unlists the outgoing socket to that address; errors are swallowed.
            /// </summary>
            public void Disconnect(string address)
            {
                try
                {
                    RemoveOutgoingSocket(address);

                }
                catch (System.Exception ex)
                {


                }
            }

            /// <summary>
            /// The write and the flush share one timeout, 100 ms by default. Not being connected or
            /// any exception gives false rather than an exception.
            /// </summary>
            public async Task<bool> WriteAsync(byte[] bytes, int timeout = 100)
            {
                try
                {
                    if (CurrentSocket != null && CurrentSocket.IsConnected)
                    {
                        CancellationToken ct = new System.Threading.CancellationTokenSource(timeout).Token;
                        ct.ThrowIfCancellationRequested();
                        await CurrentSocket.OutputStream.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
                        await CurrentSocket.OutputStream.FlushAsync(ct);
                        return true;
                    }
                }
                catch (System.Exception ex)
                {


                }
                return false;
            }
            /// <summary>
            /// Opens a probe connection on the RFCOMMDID record within the given timeout. Only if
            /// that succeeds does it open the data connection on BTDID and hand it to the Connect
            /// overload. FAILED covers an unknown device, a probe that did not end up connected,
            /// and swallowed errors.
            /// </summary>
            async Task<BTCONNECTION.RESULT> Certificate(string address, double timeout)
			{
              BluetoothDevice bluetoothDevice = Adapter.GetRemoteDevice(address);
              if (bluetoothDevice != null)
              {
                BluetoothSocket socket = null;
                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeout)))
                {
                  Task task = Task.Run(() =>
                  {
                    BluetoothSocket bluetoothSocket = bluetoothDevice.CreateRfcommSocketToServiceRecord(Java.Util.UUID.FromString(Xing.RFCOMMDID));
                    bluetoothSocket.Connect();
                    socket = bluetoothSocket;
                  }, cancellationTokenSource.Token);
                  try
                  {
                    // Waiting on the token throws when the timeout passes, so a peer that does not
                    // answer in time yields UNREACHABLE.
                    task.Wait(cancellationTokenSource.Token);
                  }
                  catch
                  {
                    RemoveOutgoingSocket(address);
                    return BTCONNECTION.RESULT.UNREACHABLE;
                  }
                }

                try
                {
                    // A probe that finished without a connected socket falls through to FAILED.
                    if (socket?.IsConnected ?? false)
                    {
                        // Any older outgoing socket to this address is dropped, and the probe is
                        // closed, before the data connection is opened.
                        RemoveOutgoingSocket(address);
                        NearBy.Close(socket);
                        // The data connection gets its own fixed ten seconds, whatever timeout the
                        // caller passed.
                        using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                        {
                            Task task = Task.Run(() =>
                            {
                                BluetoothSocket bluetoothSocket = bluetoothDevice.CreateRfcommSocketToServiceRecord(BTDID);
                                bluetoothSocket.Connect();
                                socket = bluetoothSocket;
                            }, cts.Token);
                            try
                            {
                                task.Wait(cts.Token);
                                if (socket != null && socket.IsConnected)
                                {
                                    // The socket is listed, and Connect(address, timeout) makes it current.
                                    AddOutgoingSocket(socket);
                                    return await Connect(address, timeout);
                                }
                                // NOTPAIRED is returned when the second connect finished but left
                                // no connected socket.
                                return BTCONNECTION.RESULT.NOTPAIRED;
                            }
                            catch
                            {
                                // A timeout or a failed connect on the data channel is reported as
                                // UNREACHABLE.
                                return BTCONNECTION.RESULT.UNREACHABLE;
                            }
                        }
                    }
                }
                catch
                {
                }
              }
              return BTCONNECTION.RESULT.FAILED;
			}
            /// <summary>
            /// Closes CurrentSocket but leaves the field set, so IsConnected then depends on the
            /// closed socket's own state.
            /// </summary>
            private void Close()
            {
                NearBy.Close(CurrentSocket);
            }
        }

    }
}
