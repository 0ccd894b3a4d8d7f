using System;
using System.Text;

// Global on purpose: MainActivity and NearByP2P import Android.OS, whose Messenger would make an
// imported one ambiguous.
public static class Messenger
{
    // The shared app subscribes here and receives each message with its four values.
    public static event Action<EvleNia.MessageType, string, string, object> Received;

    public static void SendMessage(EvleNia.MessageType type, string arg1, string arg2, object payload)
    {
        Received?.Invoke(type, arg1, arg2, payload);
    }
}

namespace EvleNia
{
    public enum MessageType
    {
        RETURN_RESULT,
        BRIGHTNESS_CHANGED,
        APPLICATION_SETTINGS_RESULT,
        MULTIFILE,
        OnMultiFileRESPONSE,
        KEYUP,
        ON_PAUSE,
        ON_RESUME,
        ON_STOP,
        ON_DESTROY,
        WINDOW_FOCUSE_CHANGED,
        USER_INTERACTION,
        PROXIMITY_CHANGED,
        ADDRESSES_SHOW,
    }

    public static class ClientCommand
    {
        public const string DEVICE_EVENT = nameof(DEVICE_EVENT);
    }

    // The yes/no the activity reports: a result, a focus change.
    public enum KEEPALIVE
    {
        REJECTED,
        ADDED_TO_WHITELIST,
    }

    // Request codes of the activities the app starts for a result (7071, 7073 and 7075 are taken).
    public static class ActivityRequest
    {
        public const int KEEPALIVE = 7077;
        public const int APPLICATION_DETAILS_SETTINGS = 7079;
    }

    public enum SyncFileType
    {
        non = 0,
        image,
        audio,
        video,
    }

    // A file picked for sync, as it goes to the shared app in JSON.
    public class SyncFileInfo
    {
        public string Uri { get; set; }
        public int FileID { get; set; }
        public string FullName { get; set; }
        public string FileName { get; set; }
        public string Extension { get; set; }
        public string Directory { get; set; }
        public long FileSize { get; set; }
        public SyncFileType Mime { get; set; } = SyncFileType.non;
    }

    public static class UI
    {
        // Screen size in dp.
        public static double CurrentScreenHeight { get; set; }
        public static double CurrentScreenWidth { get; set; }
        public static bool IsSupportPDF { get; set; } = true;

        public enum UITheme
        {
            EvleNia,
            Raltarex,
        }

        public enum UIFamily
        {
            Primary,
        }

        public static UITheme CurrentTheme { get; set; } = UITheme.EvleNia;

        public static Xamarin.Forms.Color UIGetColor(UIFamily family)
        {
            switch (family)
            {
                case UIFamily.Primary:
                default:
                    return CurrentTheme == UITheme.Raltarex ? Theme.Raltarex.Mist : Theme.EvleNia.SandDuneDarker;
            }
        }
    }

    public static class Theme
    {
        public static class Raltarex
        {
            public static readonly Xamarin.Forms.Color Dull = Xamarin.Forms.Color.FromHex("#8C8C8C");
            public static readonly Xamarin.Forms.Color Mist = Xamarin.Forms.Color.FromHex("#C9D6DF");
        }

        public static class EvleNia
        {
            public static readonly Xamarin.Forms.Color SandDuneFaint = Xamarin.Forms.Color.FromHex("#EDE3CF");
            public static readonly Xamarin.Forms.Color SandDuneDarker = Xamarin.Forms.Color.FromHex("#8A7350");
        }
    }

    public static class Utility
    {
        // Upper-case hex of the string's UTF-8 bytes, e.g. "Ab" gives "4162".
        public static string StringToHexString(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : Convert.ToHexString(Encoding.UTF8.GetBytes(value));
        }
    }
}
