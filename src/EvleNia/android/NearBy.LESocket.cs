/*
 * Forwards each socket operation for a peer address to the matching async method on
 * NBServer.LEPacket, but only while hasLEPacket is true. Otherwise no call is made, and the method
 * returns false, or null for GetSocket.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Util;
using static Android.Bluetooth.BluetoothGattCharacteristic;

namespace EvleNia.android
{
    public partial class NearBy : INearBy
    {
        public async Task<bool> ConnectSocket(string address)
        {
            // The flag is checked on every call, so LEPacket is only reached while hasLEPacket
            // holds.
            if (hasLEPacket) return await NBServer.LEPacket.ConnectSocketAsync(address);
            else return false;
        }

        public async Task<bool> DisconnectSocket(string address)
        {
            if (hasLEPacket) return await NBServer.LEPacket.DisconnectSocketAsync(address);
            else return false;
        }

        public async Task<byte[]> GetSocket(string address)
        {
            // Null also comes back when the flag is false, so callers should not read null as an
            // empty result.
            if (hasLEPacket) return await NBServer.LEPacket.GetSocketAsync(address);
            else return null;
        }

        public async Task<bool> ReadSocket(string address)
        {
            if (hasLEPacket) return await NBServer.LEPacket.ReadSocketAsync(address);
            else return false;
        }
    }
}
