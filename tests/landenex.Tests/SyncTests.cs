/*
 * These tests drive App.WifiService on the default phone. They check the foreground WifiService,
 * the Communicator's NB start, advertising, the wake locks under one tag and the sync
 * notification. They also exercise the KeepAlive and location permission prompts by changing the
 * phone's SDK level, its battery-optimization exemptions, its granted permissions and how it
 * answers started activities. Each test launches the app and stops it in finally, restoring any
 * phone settings it changed.
 */
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Host;
using Android.OS;
using EvleNia;
using landenex.Droid;
using Xamarin.Forms;
using Device = Android.Host.Device;
using Xamarin.Forms.Xml;
using Xunit;

namespace landenex.Tests
{
    // The background sync (IWifiService, WifiService, App.Communicator) and the keep-alive and permission prompts.
    public class SyncTests
    {
        readonly Device phone = Device.Default;

        static void WaitUntil(Func<bool> condition)
        {
            // Polls up to 200 times at 25 ms, about five seconds, and then asserts a final check.
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(25);
            Assert.True(condition());
        }

        bool AnyLockHeld => phone.Locks.Any(l => l.Tag == "uno.landenex.obdavio.whyityit" && l.IsHeld);

        [Fact]
        public void StartRunsTheSyncAndStopEndsIt()
        {
            var activity = Launcher.Program.Start(phone, _ => { });
            try
            {
                var wifi = App.WifiService;
                wifi.Start();
                var service = phone.RunningService<WifiService>();
                Assert.NotNull(service);
                WaitUntil(() => App.Communicator.IsNBStarted && DependencyService.Get<INearBy>().IsAdvertised);
                Assert.True(wifi.IsStarted);
                // A running sync holds exactly three wake locks under this tag.
                Assert.Equal(3, phone.Locks.Count(l => l.Tag == "uno.landenex.obdavio.whyityit" && l.IsHeld));
                // The notification is the one posted under the service's foreground id.
                var shown = phone.NotificationManager.ActiveNotifications[service.ForegroundId.Value];
                Assert.Equal(landenex.Resources.Strings.SYNCING + " ...", shown.Extras.GetString(Notification.ExtraText));
                Assert.Equal(Resource.Drawable.app_icon, shown.Icon);
                // The phone advertises under the app's user id.
                Assert.Equal(ClientDB.EvleNia_UserID, phone.Nearby.AdvertisedName);

                var startId = service.ForegroundId;
                wifi.Start();
                // A second Start keeps the same foreground id.
                Assert.Equal(startId, service.ForegroundId);
                // Android may start the running service again; the running sync keeps its locks and notification.
                activity.StartService(new Android.Content.Intent(activity, typeof(WifiService)));
                Assert.Equal(startId, service.ForegroundId);

                // A second Stop is a no-op, and the sync still ends cleanly.
                wifi.Stop();
                wifi.Stop();
                WaitUntil(() => !App.Communicator.IsNBStarted && !AnyLockHeld);
                Assert.False(wifi.IsStarted);
                Assert.Null(phone.RunningService<WifiService>());
                Assert.Empty(phone.NotificationManager.ActiveNotifications);
                // Advertising may end after the service is gone, so it is polled.
                WaitUntil(() => !phone.Nearby.IsAdvertising);
            }
            finally
            {
                Launcher.Program.Stop(phone, activity, _ => { });
            }
        }

        // The running service's sync listens, and no earlier run still holds its locks.
        bool Listening => App.Communicator.IsNBStarted && phone.RunningService<WifiService>()?.IsStarted == true
            && phone.Locks.Count(l => l.Tag == "uno.landenex.obdavio.whyityit" && l.IsHeld) == 3;

        [Fact]
        public void StopThenStartAtOnceListensAgain()
        {
            var activity = Launcher.Program.Start(phone, _ => { });
            try
            {
                App.WifiService.Start();
                // Each round calls Stop and then Start at once. Listening also requires exactly
                // three held locks, so every round must release the previous run's locks. The
                // round number appears in any failure message.
                for (int round = 0; round < 500; round++)
                {
                    Assert.True(SpinWait.SpinUntil(() => Listening, 5000), "round " + round);
                    App.WifiService.Stop();
                    App.WifiService.Start();
                }
                WaitUntil(() => Listening && DependencyService.Get<INearBy>().IsAdvertised);
            }
            finally
            {
                Launcher.Program.Stop(phone, activity, _ => { });
            }
        }

