// Stand-in for Android.Bluetooth and Android.Bluetooth.LE: one Bluetooth "air" in this process. Each
// Android.Host.Device has one adapter with its own address (02:00:00:00:00:01, 02:00:00:00:00:02, ... in the order
// the devices were made) and name; RFCOMM sockets, GATT links, LE advertising and scanning and classic
// discovery reach the adapter of another device by that address. Callbacks to the app run on pool threads under the
// device they belong to, one at a time and in order per callback object, as Android delivers them on binder threads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Bluetooth.LE;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Java.Util;

namespace Android.Host
{
    public partial class Device
    {
        static int bluetoothCount;
        readonly object bluetoothLock = new object();
        BluetoothAdapter bluetoothAdapter;
        string bluetoothName;

        // This device's address on the Bluetooth air.
        public string BluetoothAddress { get; } = NextBluetoothAddress();

        // The name other devices learn for this one (discovery, RFCOMM links, LE adverts with the name); the device's
        // own name until a test sets another.
        public string BluetoothName { get => bluetoothName ?? Name; set => bluetoothName = value; }

        // The one adapter of this device, as BluetoothManager.Adapter returns it.
        public BluetoothAdapter BluetoothAdapter
        {
            get { lock (bluetoothLock) return bluetoothAdapter ??= new BluetoothAdapter(this); }
        }

        static string NextBluetoothAddress()
        {
            int n = Interlocked.Increment(ref bluetoothCount);
            return $"02:00:00:00:{(n >> 8) & 0xFF:X2}:{n & 0xFF:X2}";
        }
    }
}

namespace Android.Bluetooth
{
    // Runs the callbacks of one receiver one after another, on a pool thread, with Device.Current set to its device.
    internal sealed class Dispatch
    {
        readonly Host.Device device;
        readonly object gate = new object();
        Task tail = Task.CompletedTask;

        public Dispatch(Host.Device device) { this.device = device; }

        public void Post(Action action)
        {
            lock (gate) tail = tail.ContinueWith(_ => device.Run(action), TaskScheduler.Default);
        }
    }

    public partial class BluetoothManager : Java.Lang.Object
    {
        readonly Host.Device device;

        internal BluetoothManager(Host.Device device) { this.device = device; }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            Host.Device.ServiceFactories[Context.BluetoothService] = d => new BluetoothManager(d);
        }

        public BluetoothAdapter Adapter => device.BluetoothAdapter;

        // Only the GATT profiles can be asked here, as on Android.
        public IList<BluetoothDevice> GetConnectedDevices([GeneratedEnum] ProfileType profile)
        {
            CheckGatt(profile);
            return Adapter.GattPeers(ProfileState.Connected).Select(a => Adapter.GetRemoteDevice(a)).ToList();
        }

        public ProfileState GetConnectionState(BluetoothDevice device, [GeneratedEnum] ProfileType profile)
        {
            CheckGatt(profile);
            if (Adapter.GattPeers(ProfileState.Connected).Contains(device.Address)) return ProfileState.Connected;
            if (Adapter.GattPeers(ProfileState.Connecting).Contains(device.Address)) return ProfileState.Connecting;
            return ProfileState.Disconnected;
        }

        public BluetoothGattServer OpenGattServer(Context context, BluetoothGattServerCallback callback)
        {
            if (!Adapter.IsEnabled || callback == null) return null;
            var server = new BluetoothGattServer(Adapter, callback);
            lock (BluetoothAdapter.Air) Adapter.Servers.Add(server);
            return server;
        }

