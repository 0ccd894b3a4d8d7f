/*
 * Tracks Nearby peer connections and runs this device's Bluetooth listening side. Connection
 * records keyed by NBID are kept under cnxLock, where they are created, reassigned, reconciled
 * with the live Nearby endpoint list and pruned. Connect and send calls go through apiConnection
 * with a ten-second limit. Listening starts and stops in turn through one semaphore: it brings up
 * the socket, stream, file and LE sub-servers, and advertises only while IsServiceRequested and
 * IsAllStarted both hold. LeSocketServer is the GATT server behind the LE side: it classifies
 * connecting devices by name into Packet and hands writes on CID to Package and writes on DID to
 * the stream handler.
 */
using System;
using System.Collections.Generic;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms;
using Xamarin.Forms.Xml;
using System.Threading.Tasks;
using Xamarin.Essentials;
using System.Linq;

namespace EvleNia.android
{

    public partial class NearBy : INearBy
    {
        public partial class Server : Java.Lang.Object, IDisposable
        {
            /// <summary>
            /// Steps of a connection sequence; ConnectDevice starts one at Connect with Next set to
            /// Done, and requestConnection drives it from there.
            /// </summary>
            enum ConnectionState { Idle, Connect, Connecting, RequestMTU, GetServices, GetCharacteristic, GetValue, WaitForValueRead, ReadyToSetValue, SetValue, WaitForValueSet, Error, Done }

            /// <summary>
            /// Works only on a record already in Connections and never creates one, so an unknown
            /// nbid gives false. An already connected record returns true without contacting the
            /// peer.
            /// </summary>
            public async Task<bool> ConnectDevice(string userid, string nbid)
            {
                CurrentConnection = FindExistingConnection(nbid);
                if (CurrentConnection == null)
                {
                    return false;
                }

                // The user id is overwritten unconditionally here, unlike RetrieveConnection,
                // which keeps a held id that ClientDB still accepts.
                CurrentConnection.UserID = userid;
                if (CurrentConnection.IsConnected)
                {
                    return true;
                }

                // The record is reset before the request so the sequence always starts from
                // Connect, whatever state an earlier attempt left it in.
                CurrentConnection.IsConnected = false;
                CurrentConnection.Next = ConnectionState.Done;
                CurrentConnection.State = ConnectionState.Connect;
                if (await requestConnection(10000))
                {
                    return true;

                }
                return false;
            }

            /// <summary>
            /// Unlike ConnectDevice, this may create the record (through RetrieveConnection) and
            /// connects through apiConnection rather than the state sequence.
            /// </summary>
            public async Task<bool> ConnectPairDevice(string userid, string nbid)
            {
                // The token fires after 10000 ms; WaitAsync only stops waiting, it does not cancel
                // the request itself.
                using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource(10000))
                {
                    bool rc = false;
                    try
                    {
                        // An empty userid makes RetrieveConnection drop any record for nbid and
                        // return null, so the call ends with false.
                        CurrentConnection = RetrieveConnection(userid, nbid);
                        if (CurrentConnection == null)
                        {
                            return false;
                        }
                        if (CurrentConnection.IsConnected)
                        {
                            rc = true;
                        }
                        else
                        {
                            // The record's own UserID is sent, which can differ from userid when
                            // RetrieveConnection kept an id that ClientDB still recognises.
                            rc = await apiConnection.RequestConnectionAsync(CurrentConnection.UserID, CurrentConnection.NBID).WaitAsync(cts.Token);
                            if (rc)
                            {
                                CurrentConnection.IsConnected = true;
                            }
                        }

                        // ConnectionAccepted is raised also when the record was already connected,
                        // so listeners see it on every successful call.
                        if (rc == true)
                        {
                            OnServerEventRedirect?.Invoke(this, new ServerEventArgs { EventSource = ServerEventSource.ApiConnection, EventType = ServerEventTypes.ConnectionAccepted, NBID = nbid });
                        }
                    }
                    catch (TaskCanceledException) { }
                    catch (Exception) { }
                    // A timeout or failed request leaves rc false; an exception thrown after rc
                    // became true, such as from an event handler, still returns true.
                    return rc;
                }

            }

