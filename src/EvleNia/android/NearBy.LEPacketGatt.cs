/*
 * Sends framed packets over a classic Bluetooth socket and checks BLE GATT peers for the SID
 * service and its CID or DID characteristics. BtSocketServer.SendPacket calls WritePacket, which
 * holds a one-slot semaphore while it connects, writes the header, then writes the body in chunks
 * through Write. A broken pipe drops the connection and allows exactly one retry. NearbyLEPacket
 * is the GATT callback: service and characteristic discovery, MTU negotiation and link changes
 * each update the shared CurrentConnection's flags and State. Disconnect events close the GATT
 * and, under cnxLock, reset each matching entry in Connections.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Java.Util;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.Gms.Nearby.Connection;
using Exception = System.Exception;
using Android.Runtime;
using Java.Lang;
using Android.OS;
using Xamarin.Essentials;

namespace EvleNia.android
{
    public partial class NearBy : INearBy
    {

        #region "Primitive Socket Server"
        public partial class BtSocketServer : Java.Lang.Object, IDisposable
        {

            /// <summary>
            /// Returns true only when WritePacket reports Success. A BrokenPipe result, which Write
            /// produces after removing the connection, earns exactly one more attempt so Connect
            /// can build a new link; any other failure returns false without a retry.
            /// </summary>
            async Task<bool> SendPacket(string address, PT packetType, byte[] json = null)
            {
                var result = await WritePacket(address, packetType, json);
                if (result == BTCONNECTION.RESULT.BrokenPipe)
                {
                    result = await WritePacket(address, packetType, json);
                }

                return result == BTCONNECTION.RESULT.Success;
            }

            /// <summary>
            /// Makes the looked-up connection current. If its socket is already connected it
            /// returns Success without raising an event. Otherwise it sets State to Connect, awaits
            /// Communicating(5000) and raises FriendOnline only on Success. Exceptions are
            /// swallowed, so the last result is returned.
            /// </summary>
            async Task<BTCONNECTION.RESULT> Reconnect(string btid)
            {

                // General is the default, so an exception before Communicating returns still
                // reports failure.
                var result = BTCONNECTION.RESULT.General;
                try
                {
                    CurrentConnection = GetConnection(btid);
                    if (CurrentConnection.Socket != null && CurrentConnection.Socket.IsConnected)
                        return BTCONNECTION.RESULT.Success;

                    CurrentConnection.State = BTCONNECTION.STATE.Connect;
                    result = await Communicating(5000);
                    if (result == BTCONNECTION.RESULT.Success)
                        OnServerEventRedirect?.Invoke(this, new ServerEventArgs() { EventType = ServerEventTypes.FriendOnline, EventSource = ServerEventSource.Bluetooth, BTID = btid });
                }
                catch (Exception) { }

                return result;
            }

            async Task<BTCONNECTION.RESULT> WritePacket(string address, PT packetType, byte[] json = null)
            {
                var result = BTCONNECTION.RESULT.General;
                // An empty address returns before the semaphore is taken, so nothing needs
                // releasing.
                if (string.IsNullOrEmpty(address))
                    return result;

                try
                {
                    // The semaphore allows one holder at a time. Because Write always targets the
                    // shared CurrentConnection, two packets written at once could interleave their
                    // header and body bytes.
                    await semaphore.WaitAsync();
                }
                catch
                {
                    // The wait failed, so nothing was acquired, and this exit correctly skips the
                    // Release in the finally block below.
                    return BTCONNECTION.RESULT.General;
                }

                BTPACKET packet = new BTPACKET { Address = address, Type = packetType };
                // Length counts body bytes only; a null json gives a packet that is just the
                // header.
                packet.Length = json == null ? 0 : json.Length;

                try
                {
                    var packetByte = packet.Header;
                    result = await Connect(address);
                    if (result == BTCONNECTION.RESULT.Success)
                    {
                        result = await Write(packetByte, 0, packetByte.Length); // First packet to remote
                        if (result == BTCONNECTION.RESULT.Success)
                            if (packet.Length > 0)
                            {
                                int remainingLength = packet.Length;
                                int index = 0;
                                while (remainingLength > 0)
                                {
                                    // The body goes out in chunks of at most 640 bytes. For 1500
                                    // bytes the writes are 640 at index 0, 640 at index 640 and
                                    // 220 at index 1280.
                                    int length = remainingLength > 640 ? 640 : remainingLength;
                                    result = await Write(json, index, length);
                                    // Stops at the first failed chunk, and result keeps that
                                    // failure, so a partly sent body is reported as a failure.
                                    if (result != BTCONNECTION.RESULT.Success)
                                        break;

                                    remainingLength -= length;
                                    index += length;
                                }
                            }
                    }
                    packetByte = null;
                }
                catch (Exception) { }
                finally
                {
                    // Release runs in finally so an exception from Connect or Write cannot leave
                    // the semaphore held and block every later send.
                    semaphore.Release();
                }

                return result;
            }

            /// <summary>
            /// Writes to the socket of whatever CurrentConnection holds when called, then flushes.
            /// Both steps can be cancelled through PacketTimeoutToken.
            /// </summary>
            async Task<BTCONNECTION.RESULT> Write(byte[] data, int index, int length)
            {
                var result = BTCONNECTION.RESULT.Success;
                try
                {
                    await CurrentConnection.Socket.OutputStream.WriteAsync(data, index, length, PacketTimeoutToken);
                    await CurrentConnection.Socket.OutputStream.FlushAsync(PacketTimeoutToken);
                }
                catch (Exception e)
                {
                    // The exception message is lowercased before searching for IS_BROKEN_PIPE. On
                    // a match the connection is removed, so a retry cannot reuse the dead socket.
                    // Every other exception yields General.
                    if (e.Message.ToLower().IndexOf(IS_BROKEN_PIPE) >= 0)
                    {
                        RemoveConnection(CurrentConnection.BTID);
                        result = BTCONNECTION.RESULT.BrokenPipe;
                    }
                    else
                        result = BTCONNECTION.RESULT.General;
                }
                return result;

            }
        }
        #endregion


        #region "Bluetooth LE"

        public partial class NearbyLEPacket : Android.Bluetooth.BluetoothGattCallback
        {

            

            /// <summary>
            /// Resolves the Bluetooth manager, adapter and LE scanner from the application context,
            /// and stores the two handlers that server and socket events are forwarded to.
            /// </summary>
            public NearbyLEPacket(EventHandler<ServerEventArgs> onServerEventRedirect, EventHandler<SocketEventArgs> onSocketEventRedirect)
            {
                _BluetoothContext = Platform.AppContext;
                _BluetoothManager = _BluetoothContext.GetSystemService(Context.BluetoothService) as BluetoothManager;
                _BluetoothAdapter = _BluetoothManager.Adapter;
                _BluetoothLeScanner = _BluetoothAdapter.BluetoothLeScanner;
                OnServerEventRedirect = onServerEventRedirect;
                OnSocketEventRedirect = onSocketEventRedirect;
            }

            protected override void Dispose(bool disposing)
            {
                // The flag is set before the base dispose, so code that checks disposed sees it as
                // soon as disposal starts.
                disposed = true;
                base.Dispose(disposing);
            }

            #region "Properties"


            /// <summary>
            /// Defaults are the Balanced scan mode and opportunistic mode turned on.
            /// </summary>
            Android.Bluetooth.LE.ScanMode AlternateScanMode = Android.Bluetooth.LE.ScanMode.Balanced;
            bool IsOpportunistic { get; set; } = true;

            #endregion


            /// <summary>
            /// Counts Connecting as connected, so a peer still in its handshake is not treated as
            /// free. The check uses the GattServer profile, and a null device gives false.
            /// </summary>
            bool IsDeviceConnected(Android.Bluetooth.BluetoothDevice d)
            {
                if (d != null)
                {
                    var state = _BluetoothManager.GetConnectionState(d, ProfileType.GattServer);

                    return (state == ProfileState.Connected || state == ProfileState.Connecting);
                }

                return false;
            }

            #region "Services and Characteristic"
            bool IsReady()
            {
                return true;
            }
            /// <summary>
            /// No request is issued when a reply has already come or the MTU is already above the
            /// 23-byte default ATT MTU; IsMTUReply is then forced true. Otherwise 185 is requested.
            /// Both paths leave State at WaitForMtuReply.
            /// </summary>
            void MTU()
            {
                if (CurrentConnection.IsMTUReply || CurrentConnection.MTU > 23)
                {
                    CurrentConnection.IsMTUReply = true;
                    CurrentConnection.State = STATE.WaitForMtuReply;
                }
                else
                {
                    CurrentConnection.State = STATE.WaitForMtuReply;
                    CurrentConnection.Gatt.RequestMtu(185);
                    if (IsShow) System.Diagnostics.Debug.WriteLine("Wait 185 MTU~~~~" + CurrentConnection.LEID + "================================================");
                }
            }

            /// <summary>
            /// Accepts the peer only if it exposes the SID service. When services exist but SID is
            /// not among them, the peer is marked as not EvleNia, its fail count is set to 10, and
            /// the GATT is closed. No services at all is only an error, and the peer is kept.
            /// </summary>
            void ApplyDiscoveredService(BluetoothGatt? gatt)
            {
                if (gatt != null && gatt.Services != null && gatt.Services.Count > 0)
                {
                    // The peer counts as verified as soon as it lists any services, even when SID
                    // turns out to be absent.
                    CurrentConnection.IsVerified = true;
                    // This is cleared before the loop, so only a SID match found in this pass sets
                    // it again.
                    CurrentConnection.IsServiceDiscovered = false;
                    foreach (BluetoothGattService service in gatt.Services)
                    {
                        if (IsShow) System.Diagnostics.Debug.WriteLine("\tService UUID " + service.Uuid);
                        if (service != null)
                        {
                            if (service.Uuid.Equals(SID))
                            {
                                CurrentConnection.Service = service;
                                CurrentConnection.IsEvleNia = true;
                                CurrentConnection.FailValidationCount = 0;
                                CurrentConnection.IsServiceDiscovered = true;
                                break;
                            }
                        }
                    }
                    if (!CurrentConnection.IsServiceDiscovered)
                    {
                        CurrentConnection.IsEvleNia = false;
                        CurrentConnection.FailValidationCount = 10;
                        try
                        {
                            gatt.Disconnect();
                            gatt.Close();
                            // Gatt is cleared after Close, so later steps do not call into the
                            // closed handle.
                            CurrentConnection.Gatt = null;
                        }
                        catch { }
                        CurrentConnection.State = STATE.Error;
                        return;
                    }
                }
                else
                {
                    CurrentConnection.IsServiceDiscovered = false;
                    CurrentConnection.State = STATE.Error;
                }
            }

            /// <summary>
            /// Requires CurrentConnection.Service, which ApplyDiscoveredService sets. Matching
            /// either CID or DID is enough; success moves State to the Next value set beforehand. A
            /// non-empty list with neither sets Error and a fail count of 10. An empty list sets
            /// WaitForCharacteristicDiscovered.
            /// </summary>
            void DiscoverCharacteristics()
            {
                IList<BluetoothGattCharacteristic> charcs = CurrentConnection.Service.Characteristics;
                // When the service returns no characteristic list, CID and DID are looked up one
                // by one, and the ones that exist are gathered into a new list.
                if (CurrentConnection.Service.Characteristics == null)
                {
                    charcs = new List<BluetoothGattCharacteristic>();
                    var CIDChar = CurrentConnection.Service.GetCharacteristic(CID);
                    if (CIDChar != null)
                    {
                        charcs.Add(CIDChar);
                    }
                    var DIDChar = CurrentConnection.Service.GetCharacteristic(DID);
                    if (DIDChar != null)
                    {
                        charcs.Add(DIDChar);
                    }
                }
                if (charcs != null && charcs.Count > 0)
                {
                    CurrentConnection.IsVerified = true;
                    var result = false;
                    foreach (BluetoothGattCharacteristic ch in charcs)
                    {
                        if (ch.Uuid.Equals(CID))
                        {
                            CurrentConnection.CharacteristicCID = ch;
                            result = true;
                        }
                        else if (ch.Uuid.Equals(DID))
                        {
                            CurrentConnection.CharacteristicDID = ch;
                            result = true;
                        }

                        if (IsShow) System.Diagnostics.Debug.WriteLine("\t\tCharacteristic UUID " + ch.Uuid);
                    }
                    if (result)
                    {
                        CurrentConnection.IsEvleNia = true;
                        CurrentConnection.FailValidationCount = 0;
                        CurrentConnection.IsCharacteristicDiscovered = true;
                        CurrentConnection.State = CurrentConnection.Next;
                        if (IsShow) System.Diagnostics.Debug.WriteLine("\t\tIS EVLENIA CHARACTERISTIC");
                    }
                    else
                    {
                        CurrentConnection.IsEvleNia = false;
                        CurrentConnection.FailValidationCount = 10;
                        CurrentConnection.IsCharacteristicDiscovered = false;
                        CurrentConnection.State = STATE.Error;
                        if (IsShow) System.Diagnostics.Debug.WriteLine("\t\tNOT EVLENIA CHARACTERISTIC");
                    }
                }
                else
                {
                    if (IsShow) System.Diagnostics.Debug.WriteLine("\t\tWait for Characteristic DISCOVERED");
                    CurrentConnection.State = STATE.WaitForCharacteristicDiscovered;

                }
            }
            #endregion

            #region "Read Write"
            /// <summary>
            /// CurrentConnection becomes whatever the lookup returns, null included. Disconnect
            /// runs only when an entry was found.
            /// </summary>
            void CloseConnection(string leid)
            {
                CurrentConnection = GetConnection(leid);
                if (CurrentConnection != null)
                    Disconnect(leid);
            }
            #endregion


            #region "Other Helpers"

            /// <summary>
            /// Appends Xing.LESID to V, then slices characters 4 through 35 into 8-4-4-4-12 groups.
            /// The combined string must hold at least 36 characters; for example, with 40
            /// characters the first four and the last four are dropped.
            /// </summary>
            string GenerateGUID(string V)
            {
                var GUID = V + Xing.LESID;
                return GUID.Substring(4, 8) + "-" + GUID.Substring(12, 4) + "-" + GUID.Substring(16, 4) + "-" + GUID.Substring(20, 4) + "-" + GUID.Substring(24, 12);
            }


            /// <summary>
            /// The catch returns false when CurrentConnection is null and reading LEID throws.
            /// </summary>
            private bool IsCurrentConnection(string peripheralID)
            {
                try
                {
                    return (CurrentConnection.LEID == peripheralID);
                }
                catch
                {
                    return false;
                }
            }

            public override void OnConnectionStateChange(BluetoothGatt? gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
            {
                var leid = gatt.Device.Address;
                try
                {
                    // Only Connected counts as connected here; Connecting and Disconnecting are
                    // handled as disconnected.
                    var isConnected = newState == ProfileState.Connected;

                    if (IsShow) System.Diagnostics.Debug.WriteLine("=============Address==" + leid + " " + (isConnected ? "Connect" : "Disconenct"));

                    // Link flags change only on the current connection. Events for other peers
                    // still reach the verification update and the cleanup below.
                    if (IsCurrentConnection(leid))
                    {
                        if (!isConnected)
                        {
                            CurrentConnection.IsConnected = false;
                            CurrentConnection.State = STATE.Error;
                        }
                        else
                        {
                            CurrentConnection.IsConnected = true;
                        }

                    }
                    // A verification under way goes on to service discovery.
                    UpdateVerificationState(leid, isConnected ? VERIFICATION_STATE.Connected : VERIFICATION_STATE.Disconnected);
                    // Every disconnected GATT is closed, whether or not it is the current
                    // connection, to free its client handle; a closed link is not used again.
                    if (!isConnected)
                    {
                        gatt.Close();
                        // Connections is shared, so it is walked under cnxLock. Each entry holding
                        // this same GATT instance is reset, not only the first.
                        lock (cnxLock)
                            foreach (var c in Connections)
                                if (c.Gatt == gatt)
                                    ResetConnection(c);
                    }
                }
                catch (Exception)
                {
                    // Any exception, including one from closing or resetting, is swallowed, so a
                    // failing callback cannot break later callbacks.
                    if (IsShow) System.Diagnostics.Debug.WriteLine("=============+++++++++=========");
                }
            }

            #endregion

            #region "Settings"

            BluetoothManager? _BluetoothManager;
            BluetoothAdapter? _BluetoothAdapter;
            Android.Bluetooth.LE.BluetoothLeScanner _BluetoothLeScanner;
            Android.Content.Context _BluetoothContext;
            ScanSettings BLeScannerSettings;
            EventHandler<ServerEventArgs> OnServerEventRedirect;
            EventHandler<SocketEventArgs> OnSocketEventRedirect;
            /// <summary>
            /// The initial count is 1 and the maximum is 1, which makes this a mutex that works
            /// with await.
            /// </summary>
            SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
            AndroidBLEScanCallback BleScanCallback;
            List<ScanFilter> BleScanFilters;

            bool IsShow { get; set; }

            /// <summary>
            /// Each UUID is parsed once, when the object is created. SID marks the service, and CID
            /// and DID are the two characteristics that identify a peer.
            /// </summary>
            Java.Util.UUID XID = Java.Util.UUID.FromString(Xing.NBXID);
            Java.Util.UUID SID = Java.Util.UUID.FromString(Xing.LESID);
            Java.Util.UUID CID = Java.Util.UUID.FromString(Xing.LECID);
            Java.Util.UUID DID = Java.Util.UUID.FromString(Xing.LEDID);

            bool disposed;

            /// <summary>
            /// In the shown code this list is walked only under cnxLock.
            /// </summary>
            List<Connection> Connections = new List<Connection>();

            /// <summary>
            /// This starts as an empty Connection rather than null, so flag reads work before any
            /// lookup replaces it.
            /// </summary>
            Connection CurrentConnection = new Connection();

            object cnxLock = new object();

            #endregion
        }


        #endregion
    }
}
