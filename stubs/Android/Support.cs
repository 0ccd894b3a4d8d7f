// Stand-in for AndroidX (AppCompat FitWindowsFrameLayout, Core NotificationCompat.Builder), Xamarin.Essentials
// (Platform, ActivityState, DeviceInfo) and Rg.Plugins.Popup (Popup.Init), over the stand-in device.
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace AndroidX.AppCompat.Widget
{
    public partial class FitWindowsFrameLayout : Android.Widget.FrameLayout
    {
        public FitWindowsFrameLayout(Context context) : base(context) { }
    }
}

namespace AndroidX.Core.App
{
    public partial class NotificationCompat
    {
        // Builds the platform notification for the channel with what was set.
        public partial class Builder : Java.Lang.Object
        {
            readonly Notification.Builder builder;

            public Builder(Context context, string channelId) { builder = new Notification.Builder(context, channelId); }

            public Builder SetContentIntent(PendingIntent intent) { builder.SetContentIntent(intent); return this; }
            public Builder SetSmallIcon(int icon) { builder.SetSmallIcon(icon); return this; }
            public Builder SetTicker(string tickerText) { builder.SetTicker(tickerText); return this; }
            public Builder SetContentTitle(string title) { builder.SetContentTitle(title); return this; }
            public Builder SetContentText(string text) { builder.SetContentText(text); return this; }
            public Builder SetAutoCancel(bool autoCancel) { builder.SetAutoCancel(autoCancel); return this; }
            public Notification Build() => builder.Build();
        }
    }
}

namespace Xamarin.Essentials
{
    public enum ActivityState
    {
        Created,
        Resumed,
        Paused,
        Destroyed,
        SaveInstanceState,
        Started,
        Stopped,
    }

    public partial class ActivityStateChangedEventArgs : EventArgs
    {
        public ActivityState State { get; }
    }

    public static partial class Platform
    {
        // The application context of the device the code runs on.
        public static Context AppContext => Android.App.Application.Context;

        // Once Init ran on this device: its foreground activity, else the top one not destroyed, else the one Init got.
        public static Activity CurrentActivity
        {
            get
            {
                var device = Android.Host.Device.Current;
                var init = device.EssentialsActivity;
                if (init == null) return null;
                return device.ForegroundActivity ?? device.TaskActivities.LastOrDefault(a => !a.IsDestroyed) ?? (init.IsDestroyed ? null : init);
            }
        }

        public static void Init(Activity activity, Bundle bundle)
        {
            Android.Host.Device.Current.EssentialsActivity = activity;
        }

        // Essentials' own permission requests would complete here; nothing in this app makes one.
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }

    public static partial class DeviceInfo
    {
        // The Android release (Build.VERSION.Release: "10", "8.1.0"), not the API level.
        public static Version Version
        {
            get
            {
                var release = Build.VERSION.Release;
                if (Version.TryParse(release, out var version)) return version;
                return int.TryParse(release, out var major) ? new Version(major, 0) : new Version(0, 0);
            }
        }
    }
}

namespace Rg.Plugins.Popup
{
    public static partial class Popup
    {
        public static void Init(Context context)
        {
            Android.Host.Device.Current.PopupContext = context ?? throw new ArgumentNullException(nameof(context));
        }
    }
}

namespace Android.Host
{
    public partial class Device
    {
        internal Activity EssentialsActivity { get; set; }
        internal Context PopupContext { get; set; }
    }
}
