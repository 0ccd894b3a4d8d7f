// Stand-in for Google Play Services as Xamarin.GooglePlayServices binds it: Common (GoogleApiAvailability,
// ConnectionResult, ApiException/Statuses) and Nearby Connections, whose client advertises, discovers, connects and
// sends byte payloads between the stand-in devices of this process over one in-memory "air".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Gms.Common;
using Android.Gms.Common.Apis;
using Android.Gms.Nearby.Connection;
using Android.Host;

namespace Android.Gms.Common
{
    public partial class ConnectionResult : Java.Lang.Object
    {
        public const int Success = 0;
        public const int ServiceMissing = 1;
        public const int ServiceVersionUpdateRequired = 2;
        public const int ServiceDisabled = 3;
        public const int ServiceInvalid = 9;
    }

    public partial class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

        public virtual int IsGooglePlayServicesAvailable(Context context) => (context?.HostDevice ?? Device.Current).PlayServicesStatus;

        // Missing, outdated, disabled or invalid services are what the user can mend from Play Services' dialog.
        public virtual bool IsUserResolvableError(int errorCode) =>
            errorCode == ConnectionResult.ServiceMissing || errorCode == ConnectionResult.ServiceVersionUpdateRequired ||
            errorCode == ConnectionResult.ServiceDisabled || errorCode == ConnectionResult.ServiceInvalid;
    }
}

namespace Android.Gms.Common.Apis
{
    public partial class Statuses : Java.Lang.Object
    {
        public Statuses(int statusCode) { StatusCode = statusCode; }

        public int StatusCode { get; }
    }

    // A failed Play Services task faults with this.
    public partial class ApiException : Exception
    {
        public ApiException(Statuses status) : base(status.StatusCode + ": ") { }
    }
}

namespace Android.Gms.Nearby
{
    public partial class NearbyClass : Java.Lang.Object
    {
        // One client per app, as Play Services keeps it: every call on a device answers that device's client.
        public static IConnectionsClient GetConnectionsClient(Context context) => (context?.HostDevice ?? Device.Current).Nearby;
    }
}

namespace Android.Gms.Nearby.Connection
{
    public interface IConnectionsClient
    {
        Task StartAdvertisingAsync(string name, string serviceId, ConnectionLifecycleCallback connectionLifecycleCallback, AdvertisingOptions options);
        void StopAdvertising();
        Task StartDiscoveryAsync(string serviceId, EndpointDiscoveryCallback endpointDiscoveryCallback, DiscoveryOptions options);
        void StopDiscovery();
        Task RequestConnection(string name, string endpointId, ConnectionLifecycleCallback connectionLifecycleCallback);
        Task RequestConnectionAsync(string name, string endpointId, ConnectionLifecycleCallback connectionLifecycleCallback);
        Task AcceptConnection(string endpointId, PayloadCallback payloadCallback);
        Task RejectConnection(string endpointId);
        Task SendPayloadAsync(string endpointId, Payload payload);
        void DisconnectFromEndpoint(string endpointId);
        void StopAllEndpoints();
    }

    public partial class ConnectionsStatusCodes : Java.Lang.Object
    {
        public const int StatusOk = 0;
        public const int StatusError = 13;
        public const int StatusAlreadyAdvertising = 8001;
        public const int StatusAlreadyDiscovering = 8002;
        public const int StatusAlreadyConnectedToEndpoint = 8003;
        public const int StatusConnectionRejected = 8004;
        public const int StatusNotConnectedToEndpoint = 8005;
        public const int StatusEndpointUnknown = 8011;
    }

    public partial class Strategy : Java.Lang.Object
    {
        public static Strategy P2pCluster { get; } = new Strategy();
    }

    public partial class AdvertisingOptions : Java.Lang.Object
    {
        public Strategy Strategy { get; private set; }

        public partial class Builder : Java.Lang.Object
        {
            Connection.Strategy strategy;

            public Builder SetStrategy(Connection.Strategy strategy) { this.strategy = strategy; return this; }
            public AdvertisingOptions Build() => new AdvertisingOptions { Strategy = strategy };
        }
    }

    public partial class DiscoveryOptions : Java.Lang.Object
    {
        public Strategy Strategy { get; private set; }

        public partial class Builder : Java.Lang.Object
        {
            Connection.Strategy strategy;

            public Builder SetStrategy(Connection.Strategy strategy) { this.strategy = strategy; return this; }
            public DiscoveryOptions Build() => new DiscoveryOptions { Strategy = strategy };
        }
    }

