using System;

namespace EvleNia
{
    // Status and connection events of the NearBy servers (Nearby, Bluetooth classic, LE, GNB).
    public class ServerEventArgs : EventArgs
    {
        public ServerEventSource EventSource { get; set; }
        public ServerEventTypes EventType { get; set; }
        public string UserID { get; set; }
        public string UserName { get; set; }
        public string NBID { get; set; }
        public string BTID { get; set; }
        public string LEID { get; set; }
        public string SID { get; set; }
        // Mostly a bool (success or state); some events carry an int.
        public object Value { get; set; }
    }

    public enum ServerEventSource
    {
        SERVER,
        SOCKET,
        NEARBYSAPI,
        SAPIS,
        USER_IS_CONNECTED,
        LISTENING_STATE_CHANGED,
        ApiConnection,
        GoogleNearby,
        Vault,
        Bluetooth,
        BtExternal,
        ClientJob,
        BLE,
        BT,
        Adapter,
        Local,
    }

    public enum ServerEventTypes
    {
        ONCONNECTIONSUCCEEDED,
        ONCONNECTIONLOST,
        ONSERVERSTARTED,
        ONFINISHINGSUCCEED,
        ONCHANNELFOUND,
        ONPROGRESSED,
        ONREQUESTED,
        ONDISCOVERYRESULT,
        SAPI_LE_READY_TO_SOCKET,
        SAPIS_SERVER_STARTED,
        USER_IS_CONNECTED_EVENT,
        ADVERT_STATE_CHANGED,
        ADVERT_RESPONSE_FAILED,
        ConnectionAccepted,
        Connection,
        Connection_VLSID,
        DisConnection,
        ContectorState,
        BackgroundStarted,
        BtStillAlive,
        BtConnection,
        BTServerTimeout,
        BTServerUserEntered,
        BTServerNotFirstConnection,
        BTServerPacketLoopCalled,
        BTSocketConnected,
        BTEnable_Rejected,
        BTStartDiscovery,
        BTStopDiscovery,
        BTConnect,
        FriendOnline,
        GetMtu,
        OnNearby_UserID,
        OnNearby_UserID_MAC_,
        STREAMSERVER_STATUS,
        STREAMSERVER_STREAMING,
        STREAMCLIENT_STATUS,
    }

    // Packet type carried in the 16-bit type field of the packet headers.
    public enum PT : ushort
    {
        MSG = 1,
    }

    // One whole packet received from a peer: SenderIP is its address, SenderPort tells the link
    // (-1 Bluetooth socket, -2 LE, 0xff Nearby).
    public class SocketEventArgs : EventArgs
    {
        public string SenderIP { get; set; }
        public int SenderPort { get; set; }
        public PT TypeOfEvent { get; set; }
        public int PacketLength { get; set; }
        public byte[] PacketObject { get; set; }
    }

    public enum StreamEventTypes
    {
        DATAAVAILABLE,
        DataOnReceive,
    }

    // Stream data from a peer; only the first Length bytes of Packet are valid.
    public class StreamEventArgs : EventArgs
    {
        public string Address { get; set; }
        public StreamEventTypes TypeOfEvent { get; set; }
        public byte[] Packet { get; set; }
        public int Length { get; set; }
        public bool Status { get; set; }
    }

    public enum SyncFileEventTypes
    {
        Receive,
        ConnectionLost,
    }

    public class SyncFileEventArgs : EventArgs
    {
        public SyncFileEventTypes TypeOfEvent { get; set; }
        public string Address { get; set; }
        public SyncFilePacket Packet { get; set; }
    }
}