            /// <summary>
            /// Sends to CurrentConnection's endpoint, so a connect call must have set it first; any
            /// exception, the ten-second timeout included, yields false.
            /// </summary>
            public async Task<bool> SendPayload(byte[] bytes)
            {
                using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource(10000))
                {
                    try
                    {
                        return await apiConnection.SendPayloadAsync(CurrentConnection.NBID, bytes).WaitAsync(cts.Token);
                    }
                    catch (TaskCanceledException) { }
                    catch (Exception) { }
                    return false;
                }
            }

            /// <summary>
            /// Lookup only: never adds, removes or changes a record.
            /// </summary>
            private Connection FindExistingConnection(string nbid)
            {
                lock (cnxLock)
                {
                    return Connections.FirstOrDefault(o => o.NBID == nbid);
                }
            }

            /// <summary>
            /// Drops records whose user id ClientDB rejects once they have failed validation at
            /// least three times.
            /// </summary>
            private void TakeOutGarbage()
            {
                lock (cnxLock)
                {
                    // The NBIDs are copied out with ToList before anything is removed, so
                    // Connections is not modified while being enumerated. RetrieveConnection
                    // re-enters cnxLock on the same thread, which a Monitor lock allows.
                    var fail = Connections.Where(o => !ClientDB.IsValidUserID(o.UserID) && o.FailValidationCount >= 3)
                                            .Select(o => o.NBID).ToList();
                    foreach (var nbid in fail)
                    {
                        RetrieveConnection("", nbid);
                    }

                }
            }

            /// <summary>
            /// Creates, updates or removes the record for nbid in one locked step. With no record,
            /// a non-empty userid creates one and an empty one returns null. With a record, an
            /// empty userid removes it and returns null; a matching or previously empty id
            /// refreshes LastActive. For example, a record held by "A" asked for with "B" switches
            /// to "B" only if ClientDB accepts "A" neither as a user id nor as a customer id.
            /// </summary>
            private Connection RetrieveConnection(string userid, string nbid)
            {
                lock (cnxLock)
                {
                    var connection = Connections.FirstOrDefault(o => o.NBID == nbid);
                    if (connection == null)
                    {
                        if ((!string.IsNullOrEmpty(userid)))
                        {
                            connection = new Connection { UserID = userid, NBID = nbid, LastActive = DateTime.Now };
                            Connections.Add(connection);
                        }
                    }
                    else
                    {

                        if ((!string.IsNullOrEmpty(userid)))
                        {

                            if (!string.IsNullOrEmpty(connection.UserID))
                            {
                                if (connection.UserID == userid)
                                {
                                    connection.LastActive = DateTime.Now;
                                }
                                else
                                {
                                    // In this branch the held id is replaced but LastActive is not
                                    // refreshed; a held id that ClientDB accepts stays and the
                                    // record is returned unchanged.
                                    if ((!ClientDB.IsValidUserID(connection.UserID)) && (!ClientDB.IsValidCustomerID(connection.UserID)))
                                    {

                                        connection.UserID = userid;
                                    }
                                }
                            }
                            else
                            {
                                connection.UserID = userid;
                                connection.LastActive = DateTime.Now;

                            }
                        }
                        else
                        {
                            // An empty userid is the removal request TakeOutGarbage relies on.
                            Connections.Remove(connection);
                            connection = null;
                        }
                    }
                    return connection;
                }
            }
            /// <summary>
            /// Marks records disconnected once their NBID is gone from the live Nearby endpoint
            /// list, then refreshes the socket server's pair states.
            /// </summary>
            private async Task CleanConnection()
            {

                var list = await GetConnectedNBIDs();
                if (list == null)
                {
                    // With no endpoint list, for example when apiConnection is null, every record
                    // marked connected is marked disconnected.
                    list = new List<ConnectedDevice>();
                }
                // Only clears IsConnected; it never sets it, and no record is removed here.
                lock (cnxLock)
                {
                    foreach (var o in Connections)
                    {
                        if (o.IsConnected)
                        {
                            if (list.FirstOrDefault(n => n.NBID == o.NBID) == null)
                            {
                                o.IsConnected = false;

                            }

                        }
                    }
                }

                // Pair states follow their socket, independent of the Nearby list above.
                if (BTSocket != null)
                {
                    await DeviceConnected.UpdateConnectedDevicesPair(BTSocket.GetConnections());
                }
            }
            /// <summary>
            /// Adds a record for each live endpoint that apiConnection still reports connected but
            /// Connections lacks.
            /// </summary>
            private async Task CheckConnection()
            {

                var list = await GetConnectedNBIDs();
                // With no endpoint list nothing is added and no record is touched.
                if (list == null)
                    return;

                lock (cnxLock)
                {
                    foreach (var o in list)
                    {
                        if (apiConnection.IsConnectedNearbyID(o.NBID))
                        {
                            // Records added here carry only the NBID and IsConnected; a user id
                            // arrives later through RetrieveConnection or ConnectDevice.
                            if (Connections.FirstOrDefault(n => n.NBID == o.NBID) == null)
                            {
                                Connections.Add(new Connection { NBID = o.NBID, IsConnected = true });
                            }
                        }

                    }
                }
            }
            public async Task RefreshConnection()
            {
                await CleanConnection();
            }

