/*
 * Launches MainActivity on Device.Default through Launcher.Program.Start, then subscribes Record
 * to Messenger.Received so that every message the activity sends to the shared app is kept in the
 * messages list. Each test drives the device (lifecycle changes, taps, keys, sensor values,
 * activity results) and then checks the recorded messages, or the state of App, the window and the
 * device. Finish stops the activity and only then unsubscribes. App's static members and the
 * device's settings outlive a test, so tests that change them (features, SdkInt, CanGoBack) put
 * them back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;
using EvleNia;
using landenex.Droid;
using Xunit;

namespace landenex.Tests
{
    // MainActivity's jobs, driven through the stand-in framework as Android drives them.
    public class ActivityTests
    {
        readonly Device phone = Device.Default;
        /// <summary>
        /// Only type, first argument and payload are kept; Record drops the second string.
        /// Additions are made under a lock on the list, and the tests read the list only after
        /// Finish has unsubscribed.
        /// </summary>
        readonly List<(MessageType Type, string Arg1, object Payload)> messages = new List<(MessageType, string, object)>();

        MainActivity Launch()
        {
            // Record is subscribed after Start returns, so messages sent while the activity starts
            // up are not recorded and no test can assert on them.
            var activity = Launcher.Program.Start(phone, _ => { });
            Messenger.Received += Record;
            return activity;
        }

        void Finish(MainActivity activity)
        {
            Launcher.Program.Stop(phone, activity, _ => { });
            // Unsubscribing after Stop keeps the ON_STOP and ON_DESTROY messages that
            // DeviceEventsReachTheSharedApp asserts on.
            Messenger.Received -= Record;
        }

        void Record(MessageType type, string arg1, string arg2, object payload)
        {
            lock (messages) messages.Add((type, arg1, payload));
        }

        [Fact]
        public void OnCreateHandsTheActivityToAppAndReadsTheDevice()
        {
            // Features must be added before Launch because OnCreate reads them. Only the classic
            // Bluetooth feature is added, so HasBluetoothLE is expected to stay false while
            // HasBluetooth is true.
            phone.Features.Add(Android.Content.PM.PackageManager.FeatureBluetooth);
            phone.Features.Add("android.software.leanback");
            var activity = Launch();
            try
            {
                Assert.Same(activity, App.Native);
                Assert.Same(activity, App.PushNotification);
                Assert.Same(activity, App.WifiService);
                Assert.True(App.HasBluetooth);
                Assert.False(App.HasBluetoothLE);
                Assert.True(App.IsTV);
                Assert.Equal(640f, (float)UI.CurrentScreenWidth);
                Assert.Equal(360f, (float)UI.CurrentScreenHeight);
                Assert.False(App.IsSmartWatch);
                Assert.Contains(phone.NotificationManager.NotificationChannels, c => c.Name == "FCM Notifications");
                Assert.True(activity.Window.Attributes.Flags.HasFlag(WindowManagerFlags.KeepScreenOn));
            }
            finally
            {
                // Cleared so that later tests launch on a device with no extra features.
                phone.Features.Clear();
                Finish(activity);
            }
        }

        [Fact]
        public void DeviceEventsReachTheSharedApp()
        {
            var activity = Launch();
            phone.Pause(activity);
            phone.Resume(activity);
            // A single tap must yield exactly one USER_INTERACTION message, as checked by
            // Assert.Single below.
            phone.Tap(10, 10);
            phone.PressKey(Keycode.VolumeUp);
            // The expected payload is "5", so the reading 5.7 reaches the app as a whole number
            // with the fraction dropped, not rounded up to 6.
            phone.SetProximity(5.7f);
            Finish(activity);

            Assert.Contains((MessageType.ON_PAUSE, ClientCommand.DEVICE_EVENT, (object)string.Empty), messages);
            Assert.Contains((MessageType.ON_RESUME, ClientCommand.DEVICE_EVENT, (object)string.Empty), messages);
            // Focus changes carry KEEPALIVE values as payload with an empty first argument. That
            // is why ActivityResultsReachTheSharedAppByRequestCode filters WINDOW_FOCUSE_CHANGED
            // out.
            Assert.Contains((MessageType.WINDOW_FOCUSE_CHANGED, string.Empty, (object)KEEPALIVE.REJECTED), messages);
            Assert.Contains((MessageType.WINDOW_FOCUSE_CHANGED, string.Empty, (object)KEEPALIVE.ADDED_TO_WHITELIST), messages);
            Assert.Single(messages, m => m.Type == MessageType.USER_INTERACTION);
            Assert.Equal("KEYCODE_VOLUME_UP", Assert.Single(messages, m => m.Type == MessageType.KEYUP).Payload);
            Assert.Equal("5", messages.Last(m => m.Type == MessageType.PROXIMITY_CHANGED).Payload);
            Assert.Contains(messages, m => m.Type == MessageType.ON_STOP && m.Arg1 == ClientCommand.DEVICE_EVENT);
            Assert.Contains(messages, m => m.Type == MessageType.ON_DESTROY && m.Arg1 == ClientCommand.DEVICE_EVENT);
        }

        [Fact]
        public void BackReleaseHidesTheNavigationBarAgain()
        {
            var activity = Launch();
            // Saved so the finally block can restore it, because the second half of the test
            // lowers it.
            var sdk = phone.SdkInt;
            try
            {
                // From Android 11 the window's insets controller hides the bars; a swipe shows them only briefly.
                var insets = activity.Window.InsetsController;
                int bars = WindowInsets.Type.SystemBars();
                Assert.Equal(bars, insets.HiddenTypes & bars);
                Assert.Equal((int)WindowInsetsControllerBehavior.ShowTransientBarsBySwipe, insets.SystemBarsBehavior);
                // Showing the bars stands for the user's swipe; the Back press must hide them
                // again through the insets controller.
                insets.Show(bars);
                phone.PressKey(Keycode.Back);
                Assert.Equal(bars, insets.HiddenTypes & bars);

                // Below Android 11 the bars are hidden through SystemUiVisibility flags instead.
                // Zeroing the flags first means the assertion passes only if the Back press sets
                // HideNavigation again.
                phone.SdkInt = BuildVersionCodes.Q;
                activity.Window.DecorView.SystemUiVisibility = 0;
                phone.PressKey(Keycode.Back);
                Assert.True(((SystemUiFlags)(int)activity.Window.DecorView.SystemUiVisibility).HasFlag(SystemUiFlags.HideNavigation));
            }
            finally
            {
                phone.SdkInt = sdk;
                Finish(activity);
            }
        }

        [Fact]
        public void BackIsGatedByCanGoBack()
        {
            var activity = Launch();
            try
            {
                // With CanGoBack false, Back must not finish the activity. The finally block
                // resets it so that Back presses in later tests do not finish their activity.
                App.CanGoBack = false;
                phone.PressKey(Keycode.Back);
                Assert.False(activity.IsFinishing);

                App.CanGoBack = true;
                phone.PressKey(Keycode.Back);
                Assert.True(activity.IsFinishing);
            }
            finally
            {
                App.CanGoBack = false;
                Finish(activity);
            }
        }

        [Fact]
        public void ActivityResultsReachTheSharedAppByRequestCode()
        {
            var activity = Launch();
            // Each request code maps to its own message type with a KEEPALIVE payload. Ok gives
            // ADDED_TO_WHITELIST and the canceled 7071 gives REJECTED. Code 1234 must produce no
            // KEEPALIVE message, since the expected list has four entries for five deliveries.
            phone.DeliverActivityResult(activity, ActivityRequest.KEEPALIVE, Result.Ok);
            phone.DeliverActivityResult(activity, 7071, Result.Canceled);
            phone.DeliverActivityResult(activity, ActivityRequest.APPLICATION_DETAILS_SETTINGS, Result.Ok);
            phone.DeliverActivityResult(activity, 7073, Result.Ok);
            phone.DeliverActivityResult(activity, 1234, Result.Ok);
            Finish(activity);

            // Assert.Equal compares the lists in order, so the messages must arrive in the order
            // the results were delivered.
            var results = messages.Where(m => m.Payload is KEEPALIVE && m.Type != MessageType.WINDOW_FOCUSE_CHANGED).Select(m => (m.Type, m.Payload)).ToList();
            Assert.Equal(new List<(MessageType, object)>
            {
                (MessageType.RETURN_RESULT, KEEPALIVE.ADDED_TO_WHITELIST),
                (MessageType.BRIGHTNESS_CHANGED, KEEPALIVE.REJECTED),
                (MessageType.APPLICATION_SETTINGS_RESULT, KEEPALIVE.ADDED_TO_WHITELIST),
                (MessageType.MULTIFILE, KEEPALIVE.ADDED_TO_WHITELIST),
            }, results);
        }

        [Fact]
        public void FilePickerCancelledOrEmptyAnswersNull()
        {
            var activity = Launch();
            // A canceled result and an Ok result whose intent holds no data must each answer with
            // one OnMultiFileRESPONSE carrying a null payload, giving two responses in total.
            phone.DeliverActivityResult(activity, 7075, Result.Canceled);
            phone.DeliverActivityResult(activity, 7075, Result.Ok, new Intent());
            Finish(activity);

            var responses = messages.Where(m => m.Type == MessageType.OnMultiFileRESPONSE).ToList();
            Assert.Equal(2, responses.Count);
            Assert.All(responses, r => Assert.Null(r.Payload));
        }

        [Fact]
        public void KeyboardFullScreenIsSentOnlyOnAFlip()
        {
            var activity = Launch();
            var sent = new List<int>();
            var subscriber = new object();
            // The subscriber records every value sent on "OnGlobalLayoutChanged". It is removed in
            // finally because the handler captures this test's list.
            Xamarin.Forms.MessagingCenter.Subscribe<Xamarin.Forms.Application, int>(subscriber, "OnGlobalLayoutChanged", (app, value) => sent.Add(value));
            try
            {
                // Switching to fullscreen sends 1, a relayout with no change sends nothing, and
                // switching back sends 0, so exactly {1, 0} is expected.
                phone.SetInputMethodFullscreen(true);
                phone.Relayout();
                phone.SetInputMethodFullscreen(false);
                Assert.Equal(new[] { 1, 0 }, sent);
            }
            finally
            {
                Xamarin.Forms.MessagingCenter.Unsubscribe<Xamarin.Forms.Application, int>(subscriber, "OnGlobalLayoutChanged");
                Finish(activity);
            }
        }

        [Fact]
        public void NativeControlsTheWindowAndTheDevice()
        {
            var activity = Launch();
            try
            {
                var native = App.Native;
                // SetBrightness writes the window's brightness, while GetBrightness reads the
                // system setting "screen_brightness". The two are checked against separate values:
                // 0.3 for the window and 200 for the setting.
                native.SetBrightness(0.3f);
                Assert.Equal(0.3f, activity.Window.Attributes.ScreenBrightness);
                phone.SystemSettings["screen_brightness"] = "200";
                Assert.Equal(200f, native.GetBrightness());

                native.HideStatusBar(true);
                Assert.True(activity.Window.Attributes.Flags.HasFlag(WindowManagerFlags.Fullscreen));

                // IsGpsAvailable is read again on each access, so it follows changes to the
                // provider in both directions.
                phone.LocationProviders["gps"] = false;
                Assert.False(native.IsGpsAvailable);
                phone.LocationProviders["gps"] = true;
                Assert.True(native.IsGpsAvailable);

                native.OpenLocationServiceSettings();
                Assert.Equal(Android.Provider.Settings.ActionLocationSourceSettings, phone.StartedActivities.Last().Intent.Action);

                phone.PlayServicesStatus = Android.Gms.Common.ConnectionResult.ServiceMissing;
                Assert.False(native.IsPlayServicesAvailable());
                phone.PlayServicesStatus = Android.Gms.Common.ConnectionResult.Success;
                Assert.True(native.IsPlayServicesAvailable());

                // Pausing first moves the activity out of the foreground, so the assertion shows
                // that BringToFront brought it back.
                phone.Pause(activity);
                native.BringToFront();
                Assert.Same(activity, phone.ForegroundActivity);
            }
            finally
            {
                Finish(activity);
            }
        }

        [Fact]
        public void PushNotificationIsPostedAndCleared()
        {
            var activity = Launch();
            try
            {
                // The third argument becomes the notification's Number, checked as 3 below.
                App.PushNotification.CreateNotification("title", "message", 3, null);
                var shown = Assert.Single(phone.NotificationManager.ActiveNotifications).Value;
                Assert.Equal(3, shown.Number);
                Assert.Equal("title", shown.Extras.GetString(Notification.ExtraTitle));
                Assert.Equal("message", shown.Extras.GetString(Notification.ExtraText));

                // Clearing the badge removes the posted notification itself, not just its number,
                // so no active notification is left.
                App.PushNotification.ClearBadgeNumber();
                Assert.Empty(phone.NotificationManager.ActiveNotifications);
            }
            finally
            {
                Finish(activity);
            }
        }
    }
}