        static void CheckGatt(ProfileType profile)
        {
            if (profile != ProfileType.Gatt && profile != ProfileType.GattServer)
                throw new Java.Lang.IllegalArgumentException("Profile not supported: " + profile);
        }
    }

    public partial class BluetoothAdapter : Java.Lang.Object
    {
        public const string ActionDiscoveryFinished = "android.bluetooth.adapter.action.DISCOVERY_FINISHED";
        public const string ActionDiscoveryStarted = "android.bluetooth.adapter.action.DISCOVERY_STARTED";
        public const string ActionRequestDiscoverable = "android.bluetooth.adapter.action.REQUEST_DISCOVERABLE";
        public const string ActionScanModeChanged = "android.bluetooth.adapter.action.SCAN_MODE_CHANGED";
        public const string ActionStateChanged = "android.bluetooth.adapter.action.STATE_CHANGED";
        public const string ExtraPreviousState = "android.bluetooth.adapter.extra.PREVIOUS_STATE";
        public const string ExtraScanMode = "android.bluetooth.adapter.extra.SCAN_MODE";
        public const string ExtraState = "android.bluetooth.adapter.extra.STATE";

        // The air: what every adapter has open, guarded by this one lock.
        internal static readonly object Air = new object();
        internal static readonly List<BluetoothGatt> Links = new List<BluetoothGatt>();
        internal readonly List<BluetoothServerSocket> Listeners = new List<BluetoothServerSocket>();
        internal readonly List<BluetoothSocket> Sockets = new List<BluetoothSocket>();
        internal readonly List<BluetoothGattServer> Servers = new List<BluetoothGattServer>();
        internal readonly List<BluetoothLeScanner.Scan> Scans = new List<BluetoothLeScanner.Scan>();
        // The settings of the LE scans running now, for a test to read.
        public IReadOnlyList<LE.ScanSettings> RunningScans { get { lock (Air) return Scans.Select(s => s.Settings).ToList(); } }
        internal readonly List<BluetoothLeAdvertiser.Advert> Adverts = new List<BluetoothLeAdvertiser.Advert>();
        // Names this adapter has learnt for remote addresses; BluetoothDevice.Name reads them.
        internal readonly ConcurrentDictionary<string, string> Names = new ConcurrentDictionary<string, string>();

        internal readonly Host.Device Device;
        readonly Dispatch broadcasts;
        bool enabled = true;
        int discovery;
        BluetoothLeScanner scanner;
        BluetoothLeAdvertiser advertiser;

        internal BluetoothAdapter(Host.Device device)
        {
            Device = device;
            broadcasts = new Dispatch(device);
        }

        internal string Address => Device.BluetoothAddress;

        // The enabled adapter with this address, or null.
        internal static BluetoothAdapter Find(string address)
        {
            var device = Host.Device.All.FirstOrDefault(d => d.BluetoothAddress == address);
            var adapter = device?.BluetoothAdapter;
            return adapter != null && adapter.enabled ? adapter : null;
        }

        public bool IsEnabled => enabled;

        public bool Enable()
        {
            lock (Air)
            {
                if (enabled) return true;
                enabled = true;
            }
            StateChanged(State.Off, State.TurningOn);
            StateChanged(State.TurningOn, State.On);
            return true;
        }

        // Turning off closes everything this adapter had open on the air.
        public bool Disable()
        {
            List<BluetoothServerSocket> listeners;
            List<BluetoothSocket> sockets;
            List<BluetoothGatt> links;
            List<BluetoothGattServer> servers;
            lock (Air)
            {
                if (!enabled) return true;
                enabled = false;
                listeners = Listeners.ToList();
                sockets = Sockets.ToList();
                servers = Servers.ToList();
                links = Links.Where(g => g.Adapter == this || g.Device.Address == Address).ToList();
                Scans.Clear();
                Adverts.Clear();
                scanner = null;
                advertiser = null;
            }
            CancelDiscovery();
            foreach (var l in listeners) l.Close();
            foreach (var s in sockets) s.Close();
            foreach (var g in links) g.Drop(GattStatus.Success, true);
            foreach (var server in servers) server.Close();
            StateChanged(State.On, State.TurningOff);
            StateChanged(State.TurningOff, State.Off);
            return true;
        }

        void StateChanged(State previous, State state)
        {
            var intent = new Intent(ActionStateChanged);
            intent.PutExtra(ExtraPreviousState, (int)previous);
            intent.PutExtra(ExtraState, (int)state);
            Broadcast(intent);
        }

        // System broadcasts reach the device's receivers later and in the order sent, as Android's do.
        void Broadcast(Intent intent) => broadcasts.Post(() => Device.SendBroadcast(intent));

        public bool IsDiscovering => Volatile.Read(ref discovery) != 0;

        // Classic discovery: every other enabled adapter on the air is found once, then discovery finishes.
        public bool StartDiscovery()
        {
            if (!enabled || Interlocked.CompareExchange(ref discovery, 1, 0) != 0) return false;
            Broadcast(new Intent(ActionDiscoveryStarted));
            // Every enabled adapter is found here, whatever its scan mode. On Android an inquiry
            // finds only devices that are discoverable, and a device becomes discoverable for a
            // time after ActionRequestDiscoverable.
            foreach (var other in Host.Device.All.Where(d => d != Device).Select(d => Find(d.BluetoothAddress)).Where(a => a != null))
            {
                string name = other.Device.BluetoothName;
                var found = new Intent(BluetoothDevice.ActionFound);
                found.PutExtra(BluetoothDevice.ExtraDevice, GetRemoteDevice(other.Address));
                found.PutExtra(BluetoothDevice.ExtraName, name);
                broadcasts.Post(() =>
                {
                    if (!IsDiscovering) return;
                    Names[other.Address] = name;
                    Device.SendBroadcast(found);
                });
            }
            broadcasts.Post(() => CancelDiscovery());
            return true;
        }

        public bool CancelDiscovery()
        {
            if (Interlocked.Exchange(ref discovery, 0) != 0) Broadcast(new Intent(ActionDiscoveryFinished));
            return enabled;
        }

        public BluetoothDevice GetRemoteDevice(string address)
        {
            if (address == null || !Regex.IsMatch(address, "^([0-9A-F]{2}:){5}[0-9A-F]{2}$"))
                throw new Java.Lang.IllegalArgumentException(address + " is not a valid Bluetooth address");
            return new BluetoothDevice(this, address);
        }

        public BluetoothServerSocket ListenUsingInsecureRfcommWithServiceRecord(string name, UUID uuid)
        {
            var listener = new BluetoothServerSocket(this, uuid);
            lock (Air)
            {
                if (!enabled) throw new IOException("Bluetooth is off");
                Listeners.Add(listener);
            }
            return listener;
        }

        public BluetoothLeScanner BluetoothLeScanner
        {
            get { lock (Air) return enabled ? scanner ??= new BluetoothLeScanner(this) : null; }
        }

        public BluetoothLeAdvertiser BluetoothLeAdvertiser
        {
            get { lock (Air) return enabled ? advertiser ??= new BluetoothLeAdvertiser(this) : null; }
        }

        // Addresses linked with this adapter over GATT, in either role, in the given state.
        internal List<string> GattPeers(ProfileState state)
        {
            lock (Air)
                return Links.Where(g => g.State == state && (g.Adapter == this || g.Device.Address == Address))
                    .Select(g => g.Adapter == this ? g.Device.Address : g.Adapter.Address).Distinct().ToList();
        }
    }

    public partial class BluetoothDevice : Java.Lang.Object, IParcelable
    {
        public const string ActionAclConnected = "android.bluetooth.device.action.ACL_CONNECTED";
        public const string ActionAclDisconnected = "android.bluetooth.device.action.ACL_DISCONNECTED";
        public const string ActionFound = "android.bluetooth.device.action.FOUND";
        public const string ActionUuid = "android.bluetooth.device.action.UUID";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";
        public const string ExtraName = "android.bluetooth.device.extra.NAME";
        public const string ExtraUuid = "android.bluetooth.device.extra.UUID";

        // The local adapter this device was seen through.
        internal readonly BluetoothAdapter Local;

        internal BluetoothDevice(BluetoothAdapter local, string address)
        {
            Local = local;
            Address = address;
        }

        public string Address { get; }

        // Known only once the local adapter learnt it (discovery, an RFCOMM link, an LE advert carrying the name).
        public string Name => Local.Names.TryGetValue(Address, out var name) ? name : null;

        // Every device on the air is a phone: dual mode.
        public BluetoothDeviceType Type =>
            Host.Device.All.Any(d => d.BluetoothAddress == Address) ? BluetoothDeviceType.Dual : BluetoothDeviceType.Unknown;

        /// <summary>
        /// The secure and insecure calls make the same socket here, with no pairing step. On
        /// Android the secure one needs an authenticated, encrypted link, so it bonds the two
        /// devices first if they are not bonded yet; the insecure one does not.
        /// </summary>
        public BluetoothSocket CreateRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(Local, this, uuid);

        public BluetoothSocket CreateInsecureRfcommSocketToServiceRecord(UUID uuid) => new BluetoothSocket(Local, this, uuid);

        // autoConnect is not waited on: the link is tried at once.
        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback, [GeneratedEnum] BluetoothTransports transport)
        {
            var gatt = new BluetoothGatt(Local, this, callback);
            gatt.Connect();
            return gatt;
        }

        public override bool Equals(object obj) => obj is BluetoothDevice d && d.Address == Address;
        public override int GetHashCode() => Address.GetHashCode();
        public override string ToString() => Address;
    }

    // One direction of an RFCOMM link: what one end wrote and the other has not read yet.
    internal sealed class Pipe
    {
        readonly Queue<byte[]> chunks = new Queue<byte[]>();
        int headOffset;
        bool writerClosed, readerClosed;

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (chunks)
            {
                while (chunks.Count == 0 && !writerClosed && !readerClosed) Monitor.Wait(chunks);
                if (readerClosed) throw new IOException("socket closed");
                if (chunks.Count == 0) throw new IOException("bt socket closed, read return: -1");
                int read = 0;
                while (read < count && chunks.Count > 0)
                {
                    var head = chunks.Peek();
                    int n = Math.Min(count - read, head.Length - headOffset);
                    Array.Copy(head, headOffset, buffer, offset + read, n);
                    read += n;
                    headOffset += n;
                    if (headOffset == head.Length) { chunks.Dequeue(); headOffset = 0; }
                }
                return read;
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            lock (chunks)
            {
                if (writerClosed) throw new IOException("socket closed");
                if (readerClosed) throw new IOException("Broken pipe");
                if (count == 0) return;
                // Writes are never held back here: any amount is queued at once, however much the
                // far end leaves unread. A real RFCOMM write can block while the stack's buffers
                // are full.
                var chunk = new byte[count];
                Array.Copy(buffer, offset, chunk, 0, count);
                chunks.Enqueue(chunk);
                Monitor.PulseAll(chunks);
            }
        }

        public void CloseReader() { lock (chunks) { readerClosed = true; Monitor.PulseAll(chunks); } }
        public void CloseWriter() { lock (chunks) { writerClosed = true; Monitor.PulseAll(chunks); } }
    }

    // InputStream/OutputStream of a BluetoothSocket; closing either closes the socket, as on Android.
    internal sealed class SocketStream : Stream
    {
        readonly BluetoothSocket socket;
        readonly bool input;

        public SocketStream(BluetoothSocket socket, bool input) { this.socket = socket; this.input = input; }

        public override bool CanRead => input;
        public override bool CanWrite => !input;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!input) throw new NotSupportedException();
            return socket.Link(true).Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (input) throw new NotSupportedException();
            socket.Link(false).Write(buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            socket.Close();
            base.Dispose(disposing);
        }
    }

    public partial class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothAdapter local;
        readonly UUID uuid;
        Pipe input, output;
        bool connected, closed;

        internal BluetoothSocket(BluetoothAdapter local, BluetoothDevice remote, UUID uuid)
        {
            this.local = local;
            this.uuid = uuid;
            RemoteDevice = remote;
            InputStream = new SocketStream(this, true);
            OutputStream = new SocketStream(this, false);
        }

        public BluetoothDevice RemoteDevice { get; }
        public Stream InputStream { get; }
        public Stream OutputStream { get; }

        public bool IsConnected { get { lock (this) return connected && !closed; } }

        internal Pipe Link(bool reading)
        {
            lock (this)
            {
                if (closed || !connected) throw new IOException("socket closed");
                return reading ? input : output;
            }
        }

        // Reaches the listener for this UUID on the addressed adapter; the far end then gets the socket from Accept.
        public void Connect()
        {
            lock (this)
                if (closed || connected) throw new IOException("socket closed");
            var peer = BluetoothAdapter.Find(RemoteDevice.Address);
            if (!local.IsEnabled || peer == null)
                throw new IOException("read failed, socket might closed or timeout, read ret: -1");
            var toPeer = new Pipe();
            var fromPeer = new Pipe();
            var far = new BluetoothSocket(peer, peer.GetRemoteDevice(local.Address), uuid);
            far.Open(toPeer, fromPeer);
            bool offered;
            lock (BluetoothAdapter.Air)
            {
                var listener = peer.Listeners.FirstOrDefault(l => l.Uuid.Equals(uuid));
                offered = listener != null && listener.Offer(far);
                if (offered) peer.Sockets.Add(far);
            }
            if (!offered)
                throw new IOException("read failed, socket might closed or timeout, read ret: -1");
            lock (BluetoothAdapter.Air) local.Sockets.Add(this);
            Open(fromPeer, toPeer);
            local.Names[peer.Address] = peer.Device.BluetoothName;
            peer.Names[local.Address] = local.Device.BluetoothName;
        }

        public Task ConnectAsync() => Task.Run(Connect);

        void Open(Pipe input, Pipe output)
        {
            lock (this)
            {
                this.input = input;
                this.output = output;
                connected = true;
            }
        }

        // The far end reads what was written before and then fails; its writes fail with a broken pipe.
        public void Close()
        {
            lock (this)
            {
                if (closed) return;
                closed = true;
                input?.CloseReader();
                output?.CloseWriter();
            }
            lock (BluetoothAdapter.Air) local.Sockets.Remove(this);
        }
    }

    public partial class BluetoothServerSocket : Java.Lang.Object
    {
        readonly BluetoothAdapter local;
        readonly Queue<BluetoothSocket> pending = new Queue<BluetoothSocket>();
        bool closed;

        internal BluetoothServerSocket(BluetoothAdapter local, UUID uuid)
        {
            this.local = local;
            Uuid = uuid;
        }

        internal UUID Uuid { get; }

        internal bool Offer(BluetoothSocket socket)
        {
            lock (pending)
            {
                if (closed) return false;
                pending.Enqueue(socket);
                Monitor.PulseAll(pending);
                return true;
            }
        }

        // Blocks until a peer connects, or fails once the listener is closed.
        public BluetoothSocket Accept()
        {
            lock (pending)
            {
                while (pending.Count == 0 && !closed) Monitor.Wait(pending);
                if (closed) throw new IOException("bt socket closed");
                return pending.Dequeue();
            }
        }

        public void Close()
        {
            List<BluetoothSocket> left;
            lock (pending)
            {
                closed = true;
                left = pending.ToList();
                pending.Clear();
                Monitor.PulseAll(pending);
            }
            lock (BluetoothAdapter.Air) local.Listeners.Remove(this);
            foreach (var s in left) s.Close();
        }
    }

    public partial class BluetoothGattCallback : Java.Lang.Object
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status) { }
        public virtual void OnMtuChanged(BluetoothGatt gatt, int mtu, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicWrite(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnReadRemoteRssi(BluetoothGatt gatt, int rssi, [GeneratedEnum] GattStatus status) { }
    }

    public partial class BluetoothGattServerCallback : Java.Lang.Object
    {
        // status is the GATT status as an int (0 = success); the binding types it as ProfileState.
        public virtual void OnConnectionStateChange(BluetoothDevice device, [GeneratedEnum] ProfileState status, [GeneratedEnum] ProfileState newState) { }
        public virtual void OnMtuChanged(BluetoothDevice device, int mtu) { }
        public virtual void OnCharacteristicReadRequest(BluetoothDevice device, int requestId, int offset, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnCharacteristicWriteRequest(BluetoothDevice device, int requestId, BluetoothGattCharacteristic characteristic, bool preparedWrite, bool responseNeeded, int offset, byte[] value) { }
        public virtual void OnNotificationSent(BluetoothDevice device, [GeneratedEnum] GattStatus status) { }
    }

    public partial class BluetoothGattService : Java.Lang.Object
    {
        readonly List<BluetoothGattCharacteristic> characteristics = new List<BluetoothGattCharacteristic>();

        public BluetoothGattService(UUID uuid, [GeneratedEnum] GattServiceType serviceType)
        {
            Uuid = uuid;
            Type = serviceType;
        }

        public UUID Uuid { get; }
        internal GattServiceType Type { get; }
        public IList<BluetoothGattCharacteristic> Characteristics => characteristics;

        public bool AddCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            characteristic.Service = this;
            characteristics.Add(characteristic);
            return true;
        }

        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid) => characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
    }

    public partial class BluetoothGattCharacteristic : Java.Lang.Object
    {
        byte[] value;

        public BluetoothGattCharacteristic(UUID uuid, [GeneratedEnum] GattProperty properties, [GeneratedEnum] GattPermission permissions)
        {
            Uuid = uuid;
            Properties = properties;
            Permissions = permissions;
            WriteType = (properties & GattProperty.WriteNoResponse) != 0 ? GattWriteType.NoResponse : GattWriteType.Default;
        }

        public UUID Uuid { get; }
        internal GattProperty Properties { get; }
        internal GattPermission Permissions { get; }
        internal BluetoothGattService Service { get; set; }
        // On a client's copy: the server's characteristic it stands for.
        internal BluetoothGattCharacteristic Remote { get; set; }

        public GattWriteType WriteType { get; set; }

        public bool SetValue(byte[] value) { this.value = value; return true; }
        public byte[] GetValue() => value;

        public string GetStringValue(int offset)
        {
            if (value == null || offset > value.Length) return null;
            return Encoding.UTF8.GetString(value, offset, value.Length - offset);
        }
    }

    // The client end of one GATT link to the device at Device.Address.
    public partial class BluetoothGatt : Java.Lang.Object
    {
        const int DefaultMtu = 23, MaxMtu = 517;
        internal readonly BluetoothAdapter Adapter;
        readonly Dispatch dispatch;
        BluetoothGattCallback callback;
        List<BluetoothGattService> services = new List<BluetoothGattService>();
        bool busy;

        internal BluetoothGatt(BluetoothAdapter adapter, BluetoothDevice device, BluetoothGattCallback callback)
        {
            Adapter = adapter;
            Device = device;
            this.callback = callback;
            dispatch = new Dispatch(adapter.Device);
        }

        public BluetoothDevice Device { get; }
        public IList<BluetoothGattService> Services { get { lock (this) return services.ToList(); } }
        internal ProfileState State { get; private set; } = ProfileState.Disconnected;
        internal int Mtu { get; private set; } = DefaultMtu;

        // After Close the callback is gone: Connect still answers true but nothing happens, as on Android.
        public bool Connect()
        {
            BluetoothAdapter peer;
            lock (BluetoothAdapter.Air)
            {
                if (callback == null || State != ProfileState.Disconnected) return true;
                State = ProfileState.Connecting;
                BluetoothAdapter.Links.Add(this);
                peer = Adapter.IsEnabled ? BluetoothAdapter.Find(Device.Address) : null;
                if (peer != null)
                {
                    State = ProfileState.Connected;
                    Mtu = DefaultMtu;
                }
            }
            if (peer == null)
            {
                // GATT_ERROR (133): what Android reports when the peer cannot be reached.
                Drop((GattStatus)133, true);
                return true;
            }
            ToClient(c => c.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected));
            ToServers(peer, (s, d) => s.OnConnectionStateChange(d, ProfileState.Disconnected, ProfileState.Connected));
            return true;
        }

        public void Disconnect() => Drop(GattStatus.Success, true);

        // Closing ends the link without telling this client; the server still sees it go.
        public void Close()
        {
            lock (this) callback = null;
            Drop(GattStatus.Success, false);
        }

        internal void Drop(GattStatus status, bool tellClient)
        {
            lock (BluetoothAdapter.Air)
            {
                if (State == ProfileState.Disconnected) return;
                bool wasConnected = State == ProfileState.Connected;
                State = ProfileState.Disconnected;
                BluetoothAdapter.Links.Remove(this);
                lock (this) busy = false;
                if (!wasConnected)
                {
                    if (tellClient) ToClient(c => c.OnConnectionStateChange(this, status, ProfileState.Disconnected));
                    return;
                }
            }
            if (tellClient) ToClient(c => c.OnConnectionStateChange(this, status, ProfileState.Disconnected));
            var peer = BluetoothAdapter.Find(Device.Address);
            if (peer != null) ToServers(peer, (s, d) => s.OnConnectionStateChange(d, ProfileState.Disconnected, ProfileState.Disconnected));
        }

        public BluetoothGattService GetService(UUID uuid) => Services.FirstOrDefault(s => s.Uuid.Equals(uuid));

        // The client gets its own copies of the services every open GATT server of the peer holds, after the
        // Generic Access (0x1800) and Generic Attribute (0x1801) services every Bluetooth stack has.
        public bool DiscoverServices()
        {
            var peer = ConnectedPeer();
            if (peer == null) return false;
            var found = new List<BluetoothGattService>
            {
                new BluetoothGattService(UUID.FromString("00001800-0000-1000-8000-00805f9b34fb"), GattServiceType.Primary),
                new BluetoothGattService(UUID.FromString("00001801-0000-1000-8000-00805f9b34fb"), GattServiceType.Primary),
            };
            lock (BluetoothAdapter.Air)
                foreach (var service in peer.Servers.SelectMany(s => s.Services))
                {
                    var copy = new BluetoothGattService(service.Uuid, service.Type);
                    foreach (var c in service.Characteristics)
                        copy.AddCharacteristic(new BluetoothGattCharacteristic(c.Uuid, c.Properties, c.Permissions) { Remote = c });
                    found.Add(copy);
                }
            ToClient(c =>
            {
                lock (this) services = found;
                c.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        public bool RequestMtu(int mtu)
        {
            var peer = ConnectedPeer();
            if (peer == null) return false;
            int agreed = Math.Max(DefaultMtu, Math.Min(mtu, MaxMtu));
            Mtu = agreed;
            ToServers(peer, (s, d) => s.OnMtuChanged(d, agreed));
            ToClient(c => c.OnMtuChanged(this, agreed, GattStatus.Success));
            return true;
        }

        // One request at a time, as on Android: a second one while the first is open answers false.
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (characteristic?.Remote == null || (characteristic.Properties & (GattProperty.Write | GattProperty.WriteNoResponse)) == 0)
                return false;
            var value = characteristic.GetValue();
            if (value == null || value.Length > 512) return false;
            var peer = StartRequest();
            if (peer == null) return false;
            value = value.ToArray();
            var target = characteristic.Remote;
            var server = Owner(peer, target);
            if (server == null) { Complete(characteristic, GattStatus.Failure, null, false); return true; }
            if ((target.Permissions & GattPermission.Write) == 0) { Complete(characteristic, GattStatus.WriteNotPermitted, null, false); return true; }
            bool response = characteristic.WriteType != GattWriteType.NoResponse;
            int id = server.Expect(this, characteristic, false, response);
            // Here the whole value goes to the server app in one request, with offset 0 and
            // preparedWrite false, whatever the MTU. On Android, a value longer than one write can
            // carry is sent as prepared writes with rising offsets and then ended by an execute
            // write.
            server.ToApp(this, (s, d) => s.OnCharacteristicWriteRequest(d, id, target, false, response, 0, value));
            if (!response) Complete(characteristic, GattStatus.Success, null, false);
            return true;
        }

        public bool ReadCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            if (characteristic?.Remote == null || (characteristic.Properties & GattProperty.Read) == 0) return false;
            var peer = StartRequest();
            if (peer == null) return false;
            var target = characteristic.Remote;
            var server = Owner(peer, target);
            if (server == null) { Complete(characteristic, GattStatus.Failure, null, true); return true; }
            if ((target.Permissions & GattPermission.Read) == 0) { Complete(characteristic, GattStatus.ReadNotPermitted, null, true); return true; }
            int id = server.Expect(this, characteristic, true, true);
            // Here the server app is asked once, with offset 0, and its whole answer reaches the
            // client. On Android, when an answer fills the MTU, the stack asks again with an
            // offset past what it already holds, and keeps asking until a shorter piece ends the
            // value.
            server.ToApp(this, (s, d) => s.OnCharacteristicReadRequest(d, id, 0, target));
            return true;
        }

        BluetoothAdapter ConnectedPeer()
        {
            lock (BluetoothAdapter.Air)
                return callback != null && State == ProfileState.Connected ? BluetoothAdapter.Find(Device.Address) : null;
        }

        BluetoothAdapter StartRequest()
        {
            var peer = ConnectedPeer();
            lock (this)
            {
                if (peer == null || busy) return null;
                busy = true;
            }
            return peer;
        }

        static BluetoothGattServer Owner(BluetoothAdapter peer, BluetoothGattCharacteristic target)
        {
            lock (BluetoothAdapter.Air) return peer.Servers.FirstOrDefault(s => s.Services.Contains(target.Service));
        }

        // A request's answer reaches the client's callback; a read first stores the value on the client's copy.
        internal void Complete(BluetoothGattCharacteristic characteristic, GattStatus status, byte[] value, bool read)
        {
            lock (this) busy = false;
            ToClient(c =>
            {
                if (read)
                {
                    if (status == GattStatus.Success) characteristic.SetValue(value);
                    c.OnCharacteristicRead(this, characteristic, status);
                }
                else c.OnCharacteristicWrite(this, characteristic, status);
            });
        }

        void ToClient(Action<BluetoothGattCallback> call)
        {
            dispatch.Post(() =>
            {
                BluetoothGattCallback c;
                lock (this) c = callback;
                if (c != null) call(c);
            });
        }

        void ToServers(BluetoothAdapter peer, Action<BluetoothGattServerCallback, BluetoothDevice> call)
        {
            List<BluetoothGattServer> servers;
            lock (BluetoothAdapter.Air) servers = peer.Servers.ToList();
            foreach (var s in servers) s.ToApp(this, call);
        }
    }

    public partial class BluetoothGattServer : Java.Lang.Object
    {
        static int nextRequest;
        readonly BluetoothAdapter local;
        readonly Dispatch dispatch;
        readonly Dictionary<int, (BluetoothGatt Client, BluetoothGattCharacteristic Characteristic, bool Read)> requests =
            new Dictionary<int, (BluetoothGatt, BluetoothGattCharacteristic, bool)>();
        BluetoothGattServerCallback callback;

        internal BluetoothGattServer(BluetoothAdapter local, BluetoothGattServerCallback callback)
        {
            this.local = local;
            this.callback = callback;
            dispatch = new Dispatch(local.Device);
        }

        internal readonly List<BluetoothGattService> Services = new List<BluetoothGattService>();

        public bool AddService(BluetoothGattService service)
        {
            lock (BluetoothAdapter.Air) Services.Add(service);
            return true;
        }

        public void ClearServices()
        {
            lock (BluetoothAdapter.Air) Services.Clear();
        }

        public void CancelConnection(BluetoothDevice device)
        {
            List<BluetoothGatt> links;
            lock (BluetoothAdapter.Air)
                links = BluetoothAdapter.Links.Where(g => g.Adapter.Address == device.Address && g.Device.Address == local.Address).ToList();
            // GATT_CONN_TERMINATE_PEER_USER (19): the client is told the peer ended the link.
            foreach (var g in links) g.Drop((GattStatus)19, true);
        }

        internal int Expect(BluetoothGatt client, BluetoothGattCharacteristic characteristic, bool read, bool response)
        {
            int id = Interlocked.Increment(ref nextRequest);
            if (response) lock (requests) requests[id] = (client, characteristic, read);
            return id;
        }

        public bool SendResponse(BluetoothDevice device, int requestId, [GeneratedEnum] GattStatus status, int offset, byte[] value)
        {
            (BluetoothGatt Client, BluetoothGattCharacteristic Characteristic, bool Read) request;
            lock (requests)
            {
                if (!requests.TryGetValue(requestId, out request) || request.Client.Adapter.Address != device.Address) return false;
                requests.Remove(requestId);
            }
            if (request.Client.State != ProfileState.Connected) return false;
            byte[] data = value == null ? null : value.Skip(Math.Min(offset, value.Length)).ToArray();
            request.Client.Complete(request.Characteristic, status, data, request.Read);
            return true;
        }

        // Calls this server's app with the client's device as this side sees it.
        internal void ToApp(BluetoothGatt client, Action<BluetoothGattServerCallback, BluetoothDevice> call)
        {
            var device = local.GetRemoteDevice(client.Adapter.Address);
            dispatch.Post(() =>
            {
                BluetoothGattServerCallback c;
                lock (requests) c = callback;
                if (c != null) call(c, device);
            });
        }

        public void Close()
        {
            lock (requests) { callback = null; requests.Clear(); }
            lock (BluetoothAdapter.Air) { local.Servers.Remove(this); Services.Clear(); }
        }
    }

    public enum BluetoothDeviceType { Unknown = 0, Classic = 1, Le = 2, Dual = 3 }

    public enum BluetoothTransports { Auto = 0, Bredr = 1, Le = 2 }

    public enum BluetoothPhy { Le1m = 1, Le2m = 2, LeCoded = 3 }

    [Flags]
    public enum GattPermission { Read = 1, Write = 16 }

    [Flags]
    public enum GattProperty { Read = 2, WriteNoResponse = 4, Write = 8 }

    public enum GattServiceType { Primary = 0, Secondary = 1 }

    public enum GattStatus { Success = 0, ReadNotPermitted = 2, WriteNotPermitted = 3, Failure = 257 }

    public enum GattWriteType { NoResponse = 1, Default = 2 }

    public enum ProfileState { Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3 }

    public enum ProfileType { Headset = 1, A2dp = 2, Health = 3, Gatt = 7, GattServer = 8, Sap = 10, HidDevice = 19 }

    public enum ScanMode { None = 20, Connectable = 21, ConnectableDiscoverable = 23 }

    public enum State
    {
        Disconnected = 0, Connecting = 1, Connected = 2, Disconnecting = 3,
        Off = 10, TurningOn = 11, On = 12, TurningOff = 13,
    }
}

