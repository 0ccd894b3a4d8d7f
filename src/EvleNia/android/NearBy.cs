using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Net.Wifi;
using Xamarin.Essentials;

using static bf.dr;

[assembly: Xamarin.Forms.Dependency(typeof(EvleNia.android.NearBy))]
namespace EvleNia.android
{
    public partial class NearBy : INearBy
    {
        /// <summary>
        /// Set only by Initialize. OnNBServerEventReceived and OnNBSocketEventReceived read these
        /// at raise time, so nothing reaches the caller before Initialize runs.
        /// </summary>
        private EventHandler<ServerEventArgs> OnServerEvent;
        private EventHandler<SocketEventArgs> OnSocketEvent;
        /// <summary>
        /// Raised by OnBTFileEventReceived and OnBTStreamReceived; unlike the two handlers above,
        /// any number of subscribers can attach.
        /// </summary>
        public event EventHandler<SyncFileEventArgs> OnSyncFileEvent;
        /// <summary>
        /// Null until Initialize runs. Members that dereference it without a has... guard, such as
        /// StartListening, StartDiscovery, GetUnknownNBConnection and the LE verify methods, need
        /// Initialize to have run first.
        /// </summary>
        private Server NBServer;
        public event EventHandler<StreamEventArgs> OnStreamReceived;

        #region LE Stream
        // The address of the LE stream link, kept for its disconnect.
        string LEStreamAddress;

        /// <summary>
        /// The address is saved before connecting so DisconnectLEStreamServer can close this link
        /// without being given the address; a second call replaces the saved one.
        /// </summary>
        public async Task<bool> ConnectLEStreamServer(string address)
        {
            LEStreamAddress = address;
            return await ConnectSocket(address);
        }

        public void DisconnectLEStreamServer()
        {
            // The returned task is discarded, so this returns before the disconnect finishes and
            // its result is never observed. If ConnectLEStreamServer never ran, the saved address
            // is null.
            _ = DisconnectSocket(LEStreamAddress);
        }

        /// <summary>
        /// Takes no address, unlike the LE socket writes further down; the target is whatever
        /// WriteDID writes to.
        /// </summary>
        public async Task<bool> WriteLEStreamAsync(byte[] bytes)
        {
            return await WriteDID(bytes);
        }

        /// <summary>
        /// These three go straight to Server.LEPacket with no hasLEPacket check. LEPacket is null
        /// until the servers are built with a Bluetooth adapter present.
        /// </summary>
        public string LeGetNotVerify()
        {
            return NBServer.LEPacket.GetNotVerify();
        }
        public bool LeIsVerified(string address)
        {
            return NBServer.LEPacket.IsVerified(address);
        }
        public void LeStartVerify(string address)
        {
            NBServer.LEPacket.StartVerify(address);
        }
        #endregion

        #region NearBy API
        /// <summary>
        /// Stores the caller's handlers first and passes Server only this class's private
        /// forwarding methods. Building Server starts nothing: its sub-servers are created on the
        /// first StartListening or StartDiscovery.
        /// </summary>
        public void Initialize(EventHandler<ServerEventArgs> serverevent, 
            EventHandler<SocketEventArgs> socketevent)
        {
            OnServerEvent = serverevent;
            OnSocketEvent = socketevent;
            NBServer = new Server(OnNBServerEventReceived,OnNBSocketEventReceived, OnBTFileEventReceived, OnBTStreamReceived);
        }

        public bool IsAdvertised
        {
            // Returns false, rather than throwing, before Initialize. Otherwise it needs both
            // Server flags set.
            get => NBServer != null && NBServer.IsAdvertising && NBServer.IsAllStarted;
        }

        public void StartListening(string userid)
        {
            NBServer.StartListening(userid);
        }

        public void StopListening()
        {
            NBServer.StopListening();
        }

        #endregion

        #region Server API
        /// <summary>
        /// There is no await, so this runs synchronously. StartListening only queues the real start
        /// on the thread pool, so the returned task completes before the server is actually
        /// started.
        /// </summary>
        public async Task StartServer(string userid)
        {
            StartListening(userid);
        }

        public void StopServer()
        {
            StopListening();
        }

