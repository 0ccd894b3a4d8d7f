using System;
using System.Linq;
using System.Text.Json;

namespace Xamarin.Forms.Xml
{
    public enum CLIENT_TYPE
    {
        UNKNOWN = 0,
        MOBILEI = 1,
        VEHICLE = 2,
        BLE_DEVICE = 3,
        FILE_MANAGER = 4,
    }

    // The ids, in the one form ClientDB and Xing use:
    // - user id: 16 upper-case hex digits, the first two the CLIENT_TYPE (never 00), e.g. "02..."
    //   for a vehicle. A user id made from a MAC is the type, "00" and the 12 MAC digits.
    // - customer id: the same 16 digits with type 00 and not all zero; "0000000000000000" is the
    //   unknown app user (Xing.FailSafe), which is neither.
    // - device id: 8 upper-case hex digits, the type and a 6-digit serial, the name a BLE device
    //   announces.
    // - short id: the last 8 digits of a user id; an app device that can't fit its user id in
    //   its name is named "EvleNia-" + short id (Xing.TryParseShortID).
    public static class ClientDB
    {
        // The own user id; the shared app sets it, until then a new one for this run.
        public static string EvleNia_UserID { get; set; } = NewUserID(CLIENT_TYPE.MOBILEI);

        public static bool IsValidUserID(string id) => IsHex(id, 16) && IsClientType(id);

        public static bool IsValidCustomerID(string id) => IsHex(id, 16) && id.StartsWith("00") && id.Any(c => c != '0');

        public static bool IsValidDeviceID(string id) => IsHex(id, 8) && IsClientType(id);

        public static CLIENT_TYPE ClientTypeByID(string id)
        {
            return IsValidUserID(id) || IsValidDeviceID(id) ? (CLIENT_TYPE)Convert.ToInt32(id.Substring(0, 2), 16) : CLIENT_TYPE.UNKNOWN;
        }

        static string NewUserID(CLIENT_TYPE type)
        {
            var bytes = new byte[7];
            Random.Shared.NextBytes(bytes);
            return ((int)type).ToString("X2") + Convert.ToHexString(bytes);
        }

        static bool IsHex(string id, int length) => id != null && id.Length == length && id.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'));

        static bool IsClientType(string id)
        {
            int code = Convert.ToInt32(id.Substring(0, 2), 16);
            return code != (int)CLIENT_TYPE.UNKNOWN && Enum.IsDefined(typeof(CLIENT_TYPE), code);
        }
    }

    public static class WebService
    {
        public static string Object2Json(object value, bool indented = false)
        {
            return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), new JsonSerializerOptions { WriteIndented = indented });
        }
    }
}