        [Fact]
        public void DestroyingTheActivityEndsTheSync()
        {
            var activity = Launcher.Program.Start(phone, _ => { });
            App.WifiService.Start();
            WaitUntil(() => App.Communicator.IsNBStarted);

            // Stopping the activity without calling Stop ends the sync and releases its locks.
            Launcher.Program.Stop(phone, activity, _ => { });

            WaitUntil(() => !App.Communicator.IsNBStarted && !AnyLockHeld);
            Assert.Null(phone.RunningService<WifiService>());
        }

        [Fact]
        public void KeepAliveAsksOnlyWhenTheAppIsNotExempt()
        {
            var activity = Launcher.Program.Start(phone, _ => { });
            KEEPALIVE? answer = null;
            Action<MessageType, string, string, object> record = (type, arg1, arg2, payload) => { if (type == MessageType.RETURN_RESULT) answer = (KEEPALIVE)payload; };
            Messenger.Received += record;
            try
            {
                int asked = phone.StartedActivities.Count;
                // KeepAlive answers true without prompting when the package is exempt, and also
                // below API 23 even when it is not exempt.
                phone.BatteryOptimizationExempt.Add(phone.PackageName);
                Assert.True(App.WifiService.KeepAlive());
                phone.BatteryOptimizationExempt.Clear();
                phone.SdkInt = BuildVersionCodes.LollipopMr1;
                Assert.True(App.WifiService.KeepAlive());
                phone.SdkInt = BuildVersionCodes.Tiramisu;
                Assert.Equal(asked, phone.StartedActivities.Count);

                // The next started activity gets an Ok result.
                phone.ActivityResultAnswer = (intent, code) => new ActivityResult(Result.Ok);
                // On Tiramisu without an exemption, KeepAlive returns false and starts the prompt.
                // Idle delivers the result, which comes back as a RETURN_RESULT message.
                Assert.False(App.WifiService.KeepAlive());
                phone.Idle();
                var prompt = phone.StartedActivities.Last();
                Assert.Equal(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations, prompt.Intent.Action);
                Assert.Equal("package:" + phone.PackageName, prompt.Intent.Data.ToString());
                Assert.Equal(ActivityRequest.KEEPALIVE, prompt.RequestCode);
                Assert.Equal(KEEPALIVE.ADDED_TO_WHITELIST, answer);
                phone.ActivityResultAnswer = null;
                asked = phone.StartedActivities.Count;
                // After the Ok answer, KeepAlive returns true and no further prompt is started.
                Assert.True(App.WifiService.KeepAlive());
                Assert.Equal(asked, phone.StartedActivities.Count);
            }
            finally
            {
                phone.ActivityResultAnswer = null;
                phone.BatteryOptimizationExempt.Clear();
                phone.SdkInt = BuildVersionCodes.Tiramisu;
                Messenger.Received -= record;
                Launcher.Program.Stop(phone, activity, _ => { });
            }
        }

        [Fact]
        public void LocationPermissionAndApplicationSettings()
        {
            var activity = Launcher.Program.Start(phone, _ => { });
            try
            {
                phone.GrantedPermissions.Clear();
                // With no permissions granted, the call returns false and requests fine location.
                Assert.False(App.WifiService.RequestFineLocation());
                Assert.Contains(Android.Manifest.Permission.AccessFineLocation, phone.PermissionRequests.Last().Permissions);
                // Grants every requested permission, and Idle delivers the answer.
                phone.AnswerPermissionRequests(p => true);
                phone.Idle();
                Assert.True(App.WifiService.RequestFineLocation());
                // Below API 23 the manifest grants it at install, and there is no runtime check to make.
                phone.GrantedPermissions.Clear();
                phone.SdkInt = BuildVersionCodes.LollipopMr1;
                Assert.True(App.WifiService.RequestFineLocation());
                phone.SdkInt = BuildVersionCodes.Tiramisu;

                // Opens the app's details settings page with its own request code.
                App.WifiService.ShowApplicationSettings();
                var shown = phone.StartedActivities.Last();
                Assert.Equal(Android.Provider.Settings.ActionApplicationDetailsSettings, shown.Intent.Action);
                Assert.Equal(ActivityRequest.APPLICATION_DETAILS_SETTINGS, shown.RequestCode);
            }
            finally
            {
                // Cleanup restores the permissions and SDK level for later tests.
                phone.GrantedPermissions.Clear();
                phone.SdkInt = BuildVersionCodes.Tiramisu;
                Launcher.Program.Stop(phone, activity, _ => { });
            }
        }
    }
}
