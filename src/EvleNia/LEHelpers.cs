using System.Collections.Generic;
using Xamarin.Forms.Xml;

namespace EvleNia
{
    // Helpers the LE packet and scan code (NearbyLEPacket, NearByP2P, NearBy.ScanResults) call.
    public static class BaseConverter
    {
        public static string Empty => string.Empty;
    }

    public enum EnclosingType
    {
        NONE,
    }

    public static class DB
    {
        // The own user: the id this device answers LE reads with.
        public static class User
        {
            public static string UserID => ClientDB.EvleNia_UserID;
        }

        // NONE encloses with nothing.
        public static string EncloseString(EnclosingType type) => string.Empty;

        // Hidden string: placeholder only.
        public static string RT() => nameof(RT);
    }

    // Bluetooth SIG company identifiers (first two bytes of manufacturer data); a few well-known ones,
    // any other id gives an empty name.
    public static class BluetoothProfile
    {
        static readonly Dictionary<ushort, string> Companies = new Dictionary<ushort, string>
        {
            { 0x0006, "Microsoft" }, { 0x004C, "Apple" }, { 0x0075, "Samsung" }, { 0x00E0, "Google" },
            { 0x00C4, "LG" }, { 0x012D, "Sony" }, { 0x027D, "Huawei" }, { 0x038F, "Xiaomi" },
        };

        public static string GetFullName(ushort companyId) => Companies.TryGetValue(companyId, out var name) ? name : string.Empty;
    }
}
