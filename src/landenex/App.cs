using EvleNia;
using Xamarin.Forms;
using Xamarin.Forms.Xml;
using Application = Xamarin.Forms.Application;

namespace landenex
{
    // The shared Forms app, with the members that the Android head uses.
    public class App : Application
    {
        public static CLIENT_TYPE ClientType { get; private set; }

        public static INative Native { get; private set; }
        public static IPushNotification PushNotification { get; private set; }
        public static IWifiService WifiService { get; private set; }
        public static Communicator Communicator { get; } = new Communicator();

        public static bool HasBluetooth { get; set; }
        public static bool HasBluetoothLE { get; set; }
        public static bool IsTV { get; set; }
        public static bool IsSmartWatch { get; set; }

        // The system back action runs only while the shared app allows it.
        public static bool CanGoBack { get; set; }

        public App(CLIENT_TYPE clientType, bool isPrimary)
        {
            ClientType = clientType;
            // Until the shared app sets the user id, the one made for this run carries the app's type.
            ClientDB.EvleNia_UserID = ((int)clientType).ToString("X2") + ClientDB.EvleNia_UserID.Substring(2);
        }

        public static void INativeInit(INative native)
        {
            Native = native;
        }

        public static void IPushNotificationInit(IPushNotification pushNotification)
        {
            PushNotification = pushNotification;
        }

        public static void IWifiServiceInit(IWifiService wifiService)
        {
            WifiService = wifiService;
        }
    }
}
