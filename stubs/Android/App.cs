// Stand-in for Android.App (Activity, Application, Service, notifications, ActivityManager, UiModeManager,
// AlertDialog, manifest attributes), Android.Runtime (GeneratedEnum, ResourceIdManager) and
// Android.Manifest.Permission. Lifecycle and system calls are driven by Android.Host.Device (Framework.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android
{
    public sealed partial class Manifest
    {
        public sealed partial class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
            public const string BluetoothAdmin = "android.permission.BLUETOOTH_ADMIN";
            public const string ReadPhoneState = "android.permission.READ_PHONE_STATE";
        }
    }
}

namespace Android
{
    // The framework's resource ids (android.R) that the app names.
    public sealed partial class Resource
    {
        public sealed partial class Color
        {
            public const int Transparent = 17170445;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Field | AttributeTargets.Property)]
    public sealed partial class GeneratedEnumAttribute : Attribute { }

    public static partial class ResourceIdManager
    {
        // Xamarin.Android remaps library resource ids to the app's here; stubs and app share one id space,
        // so there is nothing to remap.
        public static void UpdateIdValues() { }
    }
}

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    public enum StartCommandResult
    {
        StickyCompatibility = 0,
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    [Flags]
    public enum StopForegroundFlags
    {
        Remove = 1,
        Detach = 2,
    }

    public enum NotificationImportance
    {
        Unspecified = -1000,
        None = 0,
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
        Max = 5,
    }

    [Flags]
    public enum NotificationFlags
    {
        ShowLights = 1,
        OngoingEvent = 2,
        Insistent = 4,
        OnlyAlertOnce = 8,
        AutoCancel = 16,
        NoClear = 32,
        ForegroundService = 64,
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        NoCreate = 0x20000000,
        CancelCurrent = 0x10000000,
        UpdateCurrent = 0x08000000,
        Immutable = 0x04000000,
        Mutable = 0x02000000,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public bool ResizeableActivity { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ServiceAttribute : Attribute
    {
        public string Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public bool AutoVerify { get; set; }
    }

    public partial class ContextThemeWrapper : ContextWrapper
    {
        public ContextThemeWrapper() { }

        // The theme resource applied last (SetTheme), 0 for none.
        public int ThemeResId { get; private set; }

        public virtual void SetTheme(int resid) { ThemeResId = resid; }
    }

    public partial class Application : ContextWrapper
    {
        public Application() { }

        // The application context of the device the code runs on.
        public static Context Context => Device.Current.Application;
    }

    public partial class Activity : ContextThemeWrapper
    {
        Window window;

        public Activity() { }

        public virtual Window Window => window ??= new Window(this);
        public virtual Intent Intent { get; set; }
        public override Context ApplicationContext => HostDevice.Application;
        public virtual ComponentName ComponentName => new ComponentName(this, GetType());

        // Where the host has taken the activity (Android.Host.ActivityState).
        public ActivityState LifecycleState { get; internal set; }
        public bool IsFinishing { get; internal set; }
        public bool IsDestroyed => LifecycleState == ActivityState.Destroyed;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
        public virtual void OnWindowFocusChanged(bool hasFocus) { }
        public virtual void OnUserInteraction() { }

        // Called by the host (Device) in Android's order.
        internal void PerformCreate(Bundle b) => OnCreate(b);
        internal void PerformStart() => OnStart();
        internal void PerformRestart() => OnRestart();
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformStop() => OnStop();
        internal void PerformDestroy() => OnDestroy();
        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public override void StartActivity(Intent intent) => HostDevice.StartActivity(this, intent);
        public virtual void StartActivityForResult(Intent intent, int requestCode) => HostDevice.StartActivityForResult(this, intent, requestCode);
        public void RequestPermissions(string[] permissions, int requestCode) => HostDevice.RequestPermissions(this, permissions, requestCode);
        public virtual void Finish() => HostDevice.Finish(this);

        // The back key is tracked on down and becomes OnBackPressed on an untouched up, as Activity.onKeyDown/onKeyUp do.
        public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back) { e.StartTracking(); return true; }
            return false;
        }

        public virtual bool OnKeyUp([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back && e.IsTracking && !e.IsCanceled) { OnBackPressed(); return true; }
            return false;
        }

        public virtual bool OnKeyLongPress([GeneratedEnum] Keycode keyCode, KeyEvent e) => false;

        /// <summary>
        /// In this stub, Back always finishes the activity. From Android 12 on, the system instead
        /// moves a task's root launcher activity to the background rather than finishing it.
        /// </summary>
        public virtual void OnBackPressed() => Finish();

        Keycode trackedKey = Keycode.Unknown;
        bool longPressDone;

        // Activity.dispatchKeyEvent: user interaction, the window's views, then KeyEvent.dispatch to this activity.
        public virtual bool DispatchKeyEvent(KeyEvent e)
        {
            OnUserInteraction();
            if (Window.SuperDispatchKeyEvent(e)) return true;
            switch (e.Action)
            {
                case KeyEventActions.Down:
                    {
                        bool res = OnKeyDown(e.KeyCode, e);
                        if (res && e.RepeatCount == 0 && e.IsTracking) { trackedKey = e.KeyCode; longPressDone = false; }
                        else if (e.IsLongPress && trackedKey == e.KeyCode && !longPressDone)
                        {
                            if (OnKeyLongPress(e.KeyCode, e)) { longPressDone = true; res = true; }
                        }
                        return res;
                    }
                case KeyEventActions.Up:
                    {
                        if (trackedKey == e.KeyCode)
                        {
                            e.SetTracking(true, longPressDone);
                            trackedKey = Keycode.Unknown;
                        }
                        return OnKeyUp(e.KeyCode, e);
                    }
                default: return false;
            }
        }

        public virtual bool OnTouchEvent(MotionEvent e) => false;

        public virtual bool DispatchTouchEvent(MotionEvent ev)
        {
            if (ev.ActionMasked == MotionEventActions.Down) OnUserInteraction();
            if (Window.SuperDispatchTouchEvent(ev)) return true;
            return OnTouchEvent(ev);
        }
    }

    public abstract partial class Service : ContextWrapper
    {
        public Service() { }

        // The notification id while the service runs in the foreground, else null.
        public int? ForegroundId { get; private set; }

        public virtual void OnCreate() { }
        public abstract IBinder OnBind(Intent intent);
        public virtual void OnDestroy() { }

        [return: GeneratedEnum]
        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        internal void PerformCreate() => OnCreate();
        internal StartCommandResult PerformStartCommand(Intent intent, StartCommandFlags flags, int startId) => OnStartCommand(intent, flags, startId);
        internal void PerformDestroy() { OnDestroy(); StopForeground(StopForegroundFlags.Remove); }

        public void StartForeground(int id, Notification notification)
        {
            if (id == 0) throw new Java.Lang.IllegalArgumentException("Notification id must not be 0");
            notification.Flags |= NotificationFlags.ForegroundService;
            HostDevice.NotificationManager.Notify(id, notification);
            ForegroundId = id;
        }

        public void StopForeground(StopForegroundFlags flags)
        {
            if (ForegroundId is int id && (flags & StopForegroundFlags.Remove) != 0) HostDevice.NotificationManager.Cancel(id);
            ForegroundId = null;
        }
    }

    public partial class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, [GeneratedEnum] NotificationImportance importance)
        {
            Id = id; Name = name; Importance = importance;
        }

        public string Id { get; }
        public string Name { get; set; }
        public string Description { get; set; }
        public NotificationImportance Importance { get; set; }
    }

    public partial class Notification : Java.Lang.Object
    {
        public const string ExtraTitle = "android.title";
        public const string ExtraText = "android.text";

        public int Number { get; set; }
        public NotificationFlags Flags { get; set; }
        public string ChannelId { get; internal set; }
        public int Icon { get; set; }
        public string TickerText { get; set; }
        public PendingIntent ContentIntent { get; set; }
        public long When { get; set; }
        public Bundle Extras { get; set; } = new Bundle();

        public partial class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();

            public Builder(Context context) { n.When = Java.Lang.JavaSystem.CurrentTimeMillis(); }
            public Builder(Context context, string channelId) : this(context) { n.ChannelId = channelId; }

            public Builder SetContentTitle(string title) { n.Extras.PutString(ExtraTitle, title); return this; }
            public Builder SetContentText(string text) { n.Extras.PutString(ExtraText, text); return this; }
            public Builder SetTicker(string tickerText) { n.TickerText = tickerText; return this; }
            public Builder SetSmallIcon(int icon) { n.Icon = icon; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetOngoing(bool ongoing) { Flag(NotificationFlags.OngoingEvent, ongoing); return this; }
            public Builder SetAutoCancel(bool autoCancel) { Flag(NotificationFlags.AutoCancel, autoCancel); return this; }

            void Flag(NotificationFlags f, bool on) { if (on) n.Flags |= f; else n.Flags &= ~f; }

            public Notification Build()
            {
                return new Notification
                {
                    Number = n.Number, Flags = n.Flags, ChannelId = n.ChannelId, Icon = n.Icon, TickerText = n.TickerText,
                    ContentIntent = n.ContentIntent, When = n.When, Extras = new Bundle(n.Extras),
                };
            }
        }
    }

    public sealed partial class PendingIntent : Java.Lang.Object
    {
        PendingIntent(int requestCode, Intent intent, PendingIntentFlags flags)
        {
            RequestCode = requestCode; Intent = intent; Flags = flags;
        }

        public int RequestCode { get; }
        public Intent Intent { get; private set; }
        public PendingIntentFlags Flags { get; }

        // One PendingIntent per request code and target; UpdateCurrent puts the new extras into it.
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, [GeneratedEnum] PendingIntentFlags flags)
        {
            var device = context?.HostDevice ?? Device.Current;
            // The match key uses only the request code, action, data and component. Android
            // compares intents with Intent.filterEquals, which also weighs type, package and
            // categories. This stub also ignores OneShot and the Immutable/Mutable flags, which
            // apps targeting Android 12 must pass or get an IllegalArgumentException.
            string key = "activity:" + requestCode + ":" + intent.Action + ":" + intent.Data + ":" + intent.Component?.FlattenToShortString();
            lock (device.PendingIntents)
            {
                if ((flags & PendingIntentFlags.CancelCurrent) != 0) device.PendingIntents.Remove(key);
                if (device.PendingIntents.TryGetValue(key, out var existing))
                {
                    if ((flags & PendingIntentFlags.UpdateCurrent) != 0) existing.Intent = new Intent(intent);
                    return existing;
                }
                if ((flags & PendingIntentFlags.NoCreate) != 0) return null;
                var p = new PendingIntent(requestCode, new Intent(intent), flags);
                device.PendingIntents[key] = p;
                return p;
            }
        }
    }

    public partial class NotificationManager : Java.Lang.Object
    {
        readonly Device device;
        readonly Dictionary<string, NotificationChannel> channels = new Dictionary<string, NotificationChannel>();
        readonly Dictionary<int, Notification> active = new Dictionary<int, Notification>();

        public NotificationManager(Device device) { this.device = device; }

        // Creating a channel whose id exists only updates its name and description, as Android does.
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
            {
                if (channels.TryGetValue(channel.Id, out var c)) { c.Name = channel.Name; c.Description = channel.Description; }
                else channels[channel.Id] = channel;
            }
        }

        public NotificationChannel GetNotificationChannel(string channelId) { lock (channels) return channels.TryGetValue(channelId ?? "", out var c) ? c : null; }
        public IList<NotificationChannel> NotificationChannels { get { lock (channels) return channels.Values.ToList(); } }

        // A notification without a small icon is refused; from API 26 one whose channel does not exist is dropped
        // (Android logs it and shows nothing).
        public void Notify(int id, Notification notification)
        {
            if (notification.Icon == 0) throw new Java.Lang.IllegalArgumentException("Invalid notification (no valid small icon): " + notification);
            if (device.SdkInt >= BuildVersionCodes.O && GetNotificationChannel(notification.ChannelId) == null)
            {
                Android.Util.Log.Error("NotificationService", "No Channel found for pkg=" + device.PackageName + ", channelId=" + notification.ChannelId + ", id=" + id);
                return;
            }
            lock (active) active[id] = notification;
        }

        public void Cancel(int id) { lock (active) active.Remove(id); }

        // What the status bar shows now, by notification id.
        public IReadOnlyDictionary<int, Notification> ActiveNotifications { get { lock (active) return new Dictionary<int, Notification>(active); } }
    }

    public partial class ActivityManager : Java.Lang.Object
    {
        readonly Device device;

        public ActivityManager(Device device) { this.device = device; }

        // The app's one task while any of its activities lives.
        public IList<AppTask> AppTasks => device.TaskActivities.Count == 0 ? new List<AppTask>() : new List<AppTask> { new AppTask(device) };

        public partial class AppTask : Java.Lang.Object
        {
            readonly Device device;

            internal AppTask(Device device) { this.device = device; }

            public RecentTaskInfo TaskInfo => new RecentTaskInfo
            {
                BaseActivity = device.TaskActivities.FirstOrDefault()?.ComponentName,
                TopActivity = device.TaskActivities.LastOrDefault()?.ComponentName,
            };

            public void MoveToFront() => device.MoveTaskToFront();
        }

        public partial class RecentTaskInfo : Java.Lang.Object
        {
            public ComponentName BaseActivity { get; set; }
            public ComponentName TopActivity { get; set; }
        }
    }

    public partial class UiModeManager : Java.Lang.Object
    {
        readonly Device device;

        public UiModeManager(Device device) { this.device = device; }

        public UiMode CurrentModeType => device.UiModeType;
    }

    public partial class Dialog : Java.Lang.Object
    {
        public Dialog(Context context) { }

        public bool IsShowing { get; private set; }

        /// <summary>
        /// Show here only marks the dialog as showing and puts nothing on screen. Android's
        /// Dialog.show also adds the dialog's window and calls its onStart.
        /// </summary>
        public void Show()
        {
            if (IsShowing) return;
            IsShowing = true;
        }
    }

    public partial class AlertDialog : Dialog
    {
        protected AlertDialog(Context context) : base(context) { }

        public string Title { get; private set; }
        public string Message { get; private set; }

        public partial class Builder : Java.Lang.Object
        {
            readonly Context context;
            string title, message;

            public Builder(Context context) { this.context = context; }

            public Builder SetTitle(string title) { this.title = title; return this; }
            public Builder SetMessage(string message) { this.message = message; return this; }
            public AlertDialog Create() => new AlertDialog(context) { Title = title, Message = message };
        }
    }
}