        public bool IsInDiscovery
        {
            // Returns false before Initialize and before the Nearby connection exists.
            get => NBServer != null && NBServer.IsInDiscovery;
        }

        public void StartDiscovery()
        {
            NBServer.StartDiscovery();
        }

        public void CancelDiscovery()
        {
            NBServer.StopDiscovery();
        }

        public List<string> GetUnknownNBConnection()
        {
            return NBServer.GetUnknownConnection();
        }

        public void UpdateNBConnection(string userid, string address)
        {
            // The flag passed here is true. The Server event handler calls UpdateConnection with
            // false for channels it finds on its own.
            NBServer.UpdateConnection(userid, address, true);
        }

        #endregion

        #region  Bluetooth Classic API
        public async Task<bool> WriteBTSocketAsync(string address, PT packetType, byte[] json = null)
        {
            // The packet type and optional JSON bytes are passed through unchanged.
            return await WriteBTFileAsync(address, packetType, json);
        }
        #endregion

        public async Task<bool> ConnectBTStreamServer(string address)
        {
            // Returns false without trying when there is no stream server: before Initialize,
            // before the servers are built, or on a device without a Bluetooth adapter.
            if (hasBTStream == false)
                return false;

            // Only BTCONNECTION.RESULT.Success maps to true; every other result comes back as
            // false.
            return await NBServer.BTStream.Connect(address) == BTCONNECTION.RESULT.Success;
        }

        public void DisconnectBTStreamServer(string address)
        {
            if (hasBTStream == false)
                return;

            NBServer.BTStream.Disconnect(address);
        }

        public void SetVoipBTStreamVolume(float vol) // between 0 and 1.0
        {
            if (hasBTStream == false)
                return;

            NBServer.BTStream.SetVolume(vol);
        }

        public void SetVoipBTStreamMute(bool isMute)
        {
            if (hasBTStream == false)
                return;

            NBServer.BTStream.SetMute(isMute);
        }

        public void VoipBTStreamStartListening(string userid, string address)
        {
            if (hasBTStream == false)
                return;

            NBServer.BTStream.StartListening(userid, address);
        }

        public void VoipBTStreamStopListening()
        {
            if (hasBTStream == false)
                return;

            NBServer.BTStream.StopListening();
        }

        /// <summary>
        /// BTStream is created only inside InitializeServers, and only when a Bluetooth adapter
        /// exists, so this stays false until then.
        /// </summary>
        private bool hasBTStream => NBServer != null && NBServer.BTStream != null;

        #region  Bluetooth File
        /// <summary>
        /// Returns false while there is no file server, so a caller can poll it at any time.
        /// </summary>
        public bool IsSyncFileServerConnected => hasBtFile && NBServer.BtFile.IsConnected;

        public async Task<bool> SyncFileClientConnect(string address)
        {
            if (hasBtFile == false)
                return false;

            // As with the stream server, any result other than Success returns false.
            return await NBServer.BtFile.Connect(address) == BTCONNECTION.RESULT.Success;
        }

        public void SyncFileClientDisconnect(string address)
        {
            if (hasBtFile == false)
                return;

            NBServer.BtFile.Disconnect(address);
        }

        public void SyncFileServerListeningStart(string address, Xing.SYNC_FILE_PARAMETER parameter)
        {
            if (hasBtFile == false)
                return;

            // The sync-file parameter is handed to the file server as is; nothing happens when
            // there is no file server.
            NBServer.BtFile.StartListening(address, parameter);
        }

        public void SyncFileServerListeningStop()
        {
            if (hasBtFile == false)
                return;

            NBServer.BtFile.StopListening();
        }

        /// <summary>
        /// The timeout is forwarded to BtFile.WriteAsync unchanged. The method returns false
        /// without writing when there is no file server.
        /// </summary>
        public async Task<bool> SyncFileClientWriteAsync(byte[] bytes, int timeout = 100)
        {
            if (hasBtFile == false)
                return false;

            return await NBServer.BtFile.WriteAsync(bytes, timeout);
        }

        /// <summary>
        /// Set only when InitializeServers created BtFile, which needs a Bluetooth adapter.
        /// </summary>
        private bool hasBtFile => NBServer != null && NBServer.BtFile != null;

        #endregion

