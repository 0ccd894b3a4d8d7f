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