namespace Android.Bluetooth.LE
{
    public partial class ScanCallback : Java.Lang.Object
    {
        public virtual void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result) { }
        public virtual void OnScanFailed([GeneratedEnum] ScanFailure errorCode) { }
    }

    public partial class AdvertiseCallback : Java.Lang.Object
    {
        public virtual void OnStartSuccess(AdvertiseSettings settingsInEffect) { }
        public virtual void OnStartFailure([GeneratedEnum] AdvertiseFailure errorCode) { }
    }

    public partial class ScanResult : Java.Lang.Object
    {
        internal ScanResult(BluetoothDevice device, ScanRecord record)
        {
            Device = device;
            ScanRecord = record;
        }

        public BluetoothDevice Device { get; }
        public ScanRecord ScanRecord { get; }
    }

    // An advertisement as received: the raw AD structures (advertising data then scan response, 31 bytes each,
    // zero-padded as a legacy scan record is) and what they carry.
    public partial class ScanRecord : Java.Lang.Object
    {
        readonly byte[] bytes;

        internal ScanRecord(byte[] bytes, IList<ParcelUuid> serviceUuids, string deviceName)
        {
            this.bytes = bytes;
            ServiceUuids = serviceUuids;
            DeviceName = deviceName;
        }

        public IList<ParcelUuid> ServiceUuids { get; }
        public string DeviceName { get; }
        public byte[] GetBytes() => bytes.ToArray();
    }

    // Filters are taken but none can be built here, so every scan sees every advertisement.
    public partial class ScanFilter : Java.Lang.Object
    {
        ScanFilter() { }
    }

    public partial class ScanSettings : Java.Lang.Object
    {
        public const int PhyLeAllSupported = 255;

        internal ScanCallbackType CallbackType = ScanCallbackType.AllMatches;
        internal bool Legacy = true;
        internal BluetoothPhy? Phy;

        public ScanMode ScanMode { get; private set; } = ScanMode.LowPower;

        public partial class Builder : Java.Lang.Object
        {
            readonly ScanSettings settings = new ScanSettings();

            public Builder SetScanMode([GeneratedEnum] ScanMode scanMode) { settings.ScanMode = scanMode; return this; }
            /// <summary>
            /// Match mode, number of matches and report delay are taken and dropped here, so each
            /// result is reported on its own as soon as it is seen. On Android these tune how
            /// hardware filters match, and a report delay above zero makes the stack batch results
            /// and deliver them through OnBatchScanResults.
            /// </summary>
            public Builder SetMatchMode([GeneratedEnum] BluetoothScanMatchMode matchMode) => this;
            public Builder SetNumOfMatches(int numOfMatches) => this;
            public Builder SetReportDelay(long reportDelayMillis) => this;
            public Builder SetCallbackType([GeneratedEnum] ScanCallbackType callbackType) { settings.CallbackType = callbackType; return this; }
            public Builder SetLegacy(bool legacy) { settings.Legacy = legacy; return this; }
            public Builder SetPhy([GeneratedEnum] BluetoothPhy phy) { settings.Phy = phy; return this; }
            public ScanSettings Build() => new ScanSettings { CallbackType = settings.CallbackType, Legacy = settings.Legacy, Phy = settings.Phy, ScanMode = settings.ScanMode };
        }
    }

    public partial class BluetoothLeScanner : Java.Lang.Object
    {
        internal sealed class Scan
        {
            public BluetoothAdapter Adapter;
            public ScanCallback Callback;
            public ScanSettings Settings;
            public Dispatch Dispatch;
        }

        readonly BluetoothAdapter local;

        internal BluetoothLeScanner(BluetoothAdapter local) { this.local = local; }

        // Every advertisement on the air is reported now, and each new one when it starts.
        public void StartScan(IList<ScanFilter> filters, ScanSettings settings, ScanCallback callback)
        {
            if (callback == null) throw new Java.Lang.IllegalArgumentException("callback is null");
            var scan = new Scan { Adapter = local, Callback = callback, Settings = settings ?? new ScanSettings(), Dispatch = new Dispatch(local.Device) };
            List<BluetoothLeAdvertiser.Advert> adverts;
            lock (BluetoothAdapter.Air)
            {
                if (!local.IsEnabled) throw new Java.Lang.IllegalStateException("BT Adapter is not turned ON");
                if (local.Scans.Any(s => s.Callback == callback))
                {
                    scan.Dispatch.Post(() => callback.OnScanFailed(ScanFailure.AlreadyStarted));
                    return;
                }
                local.Scans.Add(scan);
                adverts = Host.Device.All.Where(d => d != local.Device).SelectMany(d => d.BluetoothAdapter.Adverts).ToList();
            }
            foreach (var advert in adverts) Report(scan, advert);
        }

        public void StopScan(ScanCallback callback)
        {
            lock (BluetoothAdapter.Air) local.Scans.RemoveAll(s => s.Callback == callback);
        }

        // Results are never batched here, so there is nothing pending to flush.
        public void FlushPendingScanResults(ScanCallback callback) { }

        // Adverts are legacy ones on the LE 1M PHY: a scan for extended advertising on the coded PHY alone misses them.
        // The stack keeps the name it first learnt for an address; a later advert's name shows only in its record.
        internal static void Report(Scan scan, BluetoothLeAdvertiser.Advert advert)
        {
            if (!scan.Settings.Legacy && scan.Settings.Phy == BluetoothPhy.LeCoded) return;
            if (advert.Record.DeviceName != null) scan.Adapter.Names.TryAdd(advert.Address, advert.Record.DeviceName);
            var result = new ScanResult(scan.Adapter.GetRemoteDevice(advert.Address), advert.Record);
            scan.Dispatch.Post(() =>
            {
                lock (BluetoothAdapter.Air)
                    if (!scan.Adapter.Scans.Contains(scan)) return;
                // The callback type is only passed through here: every advert is reported with it.
                // On Android, FirstMatch reports a device once, when it is first seen, and
                // MatchLost reports it once, when it is no longer seen.
                scan.Callback.OnScanResult(scan.Settings.CallbackType, result);
            });
        }
    }

    public partial class BluetoothLeAdvertiser : Java.Lang.Object
    {
        internal sealed class Advert
        {
            public string Address;
            public AdvertiseCallback Callback;
            public ScanRecord Record;
        }

        const string BaseUuidTail = "-0000-1000-8000-00805f9b34fb";
        readonly BluetoothAdapter local;

        internal BluetoothLeAdvertiser(BluetoothAdapter local) { this.local = local; }

        public void StartAdvertising(AdvertiseSettings settings, AdvertiseData advertiseData, AdvertiseCallback callback)
        {
            if (callback == null) throw new Java.Lang.IllegalArgumentException("callback cannot be null");
            var dispatch = new Dispatch(local.Device);
            var record = Record(settings, advertiseData, out bool fits);
            if (!fits)
            {
                dispatch.Post(() => callback.OnStartFailure(AdvertiseFailure.DataTooLarge));
                return;
            }
            var advert = new Advert { Address = local.Address, Callback = callback, Record = record };
            List<BluetoothLeScanner.Scan> scans;
            lock (BluetoothAdapter.Air)
            {
                if (!local.IsEnabled) throw new Java.Lang.IllegalStateException("BT Adapter is not turned ON");
                if (local.Adverts.Any(a => a.Callback == callback))
                {
                    dispatch.Post(() => callback.OnStartFailure(AdvertiseFailure.AlreadyStarted));
                    return;
                }
                local.Adverts.Add(advert);
                scans = Host.Device.All.Where(d => d != local.Device).SelectMany(d => d.BluetoothAdapter.Scans).ToList();
            }
            dispatch.Post(() => callback.OnStartSuccess(settings));
            foreach (var scan in scans) BluetoothLeScanner.Report(scan, advert);
        }

        public void StopAdvertising(AdvertiseCallback callback)
        {
            lock (BluetoothAdapter.Air) local.Adverts.RemoveAll(a => a.Callback == callback);
        }

        // The advertising data as AD structures (length, type, data): flags when connectable, the complete local name,
        // the TX power level, then the complete lists of 16-, 32- and 128-bit service UUIDs, little-endian.
        ScanRecord Record(AdvertiseSettings settings, AdvertiseData data, out bool fits)
        {
            var ad = new List<byte>();
            void Add(byte type, byte[] body) { ad.Add((byte)(body.Length + 1)); ad.Add(type); ad.AddRange(body); }
            if (settings.Connectable) Add(0x01, new byte[] { 0x02 });
            string name = data.IncludeDeviceName ? local.Device.BluetoothName : null;
            if (name != null) Add(0x09, Encoding.UTF8.GetBytes(name));
            if (data.IncludeTxPowerLevel) Add(0x0A, new[] { (byte)TxPower(settings.TxPowerLevel) });
            var uuids = data.ServiceUuids.Select(u => u.Uuid.ToString().ToLowerInvariant()).ToList();
            foreach (var (type, size) in new[] { ((byte)0x03, 2), ((byte)0x05, 4), ((byte)0x07, 16) })
            {
                var body = uuids.Where(u => Size(u) == size).SelectMany(u => Bytes(u).Skip(size == 16 ? 0 : 4 - size).Take(size).Reverse()).ToArray();
                if (body.Length > 0) Add(type, body);
            }
            fits = ad.Count <= 31;
            var bytes = new byte[62];
            if (fits) ad.CopyTo(bytes);
            return new ScanRecord(bytes, uuids.Count > 0 ? data.ServiceUuids.ToList() : null, name);
        }

        static int Size(string uuid) => !uuid.EndsWith(BaseUuidTail) ? 16 : uuid.StartsWith("0000") ? 2 : 4;

        static byte[] Bytes(string uuid) => Convert.FromHexString(uuid.Replace("-", ""));

        // Android's TX power for each level, in dBm.
        static sbyte TxPower(AdvertiseTx level) => level switch
        {
            AdvertiseTx.PowerUltraLow => -21,
            AdvertiseTx.PowerLow => -15,
            AdvertiseTx.PowerMedium => -7,
            _ => 1,
        };
    }

    public partial class AdvertiseSettings : Java.Lang.Object
    {
        internal bool Connectable = true;
        internal AdvertiseTx TxPowerLevel = AdvertiseTx.PowerMedium;

        public partial class Builder : Java.Lang.Object
        {
            readonly AdvertiseSettings settings = new AdvertiseSettings();

            /// <summary>
            /// Advertise mode and timeout are taken and dropped here, so an advert runs until
            /// StopAdvertising or Disable. On Android the mode sets the advertising interval, and a
            /// nonzero timeout of up to 180000 ms ends advertising once it runs out.
            /// </summary>
            public Builder SetAdvertiseMode([GeneratedEnum] AdvertiseMode advertiseMode) => this;
            public Builder SetTimeout(int timeoutMillis) => this;
            public Builder SetConnectable(bool connectable) { settings.Connectable = connectable; return this; }
            public Builder SetTxPowerLevel([GeneratedEnum] AdvertiseTx txPowerLevel) { settings.TxPowerLevel = txPowerLevel; return this; }
            public AdvertiseSettings Build() => new AdvertiseSettings { Connectable = settings.Connectable, TxPowerLevel = settings.TxPowerLevel };
        }
    }

    public partial class AdvertiseData : Java.Lang.Object
    {
        internal readonly List<ParcelUuid> ServiceUuids = new List<ParcelUuid>();
        internal bool IncludeDeviceName, IncludeTxPowerLevel;

        public partial class Builder : Java.Lang.Object
        {
            readonly AdvertiseData data = new AdvertiseData();

            public Builder AddServiceUuid(ParcelUuid serviceUuid) { data.ServiceUuids.Add(serviceUuid); return this; }
            public Builder SetIncludeDeviceName(bool includeDeviceName) { data.IncludeDeviceName = includeDeviceName; return this; }
            public Builder SetIncludeTxPowerLevel(bool includeTxPowerLevel) { data.IncludeTxPowerLevel = includeTxPowerLevel; return this; }

            public AdvertiseData Build()
            {
                var built = new AdvertiseData { IncludeDeviceName = data.IncludeDeviceName, IncludeTxPowerLevel = data.IncludeTxPowerLevel };
                built.ServiceUuids.AddRange(data.ServiceUuids);
                return built;
            }
        }
    }

    public enum AdvertiseFailure { DataTooLarge = 1, TooManyAdvertisers = 2, AlreadyStarted = 3, InternalError = 4, FeatureUnsupported = 5 }

    public enum AdvertiseMode { LowPower = 0, Balanced = 1, LowLatency = 2 }

    public enum AdvertiseTx { PowerUltraLow = 0, PowerLow = 1, PowerMedium = 2, PowerHigh = 3 }

    public enum BluetoothScanMatchMode { Aggressive = 1, Sticky = 2 }

    public enum ScanCallbackType { AllMatches = 1, FirstMatch = 2, MatchLost = 4 }

    public enum ScanFailure { AlreadyStarted = 1, ApplicationRegistrationFailed = 2, InternalError = 3, FeatureUnsupported = 4 }

    public enum ScanMode { Opportunistic = -1, LowPower = 0, Balanced = 1, LowLatency = 2 }
}