        #region Bluetooth LE
        /// <summary>
        /// Two overloads: this one builds the packet from a packet type and optional JSON; the next
        /// sends raw bytes.
        /// </summary>
        public async Task<bool> WriteLESocketAsync(string address, PT packetType, byte[] json = null)
        {
            return await WriteLEPacketAsync(address, packetType, json);
        }

        public async Task<bool> WriteLESocketAsync(string address, byte[] bytes)
        {
            return await WriteLEPacketAsync(address, bytes);
        }

        public async Task<bool> ConnectLESocketAsync(string address)
        {
            return await ConnectSocket(address);
        }

        public async Task<bool> DisconnectLESocketAsync(string address)
        {
            return await DisconnectSocket(address);
        }

        public async Task<byte[]> GetLESocketAsync(string address)
        {
            return await GetSocket(address);
        }

        public async Task<bool> ReadLESocketAsync(string address)
        {
            return await ReadSocket(address);
        }
        /// <summary>
        /// LEServer is null without an adapter or before the servers are built, so LEPacket is null
        /// too and this is false.
        /// </summary>
        private bool hasLEPacket => NBServer != null && NBServer.LEPacket != null;

        #region Bluetooth LE Scanning
        /// <summary>
        /// Returns false, rather than throwing, when there is no LE packet handler.
        /// </summary>
        public bool IsLEScanning => hasLEPacket && NBServer.LEPacket.IsScanning;
        public void StartLEScanning()
        {
            if (hasLEPacket == false)
                return;
            
            NBServer.LEPacket.StartLeScan();
        }

        public void StopLEScanning()
        {
            if (hasLEPacket == false)
                return;

            NBServer.LEPacket.StopLeScan();
        }

        /// <summary>
        /// Same guard as StartLEScanning, but asks the packet handler for its opportunistic scan.
        /// </summary>
        public void StartLEOpportunisticScanning()
        {
            if (hasLEPacket == false)
                return;

            NBServer.LEPacket.StartLeOpportunisticScan();
        }
        #endregion

        public List<string> GetUnknownLEConnection()
        {
            // No guard: this needs LEPacket to exist.
            return NBServer.LEPacket.GetUnknownConnection();
        }

        public void UpdateLEConnection(string userid, string address)
        {
            // The flag arguments passed here are true, true, false. The NEARBYSAPI branch of the
            // Server event handler passes true, true, true when it records connections.
            NBServer.LEPacket.UpdateConnection(userid, t(), t(), address, null, true, true, false);
        }

        public void RemoveLEConnection(string leid)
        {
            // Removes by LE id and needs LEPacket to exist.
            NBServer.LEPacket.RemoveConnection(leid);
        }

        #endregion
        /// <summary>
        /// The four forwarding methods replace the sender with this NearBy instance. With no
        /// subscriber they do nothing.
        /// </summary>
        private void OnNBSocketEventReceived(object o, SocketEventArgs e)
        {
            OnSocketEvent?.Invoke(this, e);
        }

        void OnNBServerEventReceived(object o, ServerEventArgs e)
        {
            OnServerEvent?.Invoke(this, e);
        }

        private void OnBTStreamReceived(object o, StreamEventArgs e)
        {
            OnStreamReceived?.Invoke(this, e);
        }

