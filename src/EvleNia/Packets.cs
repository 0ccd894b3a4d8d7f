using System;
using System.Collections.Generic;

namespace EvleNia
{
    // A packet sent as Nearby payloads or LE characteristic writes. Data is the packet itself,
    // [PT u16][Length i32][Content]; Chunk frames one piece of it as [offset i32][total i32][piece],
    // so that PACKAGE on the receiving side can put the pieces back together.
    public class PACKET
    {
        public string Address { get; set; }
        public PT Type { get; set; }
        public byte[] Content { get; set; }
        public int Length { get; set; }

        public byte[] Data
        {
            get
            {
                var data = new byte[6 + Length];
                BitConverter.GetBytes((ushort)Type).CopyTo(data, 0);
                BitConverter.GetBytes(Length).CopyTo(data, 2);
                if (Length > 0)
                    Buffer.BlockCopy(Content, 0, data, 6, Length);
                return data;
            }
        }

        public byte[] Chunk(byte[] data, int offset, int length)
        {
            var chunk = new byte[8 + length];
            BitConverter.GetBytes(offset).CopyTo(chunk, 0);
            BitConverter.GetBytes(data.Length).CopyTo(chunk, 4);
            Buffer.BlockCopy(data, offset, chunk, 8, length);
            return chunk;
        }
    }

    // The receiving side of PACKET: keeps each sender's pieces until its packet is whole, then raises
    // one SocketEventArgs with the sender, the port it came by (0xff Nearby, -2 LE), the PT and the
    // content. A piece that does not follow the one before drops that sender's packet.
    public class PACKAGE
    {
        EventHandler<ServerEventArgs> OnServerEventRedirect;
        EventHandler<SocketEventArgs> OnSocketEventRedirect;

        class Pending
        {
            public byte[] Data;
            public int Received;
        }
        Dictionary<string, Pending> Senders = new Dictionary<string, Pending>();

        public PACKAGE(EventHandler<ServerEventArgs> onServerEventRedirect, EventHandler<SocketEventArgs> onSocketEventRedirect)
        {
            OnServerEventRedirect = onServerEventRedirect;
            OnSocketEventRedirect = onSocketEventRedirect;
        }

        public void ProcessPacket(string address, int port, byte[] bytes)
        {
            if (address == null || bytes == null || bytes.Length < 8)
                return;

            int offset = BitConverter.ToInt32(bytes, 0);
            int total = BitConverter.ToInt32(bytes, 4);
            int length = bytes.Length - 8;
            byte[] data;

            lock (Senders)
            {
                if (offset == 0 && total >= 6)
                    Senders[address] = new Pending { Data = new byte[total] };

                if (!Senders.TryGetValue(address, out Pending pending) || pending.Data.Length != total || pending.Received != offset || offset + length > total)
                {
                    Senders.Remove(address);
                    return;
                }

                Buffer.BlockCopy(bytes, 8, pending.Data, offset, length);
                pending.Received += length;
                if (pending.Received < total)
                    return;

                Senders.Remove(address);
                data = pending.Data;
            }

            int contentLength = BitConverter.ToInt32(data, 2);
            if (contentLength != data.Length - 6)
                return;

            var content = new byte[contentLength];
            Buffer.BlockCopy(data, 6, content, 0, contentLength);
            OnSocketEventRedirect?.Invoke(this, new SocketEventArgs { SenderIP = address, SenderPort = port, TypeOfEvent = (PT)BitConverter.ToUInt16(data, 0), PacketLength = contentLength, PacketObject = content });
        }
    }

    // A Bluetooth socket packet: the 8-byte Header [ID u16][PT u16][Length i32], then Content.
    public class BTPACKET
    {
        public string ID { get; set; }
        public string Address { get; set; }
        public PT Type { get; set; }
        public int Length { get; set; }
        public int Position { get; set; }
        public byte[] Content { get; set; }

        public byte[] Header
        {
            get
            {
                var header = new byte[8];
                ushort.TryParse(ID, out ushort id);
                BitConverter.GetBytes(id).CopyTo(header, 0);
                BitConverter.GetBytes((ushort)Type).CopyTo(header, 2);
                BitConverter.GetBytes(Length).CopyTo(header, 4);
                return header;
            }
        }

        public byte[] ToByteArray()
        {
            var bytes = new byte[8 + Length];
            Header.CopyTo(bytes, 0);
            if (Length > 0)
                Buffer.BlockCopy(Content, 0, bytes, 8, Length);
            return bytes;
        }
    }

    // One frame of a file sync: the 17-byte header [Type u8][Index i64][Count i32][DataLength i32], then Data.
    public class SyncFilePacket
    {
        public SyncFilePacketType Type { get; set; }
        public long Index { get; set; }
        public int Count { get; set; }
        public int DataLength { get; set; }
        public byte[] Data { get; set; }
    }

    // None ends the stream.
    public enum SyncFilePacketType : byte
    {
        None = 0,
    }
}