            /// <summary>
            /// Missing endpoints are added first, then records that failed validation are removed.
            /// </summary>
            public async Task RetrieveLastActiveToday()
            {
                await CheckConnection();
                TakeOutGarbage();
            }

            class ConnectedDevice
            {
                public string NBID { get; set; }
            }

            // The endpoints whose Nearby link is up.
            private Task<List<ConnectedDevice>> GetConnectedNBIDs()
            {
                // Returns null when apiConnection is null; both callers handle that case.
                return Task.FromResult(apiConnection?.ConnectedNBIDs.Select(n => new ConnectedDevice { NBID = n }).ToList());
            }

            static class DeviceConnected
            {
                // A pair stays connected only while its socket is.
                public static Task UpdateConnectedDevicesPair(List<BTCONNECTION> pairs)
                {
                    // Runs synchronously and returns a completed task.
                    foreach (var pair in pairs)
                        pair.IsConnected = pair.Socket != null && pair.Socket.IsConnected;
                    return Task.CompletedTask;
                }
            }

            #region listening
            // StartAsync and StopAsync take turns, so a stop queued right after a start (or the
            // reverse) finds the other one finished.
            System.Threading.SemaphoreSlim listenTurn = new System.Threading.SemaphoreSlim(1, 1);

            // Brings up the sub-servers and the Nearby and LE advertisements (StartListening, Listen,
            // UpdateAdvertising) if listening is still requested when its turn comes.
            private async Task StartAsync()
            {
                // The turn is taken before IsServiceRequested is read, so the request is checked
                // as it stands once any pending stop has finished.
                await listenTurn.WaitAsync().ConfigureAwait(false);
                try
                {
                    // When listening is no longer requested by the time the turn comes, the start
                    // does nothing.
                    if (IsServiceRequested)
                        await StartListening().ConfigureAwait(false);
                }
                finally
                {
                    // Released in finally so a failing StartListening does not block every later
                    // start and stop.
                    listenTurn.Release();
                }
            }

            // Undoes StartAsync, unless listening was requested again meanwhile.
            private async Task StopAsync()
            {
                await listenTurn.WaitAsync().ConfigureAwait(false);
                try
                {
                    // A start requested while this stop was waiting wins: nothing is torn down.
                    if (!IsServiceRequested)
                        await StopLocalFireServiceAsync().ConfigureAwait(false);
                }
                finally
                {
                    listenTurn.Release();
                }
            }