    public abstract partial class ConnectionLifecycleCallback : Java.Lang.Object
    {
        public abstract void OnConnectionInitiated(string p0, ConnectionInfo p1);
        public abstract void OnConnectionResult(string p0, ConnectionResolution p1);
        public abstract void OnDisconnected(string p0);
    }

    public abstract partial class EndpointDiscoveryCallback : Java.Lang.Object
    {
        public abstract void OnEndpointFound(string p0, DiscoveredEndpointInfo p1);
        public abstract void OnEndpointLost(string p0);
    }

    public abstract partial class PayloadCallback : Java.Lang.Object
    {
        public abstract void OnPayloadReceived(string p0, Payload p1);
        public abstract void OnPayloadTransferUpdate(string p0, PayloadTransferUpdate p1);
    }

    public partial class ConnectionInfo : Java.Lang.Object
    {
        public ConnectionInfo(string endpointName, bool isIncomingConnection)
        {
            EndpointName = endpointName;
            IsIncomingConnection = isIncomingConnection;
        }

        public string EndpointName { get; }
        public bool IsIncomingConnection { get; }
    }

    public partial class ConnectionResolution : Java.Lang.Object
    {
        public ConnectionResolution(Statuses status) { Status = status; }

        public Statuses Status { get; }
    }

    public partial class DiscoveredEndpointInfo : Java.Lang.Object
    {
        public DiscoveredEndpointInfo(string serviceId, string endpointName)
        {
            ServiceId = serviceId;
            EndpointName = endpointName;
        }

        public string ServiceId { get; }
        public string EndpointName { get; }
    }

    public partial class Payload : Java.Lang.Object
    {
        public abstract partial class Type
        {
            public const int Bytes = 1;
        }

        readonly byte[] bytes;

        Payload(long id, byte[] bytes)
        {
            Id = id;
            this.bytes = bytes;
        }

        public long Id { get; }
        public int PayloadType => Type.Bytes;

        public static Payload FromBytes(byte[] bytes) => new Payload(Random.Shared.NextInt64(), bytes);

        public byte[] AsBytes() => bytes;

        // What reaches the peer: the same id with the bytes as they were when sent.
        internal Payload Sent() => new Payload(Id, (byte[])bytes.Clone());
    }

    public partial class PayloadTransferUpdate : Java.Lang.Object
    {
        public PayloadTransferUpdate(long payloadId, long bytesTransferred, long totalBytes)
        {
            PayloadId = payloadId;
            BytesTransferred = bytesTransferred;
            TotalBytes = totalBytes;
        }

        public long PayloadId { get; }
        public long BytesTransferred { get; }
        public long TotalBytes { get; }
    }
}

namespace Android.Host
{
    public partial class Device
    {
        readonly object nearbyLock = new object();
        NearbyConnections nearby;
        Task nearbyCallbacks = Task.CompletedTask;

        // What GoogleApiAvailability answers on this device (a ConnectionResult code).
        public int PlayServicesStatus { get; set; } = ConnectionResult.Success;

        // This device's Nearby Connections client.
        public NearbyConnections Nearby { get { lock (nearbyLock) return nearby ??= new NearbyConnections(this); } }

        // Play Services delivers a device's callbacks later, one at a time, in the order they were raised.
        internal void PostNearby(Action callback)
        {
            lock (nearbyLock)
                nearbyCallbacks = nearbyCallbacks.ContinueWith(_ =>
                {
                    try { Run(callback); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }, TaskScheduler.Default);
        }
    }

    // One device's Nearby Connections client. Every client is on the air: what one advertises, others with the
    // same service id and strategy discover; each client is one endpoint, named by its LocalEndpointId.
    public partial class NearbyConnections : Java.Lang.Object, IConnectionsClient
    {
        static readonly object air = new object();
        static readonly List<NearbyConnections> clients = new List<NearbyConnections>();
        const string IdChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        class Link
        {
            public NearbyConnections Peer;
            public ConnectionLifecycleCallback Lifecycle;
            public PayloadCallback Payloads;
            public bool Accepted, Connected;
        }

        readonly Dictionary<string, Link> links = new Dictionary<string, Link>();
        ConnectionLifecycleCallback advertisingCallback;
        EndpointDiscoveryCallback discoveryCallback;
        Strategy advertisingStrategy, discoveryStrategy;