        private void OnBTFileEventReceived(object o, SyncFileEventArgs e)
        {
            OnSyncFileEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Closes the input stream, then the output stream, then the socket, each in its own try so
        /// a failure in one step does not skip the next. Every exception is discarded, and the
        /// socket is closed only while IsConnected reports true.
        /// </summary>
        private static void OnBTConnectionAborted(BluetoothDevice leDevice, BluetoothSocket leSocket)
        {
            try
            {
                if (leSocket.InputStream != null)
                    leSocket.InputStream.Close();
            }
            catch
            { }
            try
            {
                if (leSocket.OutputStream != null)
                    leSocket.OutputStream.Close();
            }
            catch
            { }
            try
            {
                if (leSocket != null)
                {
                    if (leSocket.IsConnected)
                        leSocket.Close();
                    leSocket = null;
                }
            }
            catch
            { }
            try
            {
                if (leDevice != null)
                {
                    leDevice = null;
                }
            }
            catch
            { }
        }

        /// <summary>
        /// Same close order as OnBTConnectionAborted, but done inside the null check. The outer
        /// catch covers the IsConnected test and the final Close.
        /// </summary>
        private static void Close(BluetoothSocket socket)
        {
            try
            {
                if (socket != null)
                {
                    try
                    {
                        if (socket.InputStream != null)
                            socket.InputStream.Close();
                    }
                    catch
                    { }
                    try
                    {
                        if (socket.OutputStream != null)
                            socket.OutputStream.Close();
                    }
                    catch
                    { }
                    if (socket.IsConnected)
                        socket.Close();
                    socket = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Server sockets are closed whenever they are non-null; any exception is discarded.
        /// </summary>
        private static void Close(BluetoothServerSocket socket)
        {
            try
            {
                if (socket != null)
                {
                    socket.Close();
                }
            }
            catch
            {
            }
        }

        #region Nearby server

        // 서버 클래스, 서버가 어댑터처럼 NB와 BT API 연결 가능하도록
        // NB BT API를 다 가지고 있음
        public partial class Server : Java.Lang.Object, IDisposable
        {
            /// <summary>
            /// Its null state means the servers are not built yet: InitializeServers builds
            /// everything only while it is null, and the Nearby wrappers return false while it is
            /// null.
            /// </summary>
            public GNB.Connection apiConnection;

            #region Callback events
            /// <summary>
            /// These hold NearBy's forwarding methods. They are handed straight to every
            /// sub-server, so sub-server events reach the caller without passing through
            /// OnNearbyConnectionEvent.
            /// </summary>
            EventHandler<ServerEventArgs> OnServerEventRedirect;
            EventHandler<SocketEventArgs> OnSocketEventRedirect;
            EventHandler<SyncFileEventArgs> OnSyncFileEventRedirect;
            EventHandler<StreamEventArgs> OnStreamEventRedirect;
            #endregion

            #region Android class

            Activity _Activity;
            Context _Context;
            WifiManager _WifiManager;
            BluetoothManager _BluetoothManager;
            BluetoothAdapter _BluetoothAdapter;
            private string _BluetoothAdapterName { get; set; } = t();

            #endregion

            private bool IsServiceRequested { get; set; }
            /// <summary>
            /// Replaced by StartListening on each call.
            /// </summary>
            private string UserID = t();

            SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);


            /// <summary>
            /// CurrentConnection is matched by NBID in socket-source events. Connections is read
            /// and grown only under cnxLock in GetCnx and GetUnknownConnection.
            /// </summary>
            Connection CurrentConnection = new Connection();
            List<Connection> Connections = new List<Connection>();
            object cnxLock = new object();



            // Server constructor
            public Server(EventHandler<ServerEventArgs> onServerEventRedirect,
                EventHandler<SocketEventArgs> onSocketEventRedirect,
                EventHandler<SyncFileEventArgs> onSyncFileEventRedirect,
                EventHandler<StreamEventArgs> onStreamEventRedirect
                )
            {
                // The context and current activity are captured once, here, and later activity
                // changes do not update them.
                _Context = Platform.AppContext;
                _Activity = Platform.CurrentActivity;

                OnServerEventRedirect = onServerEventRedirect;
                OnSocketEventRedirect = onSocketEventRedirect;
                OnSyncFileEventRedirect = onSyncFileEventRedirect;
                OnStreamEventRedirect = onStreamEventRedirect;
            }

            private bool IsReady { get; set; }
            private bool IsConnected { get; set; }

            /// <summary>
            /// Any exception is swallowed. If it happens before InitializeNbConnection,
            /// apiConnection stays null, so the next call repeats the whole sequence and creates
            /// the Bluetooth and LE sub-servers again.
            /// </summary>
            private void InitializeServers()
            {
                // Creation happens only while apiConnection is null, so repeated StartListening
                // calls reuse the servers built the first time.
                if (apiConnection == null)
                {
                    try
                    {
                        _WifiManager = (WifiManager)_Context.GetSystemService(Context.WifiService);
                        _BluetoothManager = (BluetoothManager)_Context.GetSystemService(Context.BluetoothService);
                        _BluetoothAdapter = _BluetoothManager.Adapter;
                        // Without an adapter, BTSocket, BTStream, BtFile and LEServer stay null,
                        // and NearBy's guards report them as missing. The Nearby connection is
                        // still created.
                        if (_BluetoothAdapter != null)
                        {
                            InitializeBTSocketServer();
                            InitializeBTStreamServer();
                            InitializeBTFileServer();
                            InitializeLESocketServer();
                        }

                        // Created last, so a non-null apiConnection means the sub-server step
                        // above has already finished.
                        InitializeNbConnection();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            ~Server()
            {
                // Runs on the garbage collector's finalizer thread when the object is collected.
                UninitializeServers();
            }

            public void UninitializeServers()
            {
                // A single try covers all five steps, so an exception in one, for example from a
                // sub-server never created without an adapter, skips the steps after it. Only the
                // Nearby step, which runs first, checks for null itself.
                try
                {
                    UninitializeNbConnection();
                    UninitializeBTSocketServer();
                    UninitializeBTStreamServer();
                    UninitializeBTFileServer();
                    UninitializeLESocketServer();
                }
                catch { }
            }

            public void ClearConnectedDevice()
            {
                foreach (ProfileType profile in Enum.GetValues(typeof(ProfileType)))
                {
                    try
                    {
                        switch (profile)
                        {
                            case ProfileType.Headset:
                            case ProfileType.A2dp:
                            case ProfileType.Health:
                            case ProfileType.Sap:
                            case ProfileType.HidDevice:
                                break;
                            default:
                                {
                                    IList<BluetoothDevice> devices = _BluetoothManager.GetConnectedDevices(profile);
                                    foreach (BluetoothDevice device in devices)
                                    {
                                    }
                                }
                                break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return;
            }


            private async Task SendDiscoveryAsync()
            {
                // Runs StartDiscovery on the thread pool; the task completes when StartDiscovery
                // returns.
                await Task.Run(() =>
                {
                    StartDiscovery();
                });
            }

            private async Task SendNotDiscoveryAsync()
            {
                // Mirror of SendDiscoveryAsync for StopDiscovery.
                await Task.Run(() =>
                {
                    StopDiscovery();
                });
            }

            #region connection life cycle events from callback
            private bool WasWifiStarted { get; set; }

            private async Task WifiOnAsync()
            {
                await Task.Run(() =>
                {
                });
            }

            private async Task WifiOffAsync()
            {
                await Task.Run(() =>
                {
                });
            }
            #endregion

            #region Nearby sharing API
            public bool IsInDiscovery => apiConnection != null && apiConnection.IsInDiscovery;

            public void StartDiscovery()
            {
                // This guard makes a repeated call a no-op while discovery is running.
                if (!IsInDiscovery)
                {
                    // Builds apiConnection and LEServer (none without an adapter) if StartListening has
                    // not run yet.
                    InitializeServers();
                    // The LE scan starts before Nearby discovery; StopDiscovery undoes them in
                    // reverse order.
                    LEServer?.Packet.StartLeScan();
                    apiConnection.StartDiscovery(Xing.NBSID);
                }
            }

            public void StopDiscovery()
            {
                // The LE scan is stopped only inside this check, so a scan started on its own
                // through StartLEScanning while discovery is off is left running.
                if (IsInDiscovery)
                {
                    apiConnection.StopDiscovery();
                    LEServer?.Packet.StopLeScan();
                }
            }
            #endregion

            #region nearby connection
            private void InitializeNbConnection()
            {
                // The first two handlers are the redirects that go straight to the caller. Only
                // the third routes events through OnNearbyConnectionEvent for filtering and state
                // updates.
                apiConnection = new GNB.Connection(OnServerEventRedirect, OnSocketEventRedirect, OnNearbyConnectionEvent);
                apiConnection.Initialize(Xing.NBSID);
            }

            private void UninitializeNbConnection()
            {
                if (apiConnection != null)
                    apiConnection.Uninitialize();
            }
            #endregion

            #region LE socket init/uninit
            private LeSocketServer LEServer;
            public bool IsAdvertising { get; set; }
            /// <summary>
            /// Public settable flags read by NearBy.IsAdvertised, which needs both to be true.
            /// </summary>
            public bool IsAllStarted { get; set; }
            private void InitializeLESocketServer()
            {
                LEServer = new LeSocketServer(
                    OnServerEventRedirect, 
                    OnSocketEventRedirect,
                    OnStreamEventRedirect);
            }

            private void UninitializeLESocketServer()
            {
                LEServer.Dispose();
            }

            private void StartLESocketServer(string userid)
            {
                LEServer.Start(userid);
            }

            private void StopLESocketServer()
            {
                LEServer.Stop();
            }

            /// <summary>
            /// Null whenever LEServer is null, that is, without an adapter or before the servers
            /// are built.
            /// </summary>
            public NearbyLEPacket LEPacket => LEServer?.Packet;

            private void ClearLEConnection()
            {
                LEServer.Packet.ClearConnection();
            }

            #endregion

            #region Bt socket init/uninit
            public BtSocketServer BTSocket { get; set; }

            private void InitializeBTSocketServer()
            {
                BTSocket = new BtSocketServer(_BluetoothAdapter, OnServerEventRedirect, OnSocketEventRedirect);
            }

            private void UninitializeBTSocketServer()
            {
                BTSocket.Dispose();
            }

            private void StartBTSocketServer()
            {
                BTSocket.Start();
            }

            private void StopBTSocketServer()
            {
                // Unlike the stream and file servers, stopping the socket server also clears its
                // connection list.
                BTSocket.Stop();
                BTSocket.ClearConnection();
            }
            #endregion

            #region Bt stream init/uninit
            public BtStreamServer BTStream;

            private void InitializeBTStreamServer()
            {
                BTStream = new BtStreamServer(_BluetoothAdapter,
                    OnServerEventRedirect,
                    OnStreamEventRedirect);
            }

            private void UninitializeBTStreamServer()
            {
                BTStream.Dispose();
            }

            private void StartBTStreamServer()
            {
                BTStream.Start();
            }

            private void StopBTStreamServer()
            {
                BTStream.Stop();
            }
            #endregion

            #region Bt file init/uninit
            public BtFileServer BtFile;

            private void InitializeBTFileServer()
            {
                BtFile = new BtFileServer(_BluetoothAdapter, OnServerEventRedirect, OnSyncFileEventRedirect);
            }

            private void UninitializeBTFileServer()
            {
                BtFile.Dispose();
            }

            private void StartBTFileServer()
            {
                BtFile.Start();
            }

            private void StopBTFileServer()
            {
                BtFile.Stop();
            }

            #endregion

            public void StartListening(string userid)
            {
                // InitializeServers must run before the service flag and user id are set. It creates
                // apiConnection and the sub-servers the first time only, and StartAsync relies on them
                // existing.
                InitializeServers();

                IsServiceRequested = true;
                UserID = userid;
                // The start is queued on the thread pool and its task is discarded, so this
                // returns before StartAsync runs, and its exceptions are not observed here.
                Task.Run(StartAsync);
            }

            public void StopListening()
            {
                // The flag is cleared before the stop is queued, so a connection success or SAPIS
                // server start that arrives meanwhile no longer triggers start work.
                IsServiceRequested = false;
                Task.Run(StopAsync);
            }

            private bool hasConnectBefore { get; set; }

            private void OnNearbyConnectionEvent(object o, ServerEventArgs e)
            {
                // GNB raises the advertiser's lifecycle as Vault and the requester's (and incoming
                // requests) as GoogleNearby; its receiver's Bluetooth and BLE sightings go up as they are.
                switch (e.EventSource)
                {
                    case ServerEventSource.SERVER:
                    case ServerEventSource.Vault:
                        {
                            switch (e.EventType)
                            {
                                case ServerEventTypes.ONCONNECTIONSUCCEEDED:
                                    {
                                        // Value must be a boxed bool here. On true the method
                                        // remembers the success and, while listening is requested,
                                        // queues the post-connect start. On false it retries with
                                        // Connect until one connection has succeeded, then with
                                        // Reconnect. This event is never forwarded.
                                        IsConnected = (bool)e.Value;
                                        
                                        if(IsConnected)
                                        {
                                            hasConnectBefore = true;
                                            if (IsServiceRequested)
                                                Task.Run(StartListeningAfterConnectedAsync);
                                        }
                                        else
                                        {
                                            if(hasConnectBefore)
                                                apiConnection.Reconnect();
                                            else
                                                apiConnection.Connect();
                                        }
                                    }
                                    break;
                                case ServerEventTypes.ONCONNECTIONLOST:
                                    {
                                        // Only the flag changes: there is no retry and no
                                        // forwarding.
                                        IsConnected = false;
                                    }
                                    break;
                                case ServerEventTypes.ONSERVERSTARTED:
                                case ServerEventTypes.ContectorState:
                                    {
                                        // The record for the endpoint id is always updated, but
                                        // the event is forwarded only when started is true, so
                                        // stop reports from this source never reach the caller.
                                        bool started = (bool)e.Value;
                                        UpdateConnection(e.NBID, started);
                                        if (started)
                                        {
                                            OnServerEventRedirect?.Invoke(this, e);
                                        }
                                    }
                                    break;
                                case ServerEventTypes.ONFINISHINGSUCCEED:
                                    {
                                        // Value must be a boxed int. Only 8007 queues
                                        // DisconnectEventFinishAsync; any other value is dropped.
                                        if ((int)e.Value == 8007)
                                            Task.Run(DisconnectEventFinishAsync);
                                    }
                                    break;
                                // Channel-found events from this source are dropped.
                                case ServerEventTypes.ONCHANNELFOUND:
                                    break;
                                default:
                                    OnServerEventRedirect?.Invoke(this, e);
                                    break;

                            }
                        }
                        break;

                    case ServerEventSource.SOCKET:
                    case ServerEventSource.GoogleNearby:
                        {
                            // There is no default branch here, so event types not listed below are
                            // dropped, unlike the server source, which forwards unknown types.
                            switch (e.EventType)
                            {
                                case ServerEventTypes.ONPROGRESSED:
                                    break;
                                case ServerEventTypes.ONCHANNELFOUND:
                                // Found channels are recorded with the flag false and are not
                                // forwarded to the caller.
                                case ServerEventTypes.Connection:
                                    UpdateConnection(e.UserID, e.NBID, false);
                                    break;
                                case ServerEventTypes.ONREQUESTED:
                                    OnServerEventRedirect?.Invoke(this, e);
                                    break;
                                case ServerEventTypes.ONSERVERSTARTED:
                                case ServerEventTypes.ContectorState:
                                    {
                                        // Unlike the Vault branch, the event is forwarded for both
                                        // true and false. For example, false with an NBID equal to
                                        // CurrentConnection.NBID marks that connection not
                                        // connected, sets its state to Error, updates its record
                                        // and still reaches the caller.
                                        bool value = (bool)e.Value;
                                        if (e.NBID == CurrentConnection.NBID)
                                        {
                                            CurrentConnection.IsConnected = value;
                                            if (value == false)
                                            {
                                                CurrentConnection.State = ConnectionState.Error;
                                            }
                                        }
                                        // Every connection record is updated by endpoint id, whether
                                        // or not it matches the current connection.
                                        UpdateConnection(e.NBID, value);
                                        OnServerEventRedirect?.Invoke(this, e);
                                    }
                                    break;
                                case ServerEventTypes.ONDISCOVERYRESULT:
                                    OnServerEventRedirect?.Invoke(this, e);
                                    break;
                            }
                        }
                        break;
                    case ServerEventSource.NEARBYSAPI:
                        {
                            switch (e.EventType)
                            {
                                case ServerEventTypes.ONCHANNELFOUND:
                                    {
                                        // The event is forwarded only when ClientDB accepts the
                                        // user id; otherwise it is recorded as an LE connection
                                        // keyed by e.LEID and the caller hears nothing.
                                        if(Xamarin.Forms.Xml.ClientDB.IsValidUserID(e.UserID))
                                            OnServerEventRedirect?.Invoke(this, e);
                                        else
                                        {
                                            LEPacket.UpdateConnection(BR(), t(), t(), e.LEID, null, true, true, true);
                                        }
                                    }
                                    break;
                                case ServerEventTypes.SAPI_LE_READY_TO_SOCKET:
                                    {
                                        // e.UserID 는 상대방 id
                                        LEPacket.UpdateConnection(BR(), e.UserID, t(), e.LEID, null, true, true, true);
                                    }
                                    break;
                            }
                        }
                        break;
                    case ServerEventSource.SAPIS:
                        {
                            switch (e.EventType)
                            {
                                case ServerEventTypes.SAPIS_SERVER_STARTED:
                                    {
                                        // On true, the local service starts only while listening
                                        // is requested and the Nearby connection is advertised. On
                                        // false, the stop is queued regardless of either
                                        // condition.
                                        bool started = (bool)e.Value;
                                        if (started)
                                        {
                                            if (IsServiceRequested && apiConnection.IsAdvertised)
                                                Task.Run(StartLocalFireServiceAsync);
                                        }
                                        else
                                            Task.Run(StopLocalFireServiceAsync);
                                    }
                                    break;
                                case ServerEventTypes.ONCHANNELFOUND:
                                    OnServerEventRedirect?.Invoke(this, e);
                                    break;
                            }
                        }
                        break;
                    default:
                        OnServerEventRedirect?.Invoke(this, e);
                        break;
                }
            }


            public async Task<bool> WriteNBSocketAsync(string userid, string address, PT packetType, byte[] json = null)
            {
                // Returns false until InitializeServers has created the Nearby connection. The
                // arguments are then reordered for the private Write overload.
                if (apiConnection == null)
                    return false;

                return await Write(packetType, userid, json, address);
            }

            // 상대방에게 연결을 받은 상태인가 체크(타이밍 체크)
            public async Task<bool> Communicating(double timeout)
            {
                // Polls IsConnected up to 30 times, sleeping timeout / 30 seconds between checks
                // and truncating to whole milliseconds. A timeout of 3 gives 100 ms sleeps and at
                // most about 3 s; a timeout of 0.5 gives 500 / 30 = 16 ms. There is no await, so
                // Thread.Sleep blocks the calling thread for the whole wait.
                int time = 30;
                int sleep = (int)(timeout * 1000 / time);

                int count = 0;
                while (count++ < time)
                {
                    if (IsConnected)
                        break;

                    Thread.Sleep(sleep);
                }
                // The final read covers the case where the last sleep ends with the connection
                // just made.
                return IsConnected;
            }

            public async Task<bool> ConnectAsync(string userid, string nbid)
            {
                // Returns false until the Nearby connection exists.
                if (apiConnection == null)
                    return false;

                return await Connect(userid, nbid);
            }

            // 상대방에게 연결을 요청한다.
            public async Task<bool> Connect(string userid, string nbid)
            {
                // The && short-circuits, so ConnectDevice runs only when RetrieveConnection finds
                // a connection for the pair.
                return RetrieveConnection(userid, nbid) != null && await ConnectDevice(userid, nbid);
            }

            // 연결된 서버에 데이터 전송
            public async Task<bool> Write(byte[] bytes)
            {
                return await SendPayload(bytes);
            }

            #region nb server private func

            private Connection GetCnx(string nbid)
            {
                // Matches on NBID only and returns null when no record exists.
                lock (cnxLock)
                    return Connections.FirstOrDefault(x => x.NBID == nbid);
            }

            private Connection GetCnx(string userid, string nbid)
            {
                // The lookup and the add happen under one lock, so concurrent callers cannot add
                // two records for the same NBID. An existing record is returned unchanged, even if
                // userid differs from the UserID stored in it.
                lock (cnxLock)
                {
                    var cnx = Connections.FirstOrDefault(x => x.NBID == nbid);
                    if (cnx == null)
                    {
                        cnx = new Connection()
                        {
                            UserID = userid,
                            NBID = nbid,
                        };
                        Connections.Add(cnx);
                    }
                    return cnx;
                }
            }

            /// <summary>
            /// UserIDが不明な接続情報
            /// </summary>
            /// <returns></returns>
            public List<string> GetUnknownConnection()
            {
                // ToList runs inside the lock, so the caller gets a separate snapshot of the NBIDs
                // whose UserID is empty rather than a live query over the shared list.
                lock (cnxLock)
                    return Connections.Where((x) => x.UserID.Length == 0).Select((x) => x.NBID).ToList();
            }
            #endregion
        }
        #endregion
    }
}