            // Starts the Bluetooth sub-servers InitializeServers built (none without an adapter), with
            // the adapter on.
            private void Listen()
            {
                // Without an adapter no sub-server is started.
                if (_BluetoothAdapter == null)
                    return;

                // The adapter is switched on before the servers that need it.
                if (!_BluetoothAdapter.IsEnabled)
                    _BluetoothAdapter.Enable();
                // Each sub-server starts in its own try, so one failing does not keep the others
                // from starting.
                try { StartBTSocketServer(); } catch { }
                try { StartBTStreamServer(); } catch { }
                try { StartBTFileServer(); } catch { }
                try { StartLESocketServer(UserID); } catch { }
            }

            // Advertises this device under userid over Nearby and LE while listening is requested and
            // started; otherwise both advertisements are withdrawn. startAdvertising sets IsAdvertising
            // before its first await.
            private void UpdateAdvertising(string userid)
            {
                // UserID is stored even when advertising is withdrawn, so the next start
                // advertises under it.
                UserID = userid;
                if (IsServiceRequested && IsAllStarted)
                {
                    if (!IsAdvertising)
                    {
                        // Not awaited. The LE advertisement starts only together with a new Nearby
                        // one, under the same IsAdvertising check.
                        _ = startAdvertising();
                        try { LEServer?.StartAdvertising(); } catch { }
                    }
                }
                else
                    _ = stopAdvertising();
            }

            // The LE advertisement is withdrawn together with the Nearby one.
            private void StopLEAdvertising()
            {
                // Errors, such as advertising never having started, are ignored.
                try { LEServer?.StopAdvertising(); } catch { }
            }

            // Once advertising runs with Bluetooth on, a classic discovery in progress is cancelled, as
            // the socket server does before it connects: an inquiry holds the radio that advertising and
            // RFCOMM links need. stopAdvertising waits for this sequence before it withdraws the advert.
            Task CancelSequence = Task.CompletedTask;

            private Task startCancelSequence()
            {
                // Each call replaces CancelSequence, so stopCancelSequence hands back only the
                // most recent sequence.
                return CancelSequence = Task.Run(() =>
                {
                    try
                    {
                        if (_BluetoothAdapter != null && _BluetoothAdapter.IsDiscovering)
                            _BluetoothAdapter.CancelDiscovery();
                    }
                    catch { }
                });
            }

            private Task stopCancelSequence()
            {
                // An already completed task when no sequence was started.
                return CancelSequence;
            }

            // After a Nearby link comes up, listening goes on: what is not running yet is started and a
            // dropped advertisement is renewed, so other peers still find this device.
            private async Task StartListeningAfterConnectedAsync()
            {
                // The start runs through the same turn as any pending stop before advertising is
                // renewed.
                await StartAsync().ConfigureAwait(false);
                UpdateAdvertising(UserID);
            }

            // The peer finished disconnecting: the link is marked down and its endpoint released.
            private async Task DisconnectEventFinishAsync()
            {
                // CurrentConnection must be set; its record is marked down before the endpoint is
                // released.
                IsConnected = false;
                CurrentConnection.IsConnected = false;
                // ConnectionDispose runs off the calling thread; the method completes when it
                // returns.
                await Task.Run(() => ConnectionDispose(CurrentConnection.NBID));
            }

            // The local services are this device's sub-servers and advertisements.
            private Task StartLocalFireServiceAsync()
            {
                // Goes through the same turn and IsServiceRequested check as StartAsync.
                return StartAsync();
            }