        internal NearbyConnections(Device device)
        {
            Device = device;
            lock (air)
            {
                do LocalEndpointId = new string(Enumerable.Range(0, 4).Select(_ => IdChars[Random.Shared.Next(IdChars.Length)]).ToArray());
                while (clients.Any(c => c.LocalEndpointId == LocalEndpointId));
                clients.Add(this);
            }
        }

        public Device Device { get; }
        public string LocalEndpointId { get; }
        public string AdvertisedName { get; private set; }
        public string AdvertisedServiceId { get; private set; }
        public string DiscoveryServiceId { get; private set; }
        public bool IsAdvertising => AdvertisedServiceId != null;
        public bool IsDiscovering => DiscoveryServiceId != null;

        public Task StartAdvertisingAsync(string name, string serviceId, ConnectionLifecycleCallback connectionLifecycleCallback, AdvertisingOptions options)
        {
            lock (air)
            {
                if (IsAdvertising)
                    return Fail(ConnectionsStatusCodes.StatusAlreadyAdvertising);
                AdvertisedName = name;
                AdvertisedServiceId = serviceId;
                advertisingCallback = connectionLifecycleCallback;
                advertisingStrategy = options?.Strategy;
                foreach (var c in clients.Where(c => c.Sees(this)))
                    c.Found(this);
            }
            return Task.CompletedTask;
        }

        public void StopAdvertising()
        {
            lock (air)
            {
                if (!IsAdvertising)
                    return;
                foreach (var c in clients.Where(c => c.Sees(this)))
                    c.Lost(this);
                AdvertisedName = AdvertisedServiceId = null;
                advertisingCallback = null;
            }
        }

        public Task StartDiscoveryAsync(string serviceId, EndpointDiscoveryCallback endpointDiscoveryCallback, DiscoveryOptions options)
        {
            lock (air)
            {
                if (IsDiscovering)
                    return Fail(ConnectionsStatusCodes.StatusAlreadyDiscovering);
                DiscoveryServiceId = serviceId;
                discoveryCallback = endpointDiscoveryCallback;
                discoveryStrategy = options?.Strategy;
                foreach (var c in clients.Where(Sees))
                    Found(c);
            }
            return Task.CompletedTask;
        }

        public void StopDiscovery()
        {
            lock (air)
            {
                DiscoveryServiceId = null;
                discoveryCallback = null;
            }
        }

        public Task RequestConnection(string name, string endpointId, ConnectionLifecycleCallback connectionLifecycleCallback) =>
            RequestConnectionAsync(name, endpointId, connectionLifecycleCallback);

        // Both sides hear OnConnectionInitiated; the requester sees the advertised name, the advertiser the given one.
        public Task RequestConnectionAsync(string name, string endpointId, ConnectionLifecycleCallback connectionLifecycleCallback)
        {
            lock (air)
            {
                var peer = clients.FirstOrDefault(c => c != this && c.LocalEndpointId == endpointId && c.IsAdvertising);
                if (peer == null)
                    return Fail(ConnectionsStatusCodes.StatusEndpointUnknown);
                if (links.ContainsKey(endpointId))
                    return Fail(ConnectionsStatusCodes.StatusAlreadyConnectedToEndpoint);
                var mine = links[endpointId] = new Link { Peer = peer, Lifecycle = connectionLifecycleCallback };
                var theirs = peer.links[LocalEndpointId] = new Link { Peer = this, Lifecycle = peer.advertisingCallback };
                var toPeer = new ConnectionInfo(peer.AdvertisedName, false);
                var toAdvertiser = new ConnectionInfo(name, true);
                Post(mine, cb => cb.OnConnectionInitiated(endpointId, toPeer));
                peer.Post(theirs, cb => cb.OnConnectionInitiated(LocalEndpointId, toAdvertiser));
            }
            return Task.CompletedTask;
        }

        // The connection is made once both sides accepted; then both hear OnConnectionResult(StatusOk).
        public Task AcceptConnection(string endpointId, PayloadCallback payloadCallback)
        {
            lock (air)
            {
                if (!links.TryGetValue(endpointId, out var mine))
                    return Fail(ConnectionsStatusCodes.StatusEndpointUnknown);
                if (mine.Accepted)
                    return Fail(ConnectionsStatusCodes.StatusAlreadyConnectedToEndpoint);
                mine.Accepted = true;
                mine.Payloads = payloadCallback;
                var theirs = mine.Peer.links[LocalEndpointId];
                if (theirs.Accepted)
                {
                    mine.Connected = theirs.Connected = true;
                    Result(mine, endpointId, ConnectionsStatusCodes.StatusOk);
                    mine.Peer.Result(theirs, LocalEndpointId, ConnectionsStatusCodes.StatusOk);
                }
            }
            return Task.CompletedTask;
        }

