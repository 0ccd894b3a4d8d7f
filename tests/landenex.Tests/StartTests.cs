/*
 * Launches the app on a new device and checks the App's startup state and the lifecycle messages
 * sent through the Messenger.
 */
using System.Collections.Generic;
using Android.Host;
using EvleNia;
using landenex;
using Xamarin.Forms.Xml;
using Xunit;

// The stand-in devices, the App and the Messenger are process-wide, as on a phone.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace landenex.Tests
{
    public class StartTests
    {
        [Fact]
        public void LauncherLoadsTheAppAndReportsResume()
        {
            var device = new Device("start");
            var messages = new List<MessageType>();
            System.Action<MessageType, string, string, object> record = (type, arg1, arg2, payload) => messages.Add(type);
            // Unsubscribed in finally, so later tests don't keep recording.
            Messenger.Received += record;
            try
            {
                var activity = Launcher.Program.Start(device, _ => { });

                Assert.IsType<App>(Xamarin.Forms.Application.Current);
                Assert.Equal(CLIENT_TYPE.VEHICLE, App.ClientType);
                Assert.Equal(CLIENT_TYPE.VEHICLE, ClientDB.ClientTypeByID(ClientDB.EvleNia_UserID));
                // The app's WifiService is the launched activity itself.
                Assert.Same(activity, App.WifiService);
                Assert.Contains(MessageType.ON_RESUME, messages);

                Launcher.Program.Stop(device, activity, _ => { });
                Assert.Contains(MessageType.ON_DESTROY, messages);
            }
            finally
            {
                Messenger.Received -= record;
            }
        }
    }
}
