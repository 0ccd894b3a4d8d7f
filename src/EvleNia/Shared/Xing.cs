using System;
using System.Text;
using Xamarin.Forms.Xml;

namespace EvleNia
{
    public static class Xing
    {
        // The project's service ids, all in one form: an upper-case 8-4-4-4-12 UUID string (the LE
        // scan compares LESID with an upper-cased UUID), numbered in the first group over one
        // common tail. A user's own LE service UUID is its 16-digit user id followed by the 16-digit
        // tail (ParseUserID). RFCOMMDID is the socket server's UUID: Certificate probes the peer's
        // RFCOMM socket service with it before dialling the file server (BTDID).
        const string Tail = "9A473C61F0B2D8E5";
        public const string NBSID = "E71A0001-5D2C-4B8E-9A47-3C61F0B2D8E5";
        public const string NBXID = "E71A0002-5D2C-4B8E-9A47-3C61F0B2D8E5";
        public const string LESID = "E71A0003-5D2C-4B8E-9A47-3C61F0B2D8E5";
        public const string LECID = "E71A0004-5D2C-4B8E-9A47-3C61F0B2D8E5";
        public const string LEDID = "E71A0005-5D2C-4B8E-9A47-3C61F0B2D8E5";
        public const string BTSID = "E71A0006-5D2C-4B8E-9A47-3C61F0B2D8E5";
        public const string BTDID = "E71A0007-5D2C-4B8E-9A47-3C61F0B2D8E5";
        public const string BTCID = "E71A0008-5D2C-4B8E-9A47-3C61F0B2D8E5";
        public const string RFCOMMDID = BTSID;

        // Voice: 16-bit PCM, 8000 Hz mono, 640 bytes (40 ms) per buffer and per stream packet.
        public const int AudioBitPerSample = 16;
        public const int AudioStreamSampleSize = 640;
        public const int AudioStreamPacketSize = 640;

        // Names an app device may carry (ids as ClientDB describes them).
        const string AppName = "EvleNia";
        const string ShortIDPrefix = AppName + "-";

        public class SYNC_FILE_PARAMETER
        {
            // Body bytes per read, the slack allowed above it, and the wait per read in ms.
            public int PACKET_SIZE { get; set; } = 4096;
            public int PACKET_SIZE_ADD { get; set; } = 64;
            public int PACKET_TIMEOUT { get; set; } = 5000;
        }

        public static class FailSafe
        {
            // An app user not known yet: a well-formed id that is not a valid user id.
            public static class EvleNiaAppUser
            {
                public const string UserID = "0000000000000000";
            }
        }

        public static bool IsEvleNia(string name) => name != null && name.StartsWith(AppName, StringComparison.Ordinal);

        // "EvleNia-" + 8 upper-case hex digits gives the short id, anything else empty.
        public static string TryParseShortID(string name)
        {
            if (name == null || !name.StartsWith(ShortIDPrefix, StringComparison.Ordinal))
                return string.Empty;
            var id = name.Substring(ShortIDPrefix.Length);
            return id.Length == 8 && IsUpperHex(id) ? id : string.Empty;
        }

        // A name carries a user id as itself or base64-encoded; a device id gives the id made from
        // the device's MAC. Empty when it carries none.
        public static string GetUserIDFromName(string name, string mac)
        {
            if (ClientDB.IsValidUserID(name))
                return name;
            if (IsValidNameLength(name))
            {
                var userid = UserIDFromBase64(name);
                if (ClientDB.IsValidUserID(userid))
                    return userid;
            }
            if (ClientDB.IsValidDeviceID(name))
                return MACIDToUserID(mac, ClientDB.ClientTypeByID(name));
            return string.Empty;
        }

        // The user id in a user's own LE service UUID, else the one in the name.
        public static string ParseUserID(string uuid, string name)
        {
            var hex = (uuid ?? string.Empty).Replace("-", string.Empty).ToUpperInvariant();
            if (hex.Length == 32 && hex.EndsWith(Tail, StringComparison.Ordinal) && ClientDB.IsValidUserID(hex.Substring(0, 16)))
                return hex.Substring(0, 16);
            return GetUserIDFromName(name, null);
        }

        public static string MACIDToUserID(string mac, CLIENT_TYPE type)
        {
            var hex = (mac ?? string.Empty).Replace(":", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
            return hex.Length == 12 && IsUpperHex(hex) ? ((int)type).ToString("X2") + "00" + hex : string.Empty;
        }

        // The unpadded base64 of a 16-character user id is 22 characters long.
        public static bool IsValidNameLength(string name) => name != null && name.TrimEnd('=').Length == 22;

        public static string UserIDFromBase64(string name)
        {
            try
            {
                var userid = Encoding.UTF8.GetString(Base64StringToByte(name));
                return ClientDB.IsValidUserID(userid) ? userid : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        // Names drop base64's '=' padding; it is put back before decoding. Throws on bad input.
        public static byte[] Base64StringToByte(string value)
        {
            var s = value.TrimEnd('=');
            return Convert.FromBase64String(s.PadRight((s.Length + 3) / 4 * 4, '='));
        }

        static bool IsUpperHex(string s)
        {
            foreach (var c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F')))
                    return false;
            return true;
        }
    }
}