        public Task RejectConnection(string endpointId)
        {
            lock (air)
            {
                if (!links.TryGetValue(endpointId, out var mine))
                    return Fail(ConnectionsStatusCodes.StatusEndpointUnknown);
                if (mine.Connected)
                    return Fail(ConnectionsStatusCodes.StatusAlreadyConnectedToEndpoint);
                var theirs = Unlink(endpointId, mine);
                Result(mine, endpointId, ConnectionsStatusCodes.StatusConnectionRejected);
                mine.Peer.Result(theirs, LocalEndpointId, ConnectionsStatusCodes.StatusConnectionRejected);
            }
            return Task.CompletedTask;
        }

        // The peer receives the payload, then its transfer update; the sender gets its own update.
        public Task SendPayloadAsync(string endpointId, Payload payload)
        {
            lock (air)
            {
                if (!links.TryGetValue(endpointId, out var mine))
                    return Fail(ConnectionsStatusCodes.StatusEndpointUnknown);
                if (!mine.Connected)
                    return Fail(ConnectionsStatusCodes.StatusNotConnectedToEndpoint);
                var receiver = mine.Peer.links[LocalEndpointId].Payloads;
                var sender = mine.Payloads;
                var sent = payload.Sent();
                var length = sent.AsBytes().Length;
                var update = new PayloadTransferUpdate(payload.Id, length, length);
                var from = LocalEndpointId;
                mine.Peer.Device.PostNearby(() =>
                {
                    receiver?.OnPayloadReceived(from, sent);
                    receiver?.OnPayloadTransferUpdate(from, update);
                });
                Device.PostNearby(() => sender?.OnPayloadTransferUpdate(endpointId, update));
            }
            return Task.CompletedTask;
        }

        // The peer hears OnDisconnected (or a failed result if it was still pending); the caller hears nothing.
        public void DisconnectFromEndpoint(string endpointId)
        {
            lock (air)
            {
                if (!links.TryGetValue(endpointId, out var mine))
                    return;
                var theirs = Unlink(endpointId, mine);
                if (mine.Connected)
                    mine.Peer.Post(theirs, cb => cb.OnDisconnected(LocalEndpointId));
                else
                    mine.Peer.Result(theirs, LocalEndpointId, ConnectionsStatusCodes.StatusError);
            }
        }

        public void StopAllEndpoints()
        {
            lock (air)
            {
                StopAdvertising();
                StopDiscovery();
                foreach (var endpointId in links.Keys.ToList())
                    DisconnectFromEndpoint(endpointId);
            }
        }

        static Task Fail(int statusCode) => Task.FromException(new ApiException(new Statuses(statusCode)));

        bool Sees(NearbyConnections other) =>
            other != this && IsDiscovering && other.IsAdvertising &&
            other.AdvertisedServiceId == DiscoveryServiceId && other.advertisingStrategy == discoveryStrategy;

        void Found(NearbyConnections other)
        {
            var callback = discoveryCallback;
            var endpointId = other.LocalEndpointId;
            var info = new DiscoveredEndpointInfo(other.AdvertisedServiceId, other.AdvertisedName);
            Device.PostNearby(() => callback.OnEndpointFound(endpointId, info));
        }

        void Lost(NearbyConnections other)
        {
            var callback = discoveryCallback;
            var endpointId = other.LocalEndpointId;
            Device.PostNearby(() => callback.OnEndpointLost(endpointId));
        }

        Link Unlink(string endpointId, Link mine)
        {
            links.Remove(endpointId);
            var theirs = mine.Peer.links[LocalEndpointId];
            mine.Peer.links.Remove(LocalEndpointId);
            return theirs;
        }

        void Post(Link link, Action<ConnectionLifecycleCallback> call)
        {
            var callback = link.Lifecycle;
            if (callback != null)
                Device.PostNearby(() => call(callback));
        }

        void Result(Link link, string endpointId, int statusCode) =>
            Post(link, cb => cb.OnConnectionResult(endpointId, new ConnectionResolution(new Statuses(statusCode))));
    }
}