            private async Task StopLocalFireServiceAsync()
            {
                // IsAllStarted is cleared first so an UpdateAdvertising call during shutdown
                // withdraws advertising instead of renewing it.
                IsAllStarted = false;
                // The Nearby advertisement is awaited before the LE one and the sub-servers are
                // stopped.
                await stopAdvertising().ConfigureAwait(false);
                StopLEAdvertising();
                // Each sub-server stops in its own try so one failing does not leave the rest
                // running.
                try { StopBTSocketServer(); } catch { }
                try { StopBTStreamServer(); } catch { }
                try { StopBTFileServer(); } catch { }
                try { StopLESocketServer(); } catch { }
            }
            #endregion

        }

        public partial class LeSocketServer : BluetoothGattServerCallback, IDisposable
        {
            private const int GATT_MAX_APPS = 10;
            /// <summary>
            /// Package parses packets written to CID; Packet keeps the per-address connection
            /// records.
            /// </summary>
            PACKAGE Package;
            public NearbyLEPacket Packet;
            Android.App.Activity _Activity = null;
            Android.Content.Context _Context = null;
            BluetoothManager _BluetoothManager = null;
            BluetoothAdapter _BluetoothAdapter = null;
            BluetoothGattServer GattServer;
            private Android.Bluetooth.LE.BluetoothLeAdvertiser _bluetoothLeAdvertiser;
            AdvertiserCallback _bluetoothLeAdvertiserCallback;
            EventHandler<StreamEventArgs> OnStreamEventRedirect = null;
            EventHandler<ServerEventArgs> OnServerEventRedirect = null;
            /// <summary>
            /// Replaced by the id passed to Start; read requests on CID answer with it.
            /// </summary>
            string UserID = ClientDB.EvleNia_UserID;
            /// <summary>
            /// Service, packet characteristic and stream characteristic UUIDs; SID is also the UUID
            /// advertised by StartAdvertising.
            /// </summary>
            private Java.Util.UUID SID = Java.Util.UUID.FromString(Xing.LESID);
            private Java.Util.UUID CID = Java.Util.UUID.FromString(Xing.LECID);
            private Java.Util.UUID DID = Java.Util.UUID.FromString(Xing.LEDID);

            /// <summary>
            /// Addresses of LE devices currently connected to the GATT server, with their last
            /// write time, guarded by oBluetoothLEDevice.
            /// </summary>
            List<BluetoothLEDevice> BluetoothLEDevices = new List<BluetoothLEDevice>();
            object oBluetoothLEDevice = new object();

            /// <summary>
            /// Packet and Package receive the same server and socket handlers, so both report
            /// through the same listeners.
            /// </summary>
            public LeSocketServer(EventHandler<ServerEventArgs> onServerEventRedirect, EventHandler<SocketEventArgs> onSocketEventRedirect, EventHandler<StreamEventArgs> onStreamEventRedirect)
            {
                _Context = Platform.AppContext;
                _Activity = Platform.CurrentActivity;
                _BluetoothManager = (BluetoothManager)_Context.GetSystemService(Android.Content.Context.BluetoothService);
                _BluetoothAdapter = _BluetoothManager.Adapter;
                Packet = new NearbyLEPacket(onServerEventRedirect, onSocketEventRedirect);
                Package = new PACKAGE(onServerEventRedirect, onSocketEventRedirect);
                OnStreamEventRedirect = onStreamEventRedirect;
                OnServerEventRedirect = onServerEventRedirect;
            }
            /// <summary>
            /// Releases the handlers and packet objects; callbacks arriving afterwards end in their
            /// catch blocks.
            /// </summary>
            public void Dispose()
            {
                OnStreamEventRedirect = null;
                Package = null;
                Packet = null;
            }
            private bool IsGattServerStarted { get; set; }
            /// <summary>
            /// Opens the GATT server with this object as its callback and publishes one primary
            /// service holding CID and DID.
            /// </summary>
            public void Start(string userid)
            {
                UserID = userid;
                try
                {
                    GattServer = _BluetoothManager.OpenGattServer(_Context, this);
                    // Services left from an earlier server are cleared before the service is added
                    // again.
                    GattServer.ClearServices();

                    BluetoothGattService mBtGattService = new BluetoothGattService(SID, GattServiceType.Primary);
                    // CID carries packets and answers reads with the user id; DID carries stream data.
                    BluetoothGattCharacteristic writeCharacteristic = new BluetoothGattCharacteristic(CID, GattProperty.Read | GattProperty.Write, GattPermission.Read | GattPermission.Write);
                    mBtGattService.AddCharacteristic(writeCharacteristic);
                    mBtGattService.AddCharacteristic(new BluetoothGattCharacteristic(DID, GattProperty.Write, GattPermission.Write));
                    GattServer.AddService(mBtGattService);
                    // Only a fully built server is marked started; Stop does nothing otherwise.
                    IsGattServerStarted = true;


                }
                catch (Exception)
                {
                    // Any failure while opening or publishing leaves the server marked not
                    // started.
                    IsGattServerStarted = false;
                }
            }
            /// <summary>
            /// Drops every GATT-connected device; failures, including a missing GattServer, are
            /// ignored.
            /// </summary>
            private void DisconnectBluetoothDevices()
            {
                try
                {
                    var devices = _BluetoothManager.GetConnectedDevices(ProfileType.Gatt);
                    if (devices != null)
                    {
                        if (devices.Count > 0)
                        {
                            foreach (var device in devices)
                            {
                                GattServer.CancelConnection(device);
                            }
                        }
                    }

                }
                catch (Exception) { }
            }
            /// <summary>
            /// Does nothing unless Start succeeded. Connections are cleared and devices dropped
            /// before the services are removed and the server closed.
            /// </summary>
            public void Stop()
            {
                if (IsGattServerStarted)
                {
                    try
                    {
                        Packet.ClearConnection();
                        DisconnectBluetoothDevices();
                        if (GattServer != null)
                        {
                            GattServer.ClearServices();
                            GattServer.Close();
                            GattServer = null;
                        }
                        return;
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    finally
                    {
                        // Runs whether teardown succeeded or threw, so a later Start is never
                        // blocked by a half-finished stop.
                        IsGattServerStarted = false;

                    }
                }
            }
            internal void StartAdvertising()
            {
                // Connectable, low-latency, high-power advertising; a timeout of 0 means it runs
                // until stopped.
                AdvertiseSettings settings = new AdvertiseSettings.Builder()
                    .SetAdvertiseMode(AdvertiseMode.LowLatency)
                    .SetConnectable(true)
                    .SetTimeout(0)
                    .SetTxPowerLevel(AdvertiseTx.PowerHigh)
                    .Build();
                // Only the service UUID SID is advertised, without device name or transmit power,
                // so scanners find the service by UUID.
                AdvertiseData data = new AdvertiseData.Builder()
                    .AddServiceUuid(ParcelUuid.FromString(Xing.LESID))
                    .SetIncludeDeviceName(false)
                    .SetIncludeTxPowerLevel(false)
                    .Build();
                _bluetoothLeAdvertiser = _BluetoothAdapter.BluetoothLeAdvertiser;
                // The callback is kept because StopAdvertising must pass the same instance to stop
                // this advertisement.
                _bluetoothLeAdvertiserCallback = new AdvertiserCallback();
                _bluetoothLeAdvertiser.StartAdvertising(settings, data, _bluetoothLeAdvertiserCallback);
            }
            internal void StopAdvertising()
            {
                // Expects StartAdvertising to have run; Server calls this inside a try.
                _bluetoothLeAdvertiser.StopAdvertising(_bluetoothLeAdvertiserCallback);
                if (_bluetoothLeAdvertiserCallback != null)
                {
                    _bluetoothLeAdvertiserCallback = null;
                }
                if (_bluetoothLeAdvertiser != null)
                {
                    _bluetoothLeAdvertiser = null;
                }
                // Listeners are told advertising is off once it has been stopped.
                OnAdvertisingStopped();
            }
            private void OnAdvertisingStopped()
            {
                OnServerEventRedirect?.Invoke(this, new ServerEventArgs { EventSource = ServerEventSource.BLE, EventType = ServerEventTypes.ADVERT_STATE_CHANGED, Value = false });
            }
            /// <summary>
            /// Only LE and dual-mode devices are handled; classic-only devices are ignored.
            /// </summary>
            public override void OnConnectionStateChange(BluetoothDevice device, [GeneratedEnum] ProfileState status, [GeneratedEnum] ProfileState newState)
            {
                try
                {
                    string deviceName = device.Name;
                    string deviceAddress = device.Address;
                    bool isConnected = newState == ProfileState.Connected;
                    BluetoothDeviceType type = device.Type;
                    switch (type)
                    {
                        case BluetoothDeviceType.Dual:
                        case BluetoothDeviceType.Le:
                            {
                                // On connect the device is classified by name before it is
                                // recorded. A name that maps to a user id is a pair device; a name
                                // holding a short id is a user device under that id; a name Xing
                                // recognises is a fail-safe user device; a name matching none of
                                // these is not passed to Packet but is still added to
                                // BluetoothLEDevices.
                                if (isConnected)
                                {


                                    if (!string.IsNullOrEmpty(deviceName))
                                    {
                                        // check for userid and check for shortid
                                        var userid = Xing.GetUserIDFromName(deviceName, deviceAddress);
                                        if (!string.IsNullOrEmpty(userid))
                                        {
                                            // so we assume the device is a pair device
                                            Packet.UpdateConnection(userid, ClientDB.EvleNia_UserID, ClientDB.EvleNia_UserID, device.Address, null, false, false, true);
                                        }
                                        else
                                        {
                                            var shortid = Xing.TryParseShortID(deviceName);
                                            if (!string.IsNullOrEmpty(shortid))
                                            {
                                                // we assume the device is a user device
                                                Packet.UpdateConnection(Xing.FailSafe.EvleNiaAppUser.UserID, shortid, ClientDB.EvleNia_UserID, device.Address, null, false, false, true);

                                            }
                                            else
                                            {
                                                if (Xing.IsEvleNia(deviceName))
                                                {
                                                    Packet.UpdateConnection(Xing.FailSafe.EvleNiaAppUser.UserID, ClientDB.EvleNia_UserID, ClientDB.EvleNia_UserID, device.Address, null, false, false, true);
                                                }

                                            }
                                        }

                                    }
                                    else
                                    {
                                        // no name: we assume the device is a user device
                                        Packet.UpdateConnection(Xing.FailSafe.EvleNiaAppUser.UserID, ClientDB.EvleNia_UserID, ClientDB.EvleNia_UserID, device.Address, null, false, false, true);
                                    }

                                }
                                else
                                {
                                    // On disconnect the connection is dropped from Packet and the
                                    // device leaves BluetoothLEDevices.
                                    Packet.Disconnect(device.Address);
                                }
                                // Add remove from set
                                BluetoothConnected(device, isConnected);
                            }
                            break;
                        default:
                            break;
                    }


                }
                catch (Exception)
                {

                }
            }

            public override void OnMtuChanged(BluetoothDevice device, int mtu)
            {
                try
                {
                    // The negotiated MTU is capped at 185 before it is stored: 517 becomes 185,
                    // while 23 stays 23.
                    if (mtu > 185)
                    {
                        mtu = 185;
                    }
                    Packet.UpdateConnection(device.Address, mtu);
                }
                catch (Exception) { }
            }

            public override void OnCharacteristicReadRequest(BluetoothDevice device, int requestId, int offset, BluetoothGattCharacteristic characteristic)
            {
                try
                {
                    // CID reads answer with the ASCII user id; the requested offset is ignored and
                    // the whole value is sent from offset 0.
                    if (characteristic.Uuid.Equals(CID))
                    {
                        GattServer.SendResponse(device, requestId, GattStatus.Success, 0, System.Text.Encoding.ASCII.GetBytes(UserID));
                    }
                    else
                    {
                        // Any other characteristic answers with the stored MTU as ASCII text, for
                        // example the bytes of "185".
                        var connection = Packet.GetConnection(device.Address);
                        GattServer.SendResponse(device, requestId, GattStatus.Success, 0, System.Text.Encoding.ASCII.GetBytes(connection.MTU.ToString()));
                    }
                    // Each read also refreshes the device's Packet record as the fail-safe app
                    // user.
                    Packet.UpdateConnection(Xing.FailSafe.EvleNiaAppUser.UserID, ClientDB.EvleNia_UserID, ClientDB.EvleNia_UserID, device.Address, null, false, false, true);

                }
                catch (Exception) { }
            }

            public override void OnCharacteristicWriteRequest(BluetoothDevice device, int requestId, BluetoothGattCharacteristic characteristic, bool preparedWrite, bool responseNeeded, int offset, byte[] value)
            {
                try
                {
                    // The write time is recorded for devices already in BluetoothLEDevices.
                    UpgradeLazyConnection(device);
                    if (characteristic.Uuid.Equals(CID))
                    {

                        Packet.UpdateConnection(Xing.FailSafe.EvleNiaAppUser.UserID, ClientDB.EvleNia_UserID, ClientDB.EvleNia_UserID, device.Address, null, false, false, true);
                        // A CID write is passed to Package as one whole packet; offset and
                        // preparedWrite are not used.
                        Package.ProcessPacket(device.Address, -2, value);
                    }
                    else if (characteristic.Uuid.Equals(DID))
                    {
                        Packet.UpdateConnection(Xing.FailSafe.EvleNiaAppUser.UserID, ClientDB.EvleNia_UserID, ClientDB.EvleNia_UserID, device.Address, null, false, false, true);
                        // A DID write is raised as received stream data; a null value gives a
                        // length of 0.
                        OnStreamEventRedirect?.Invoke(this, new StreamEventArgs { Address = device.Address, TypeOfEvent = StreamEventTypes.DataOnReceive, Packet = value, Length = value == null ? 0 : value.Length, Status = true });

                    }

                    // The response is sent only after the data has been handed on; an exception
                    // before this point leaves the write unanswered.
                    if (responseNeeded)
                    {
                        GattServer.SendResponse(device, requestId, GattStatus.Success, 0, null);
                    }


                }
                catch (Exception) { }

            }



            public override void OnNotificationSent(BluetoothDevice device, GattStatus status)
            {
            }
            /// <summary>
            /// Keeps BluetoothLEDevices in step with connection state by address. Connecting adds a
            /// device that is absent, disconnecting removes one that is present, and the other two
            /// cases change nothing.
            /// </summary>
            void BluetoothConnected(BluetoothDevice device, bool isOnline)
            {
                lock (oBluetoothLEDevice)
                {
                    // Devices are matched by address, so a reconnect with the same address finds
                    // the existing entry.
                    var ble = BluetoothLEDevices.FirstOrDefault(o => o.Device.Address == device.Address);
                    if (ble != null)
                    {
                        if (isOnline)
                        {
                            return;
                        }
                        BluetoothLEDevices.Remove(ble);
                    }
                    else
                    {
                        if (isOnline)
                        {
                            try
                            {
                                BluetoothLEDevices.Add(new BluetoothLEDevice { Device = device });
                                return;
                            }
                            catch (Exception) { }
                        }
                    }

                }
            }
            /// <summary>
            /// Only refreshes LastActive; a device absent from the set is not added here.
            /// </summary>
            void UpgradeLazyConnection(BluetoothDevice device)
            {
                lock (oBluetoothLEDevice)
                {
                    var ble = BluetoothLEDevices.FirstOrDefault(o => o.Device.Address == device.Address);
                    if (ble != null)
                    {
                        ble.LastActive = DateTime.Now;
                    }
                }
            }
        }
    }
}
