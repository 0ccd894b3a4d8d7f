// Stand-in for the Android framework's system side, on Android.Host.Device: the application context, system
// services, the activity stack and its lifecycle, key/touch/focus input, activity results, started services,
// broadcasts, runtime permissions, settings, storage, display, sensors, locks and network state of one device.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Hardware;
using Android.OS;
using Android.Views;

namespace Android.Host
{
    // Where the host has taken an activity.
    public enum ActivityState
    {
        Initialized,
        Created,
        Started,
        Resumed,
        Paused,
        Stopped,
        Destroyed,
    }

    // A lock that a system service handed out (wake, Wi-Fi and multicast locks).
    public interface IHeldLock
    {
        string Tag { get; }
        bool IsHeld { get; }
    }

    // The Wi-Fi network a device is joined to; addresses are ints with the first byte lowest, as Android packs them.
    public partial class WifiConnection
    {
        public string Ssid { get; set; }
        public string Bssid { get; set; }
        public int IpAddress { get; set; }
        public int Gateway { get; set; }
        public int Netmask { get; set; }
        public int Rssi { get; set; } = -50;

        public static int PackAddress(string dotted)
        {
            var b = System.Net.IPAddress.Parse(dotted).GetAddressBytes();
            return b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24);
        }
    }

    // An activity the app asked the system to start; RequestCode is -1 for StartActivity.
    public partial class StartedActivity
    {
        public Context From { get; set; }
        public Intent Intent { get; set; }
        public int RequestCode { get; set; } = -1;
    }

    // What the started activity returns to OnActivityResult.
    public partial class ActivityResult
    {
        public ActivityResult(Result resultCode, Intent data = null) { ResultCode = resultCode; Data = data; }
        public Result ResultCode { get; }
        public Intent Data { get; }
    }

    public partial class PermissionRequest
    {
        public Activity Activity { get; set; }
        public string[] Permissions { get; set; }
        public int RequestCode { get; set; }
        public bool Answered { get; set; }
    }

    public partial class ReceiverRegistration
    {
        public Context Context { get; set; }
        public BroadcastReceiver Receiver { get; set; }
        public IntentFilter Filter { get; set; }
    }

    public partial class Device
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterFramework()
        {
            ServiceFactories[Context.PowerService] = d => new PowerManager(d);
            ServiceFactories[Context.ActivityService] = d => new ActivityManager(d);
            ServiceFactories[Context.UiModeService] = d => new UiModeManager(d);
            ServiceFactories[Context.NotificationService] = d => new NotificationManager(d);
            ServiceFactories[Context.SensorService] = d => new SensorManager(d);
            ServiceFactories[Context.LocationService] = d => new Android.Locations.LocationManager(d);
            ServiceFactories[Context.WifiService] = d => new Android.Net.Wifi.WifiManager(d);
            ServiceFactories[Context.ConnectivityService] = d => new Android.Net.ConnectivityManager(d);
            ServiceFactories[Context.InputMethodService] = d => new Android.Views.InputMethods.InputMethodManager(d);
        }

        readonly object fwHostLock = new object();

        // ---- identity, build and package ----
        string fwPackageName;
        public string PackageName { get => fwPackageName ?? "app"; set => fwPackageName = value; }
        public string VersionName { get; set; }
        public BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Tiramisu;
        string fwRelease;
        // Build.VERSION.Release: set, or the release that shipped the API level.
        public string VersionRelease
        {
            get => fwRelease ?? ReleaseOf((int)SdkInt);
            set => fwRelease = value;
        }
        public string Manufacturer { get; set; } = "Android.Host";
        public string SerialNumber { get; set; } = RandomHex(16);

        /// <summary>
        /// Every API level below 21 gives "4.4" in this stub, whereas Android reports each older
        /// level's own release, such as "4.1" for level 16.
        /// </summary>
        static string ReleaseOf(int api)
        {
            switch (api)
            {
                case 21: return "5.0"; case 22: return "5.1"; case 23: return "6.0"; case 24: return "7.0"; case 25: return "7.1.1";
                case 26: return "8.0.0"; case 27: return "8.1.0"; case 28: return "9"; case 32: return "12";
                default: return api >= 33 ? (api - 20).ToString() : api >= 29 ? (api - 19).ToString() : "4.4";
            }
        }

        static string RandomHex(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => "0123456789abcdef"[Random.Shared.Next(16)]));

        // ---- contexts and managers ----
        Android.App.Application fwApplication;
        public Android.App.Application Application { get { lock (fwHostLock) return fwApplication ??= Run(() => new Android.App.Application()); } }

        PackageManager fwPackageManager;
        ContentResolver fwContentResolver;
        Resources fwResources;
        AssetManager fwAssets;
        public PackageManager PackageManager { get { lock (fwHostLock) return fwPackageManager ??= new PackageManager(this); } }
        public ContentResolver ContentResolver { get { lock (fwHostLock) return fwContentResolver ??= new ContentResolver(this); } }
        public Resources Resources { get { lock (fwHostLock) return fwResources ??= new Resources(this); } }
        public AssetManager Assets { get { lock (fwHostLock) return fwAssets ??= new AssetManager(this); } }
        public NotificationManager NotificationManager => (NotificationManager)GetService(Context.NotificationService);
        public string AssetsRoot { get; set; } = Path.Combine(AppContext.BaseDirectory, "Assets");

        ConcurrentDictionary<string, ContentProvider> fwProviders;
        // Content providers by authority; "media" is the device's MediaStore.
        public ConcurrentDictionary<string, ContentProvider> ContentProviders
        {
            get
            {
                lock (fwHostLock)
                {
                    if (fwProviders == null)
                    {
                        fwProviders = new ConcurrentDictionary<string, ContentProvider>();
                        fwProviders[Android.Provider.MediaStore.Authority] = new Android.Provider.MediaStoreProvider(this);
                    }
                    return fwProviders;
                }
            }
        }

        // ---- hardware and configuration ----
        public HashSet<string> Features { get; } = new HashSet<string>();
        public bool HasFeature(string name) { lock (Features) return name != null && Features.Contains(name); }
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { WidthPixels = 1280, HeightPixels = 720, Density = 2f, ScaledDensity = 2f, Xdpi = 320f, Ydpi = 320f };
        public UiMode UiModeType { get; set; } = UiMode.TypeNormal;
        Java.Util.Locale fwLocale;
        public Java.Util.Locale Locale
        {
            get => fwLocale ??= CultureInfo.CurrentCulture.Name.Length > 0 ? Java.Util.Locale.FromCulture(CultureInfo.CurrentCulture) : new Java.Util.Locale("en", "US");
            set => fwLocale = value;
        }
        public HashSet<string> BatteryOptimizationExempt { get; } = new HashSet<string>();
        public ConcurrentDictionary<string, bool> LocationProviders { get; } = new ConcurrentDictionary<string, bool>(
            new Dictionary<string, bool> { [Android.Locations.LocationManager.GpsProvider] = true, [Android.Locations.LocationManager.NetworkProvider] = true, [Android.Locations.LocationManager.PassiveProvider] = true });
        public WifiConnection WifiConnection { get; set; }
        // The access point name of the mobile data the device is on, or null; joined Wi-Fi is the active network.
        public string MobileApn { get; set; }

        // Settings.System / Secure / Global of the device, with the values a fresh device has.
        ConcurrentDictionary<string, string> fwSystemSettings, fwSecureSettings;
        public ConcurrentDictionary<string, string> SystemSettings { get { lock (fwHostLock) return fwSystemSettings ??= new ConcurrentDictionary<string, string>(new Dictionary<string, string> { ["screen_brightness"] = "102", ["screen_brightness_mode"] = "0" }); } }
        public ConcurrentDictionary<string, string> SecureSettings { get { lock (fwHostLock) return fwSecureSettings ??= new ConcurrentDictionary<string, string>(new Dictionary<string, string> { ["android_id"] = RandomHex(16) }); } }

        // ---- storage: a folder per device under the temp directory ----
        string fwStorageRoot;
        public string StorageRoot
        {
            get
            {
                lock (fwHostLock)
                {
                    if (fwStorageRoot == null)
                    {
                        fwStorageRoot = Path.Combine(Path.GetTempPath(), "android-host", Name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                        foreach (var d in Android.OS.Environment.StandardDirectories) Directory.CreateDirectory(Path.Combine(fwStorageRoot, "sdcard", d));
                        Directory.CreateDirectory(Path.Combine(fwStorageRoot, "cache"));
                        Directory.CreateDirectory(Path.Combine(fwStorageRoot, "data"));
                    }
                    return fwStorageRoot;
                }
            }
            set { lock (fwHostLock) fwStorageRoot = value; }
        }
        public string ExternalStorageRoot => Path.Combine(StorageRoot, "sdcard");

        // ---- pending intents ----
        internal Dictionary<string, PendingIntent> PendingIntents { get; } = new Dictionary<string, PendingIntent>();

        // ---- locks handed out by PowerManager and WifiManager ----
        readonly List<IHeldLock> fwLocks = new List<IHeldLock>();
        public IReadOnlyList<IHeldLock> Locks { get { lock (fwLocks) return fwLocks.ToArray(); } }
        internal void TrackLock(IHeldLock l) { lock (fwLocks) fwLocks.Add(l); }

        // ---- the app's message queue: posted work runs later, one item at a time, on this device ----
        readonly object fwPostLock = new object();
        Task fwPosted = Task.CompletedTask;

        // The app's main thread: lifecycle calls, input and posted work hold it one at a time (a thread may re-enter).
        readonly object fwMainLock = new object();

        public void RunOnMainThread(Action action) { lock (fwMainLock) Run(action); }
        public T RunOnMainThread<T>(Func<T> func) { lock (fwMainLock) return Run(func); }

        public void Post(Action action)
        {
            lock (fwPostLock)
                fwPosted = fwPosted.ContinueWith(_ =>
                {
                    try { RunOnMainThread(action); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                }, TaskScheduler.Default);
        }

        // Waits until everything posted so far, and what that posted, has run.
        public void Idle()
        {
            if (System.Threading.Monitor.IsEntered(fwMainLock)) throw new InvalidOperationException("Idle() on the main thread would wait for itself");
            while (true)
            {
                Task t;
                lock (fwPostLock) t = fwPosted;
                t.Wait();
                lock (fwPostLock) if (fwPosted == t) return;
            }
        }

        // ---- activities ----
        readonly List<Activity> fwTask = new List<Activity>();
        public IReadOnlyList<Activity> TaskActivities { get { lock (fwTask) return fwTask.ToArray(); } }
        public Activity ForegroundActivity { get { lock (fwTask) return fwTask.LastOrDefault(a => a.LifecycleState == ActivityState.Resumed); } }

        // Starts the activity class as the launcher does: OnCreate(null), OnStart, OnResume, then its window is laid out and focused.
        public T LaunchActivity<T>(Intent intent = null) where T : Activity, new() => RunOnMainThread(() =>
        {
            var a = new T();
            a.HostDevice = this;
            var name = ComponentName.ClassNameOf(typeof(T));
            if (fwPackageName == null && name.Contains('.') && name != typeof(T).FullName) fwPackageName = name.Substring(0, name.LastIndexOf('.'));
            VersionName ??= typeof(T).Assembly.GetName().Version?.ToString();
            // On Xamarin.Android SpecialFolder.Personal is the app's files folder; .NET here takes it from XDG_DOCUMENTS_DIR.
            // One process hosts every device, so the device that launched an activity last holds it.
            System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateDirectory(Path.Combine(StorageRoot, "data", "data", PackageName, "files")).FullName);
            a.Intent = intent ?? new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher).SetComponent(new ComponentName(a, typeof(T)));
            lock (fwTask) fwTask.Add(a);
            a.PerformCreate(null);
            a.LifecycleState = ActivityState.Created;
            Start(a);
            Resume(a);
            return a;
        });

        void Start(Activity a)
        {
            a.PerformStart();
            a.LifecycleState = ActivityState.Started;
        }

        // Paused -> Resumed, Stopped -> OnRestart/OnStart/OnResume; a visible window is laid out again and gets focus.
        public void Resume(Activity a) => RunOnMainThread(() =>
        {
            if (a.LifecycleState == ActivityState.Stopped) { a.PerformRestart(); Start(a); }
            if (a.LifecycleState != ActivityState.Started && a.LifecycleState != ActivityState.Paused) return;
            bool wasHidden = a.LifecycleState == ActivityState.Started;
            a.PerformResume();
            a.LifecycleState = ActivityState.Resumed;
            if (wasHidden) a.Window.PerformLayout(DisplayMetrics.WidthPixels, DisplayMetrics.HeightPixels);
            SetWindowFocus(a, true);
        });

        public void Pause(Activity a) => RunOnMainThread(() =>
        {
            if (a.LifecycleState != ActivityState.Resumed) return;
            a.PerformPause();
            a.LifecycleState = ActivityState.Paused;
            SetWindowFocus(a, false);
        });

        public void Stop(Activity a) => RunOnMainThread(() =>
        {
            Pause(a);
            if (a.LifecycleState != ActivityState.Paused && a.LifecycleState != ActivityState.Started) return;
            a.PerformStop();
            a.LifecycleState = ActivityState.Stopped;
        });

        // Stops what is still running, then OnDestroy; receivers the activity left registered are dropped, as Android does.
        public void Destroy(Activity a) => RunOnMainThread(() =>
        {
            if (a.LifecycleState == ActivityState.Destroyed) return;
            Stop(a);
            a.PerformDestroy();
            a.LifecycleState = ActivityState.Destroyed;
            lock (fwTask) fwTask.Remove(a);
            lock (fwReceivers) fwReceivers.RemoveAll(r => r.Context == a);
        });

        // Activity.Finish: marked finishing now, taken down when the app's queue next runs.
        public void Finish(Activity a)
        {
            a.IsFinishing = true;
            Post(() => Destroy(a));
        }

        public void MoveTaskToFront()
        {
            var top = TaskActivities.LastOrDefault();
            if (top != null) Resume(top);
        }

        public void SetWindowFocus(Activity a, bool hasFocus) => RunOnMainThread(() =>
        {
            if (a.Window.HasFocus == hasFocus) return;
            a.Window.HasFocus = hasFocus;
            a.OnWindowFocusChanged(hasFocus);
        });

        // Lays the visible windows out again (what a change of the input method's mode causes).
        public void Relayout() => RunOnMainThread(() =>
        {
            foreach (var a in TaskActivities.Where(x => x.LifecycleState == ActivityState.Resumed || x.LifecycleState == ActivityState.Paused))
                a.Window.PerformLayout(DisplayMetrics.WidthPixels, DisplayMetrics.HeightPixels);
        });

        public bool InputMethodFullscreen { get; private set; }

        public void SetInputMethodFullscreen(bool fullscreen)
        {
            InputMethodFullscreen = fullscreen;
            Relayout();
        }

        // ---- input to the foreground activity (or the one given) ----
        Activity Target(Activity a) => a ?? ForegroundActivity ?? throw new InvalidOperationException("No activity in the foreground of " + Name);

        public bool DispatchKeyEvent(KeyEvent e, Activity target = null) { var a = Target(target); return RunOnMainThread(() => a.DispatchKeyEvent(e)); }

        // A press and release of the key.
        public void PressKey(Keycode code, Activity target = null)
        {
            var a = Target(target);
            long t = SystemClock.UptimeMillis();
            DispatchKeyEvent(new KeyEvent(t, t, KeyEventActions.Down, code, 0), a);
            DispatchKeyEvent(new KeyEvent(t, SystemClock.UptimeMillis(), KeyEventActions.Up, code, 0), a);
        }

        public bool DispatchTouchEvent(MotionEvent e, Activity target = null) { var a = Target(target); return RunOnMainThread(() => a.DispatchTouchEvent(e)); }

        // A tap: down then up at the point.
        public void Tap(float x, float y, Activity target = null)
        {
            var a = Target(target);
            long t = SystemClock.UptimeMillis();
            DispatchTouchEvent(MotionEvent.Obtain(t, t, MotionEventActions.Down, x, y, MetaKeyStates.None), a);
            DispatchTouchEvent(MotionEvent.Obtain(t, SystemClock.UptimeMillis(), MotionEventActions.Up, x, y, MetaKeyStates.None), a);
        }

        // ---- starting other activities, and their results ----
        readonly List<StartedActivity> fwStarted = new List<StartedActivity>();
        public IReadOnlyList<StartedActivity> StartedActivities { get { lock (fwStarted) return fwStarted.ToArray(); } }

        // What the system's activity returns for a StartActivityForResult; null (or no function) leaves it unanswered.
        public Func<Intent, int, ActivityResult> ActivityResultAnswer { get; set; }

        internal void StartActivity(Context from, Intent intent)
        {
            // The check fires only on levels below N or from P up, so on levels 24 to 27 a start
            // from a non-activity context without NewTask goes through here, as it does on
            // Android.
            if (!(from is Activity) && (intent.Flags & ActivityFlags.NewTask) == 0 && (SdkInt < BuildVersionCodes.N || SdkInt >= BuildVersionCodes.P))
                throw new Android.Util.AndroidRuntimeException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag. Is this really what you want?");
            lock (fwStarted) fwStarted.Add(new StartedActivity { From = from, Intent = intent });
        }

        internal void StartActivityForResult(Activity from, Intent intent, int requestCode)
        {
            lock (fwStarted) fwStarted.Add(new StartedActivity { From = from, Intent = intent, RequestCode = requestCode });
            if (requestCode < 0) return;
            var answer = ActivityResultAnswer?.Invoke(intent, requestCode);
            // Accepting the battery exemption puts the package on the exemption list.
            if (answer?.ResultCode == Result.Ok && intent.Action == Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations)
                BatteryOptimizationExempt.Add(intent.Data.SchemeSpecificPart);
            if (answer != null) Post(() => DeliverActivityResult(from, requestCode, answer.ResultCode, answer.Data));
        }

        public void DeliverActivityResult(Activity activity, int requestCode, Result resultCode, Intent data = null) =>
            RunOnMainThread(() => activity.PerformActivityResult(requestCode, resultCode, data));

        // ---- runtime permissions ----
        public HashSet<string> GrantedPermissions { get; } = new HashSet<string>();

        // The user's answer to a permission dialog; null leaves requests pending (AnswerPermissionRequests answers them).
        public Func<string, bool> PermissionAnswer { get; set; }

        readonly List<PermissionRequest> fwPermissionRequests = new List<PermissionRequest>();
        public IReadOnlyList<PermissionRequest> PermissionRequests { get { lock (fwPermissionRequests) return fwPermissionRequests.ToArray(); } }

        // Below API 23 the manifest grants everything at install.
        public Permission CheckPermission(string permission)
        {
            // Below M any permission string counts as granted here, even one the manifest does not
            // declare, whereas Android's check gives Denied for an undeclared permission.
            if (SdkInt < BuildVersionCodes.M) return Permission.Granted;
            lock (GrantedPermissions) return permission != null && GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        internal void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            var r = new PermissionRequest { Activity = activity, Permissions = permissions, RequestCode = requestCode };
            lock (fwPermissionRequests) fwPermissionRequests.Add(r);
            bool allGranted = permissions.All(p => CheckPermission(p) == Permission.Granted);
            var answer = PermissionAnswer;
            if (allGranted || answer != null) Post(() => Answer(r, answer ?? (_ => false)));
        }

        public void AnswerPermissionRequests(Func<string, bool> grant)
        {
            foreach (var r in PermissionRequests.Where(x => !x.Answered)) Answer(r, grant);
        }

        void Answer(PermissionRequest r, Func<string, bool> grant)
        {
            if (r.Answered) return;
            r.Answered = true;
            var results = r.Permissions.Select(p =>
            {
                if (CheckPermission(p) == Permission.Granted) return Permission.Granted;
                if (!grant(p)) return Permission.Denied;
                lock (GrantedPermissions) GrantedPermissions.Add(p);
                return Permission.Granted;
            }).ToArray();
            RunOnMainThread(() => r.Activity.OnRequestPermissionsResult(r.RequestCode, r.Permissions, results));
        }

        // ---- started services ----
        readonly Dictionary<Type, Service> fwServices = new Dictionary<Type, Service>();
        int fwLastStartId;
        public T RunningService<T>() where T : Service { lock (fwServices) return fwServices.TryGetValue(typeof(T), out var s) ? (T)s : null; }

        static Type ServiceType(Intent intent)
        {
            var t = intent?.Component?.ComponentType;
            if (t == null) throw new Java.Lang.IllegalArgumentException("Service Intent must be explicit: " + intent);
            return typeof(Service).IsAssignableFrom(t) ? t : null;
        }

        // Creates the service once (OnCreate), then OnStartCommand with a new start id each time.
        internal ComponentName StartService(Context from, Intent intent)
        {
            var type = ServiceType(intent);
            if (type == null) return null;
            RunOnMainThread(() =>
            {
                Service s;
                bool created = false;
                lock (fwServices)
                {
                    if (!fwServices.TryGetValue(type, out s))
                    {
                        s = (Service)Activator.CreateInstance(type);
                        s.HostDevice = this;
                        fwServices[type] = s;
                        created = true;
                    }
                }
                if (created) s.PerformCreate();
                s.PerformStartCommand(intent, 0, System.Threading.Interlocked.Increment(ref fwLastStartId));
            });
            return new ComponentName(PackageName, ComponentName.ClassNameOf(type));
        }

        internal bool StopService(Intent intent) => StopService(ServiceType(intent));

        internal bool StopService(Type type)
        {
            Service s;
            lock (fwServices)
            {
                if (type == null || !fwServices.TryGetValue(type, out s)) return false;
                fwServices.Remove(type);
            }
            RunOnMainThread(() => s.PerformDestroy());
            return true;
        }

        // ---- broadcasts ----
        readonly List<ReceiverRegistration> fwReceivers = new List<ReceiverRegistration>();
        readonly List<Intent> fwBroadcasts = new List<Intent>();
        public IReadOnlyList<ReceiverRegistration> Receivers { get { lock (fwReceivers) return fwReceivers.ToArray(); } }
        public IReadOnlyList<Intent> SentBroadcasts { get { lock (fwBroadcasts) return fwBroadcasts.ToArray(); } }

        internal Intent RegisterReceiver(Context context, BroadcastReceiver receiver, IntentFilter filter)
        {
            // A null receiver registers nothing here, and the result is always null: Android
            // returns the current sticky broadcast matching the filter, if there is one, and with
            // a null receiver returns that sticky intent without registering.
            if (receiver != null) lock (fwReceivers) fwReceivers.Add(new ReceiverRegistration { Context = context, Receiver = receiver, Filter = filter });
            return null;
        }

        internal void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (fwReceivers)
                if (fwReceivers.RemoveAll(r => r.Receiver == receiver) == 0)
                    throw new Java.Lang.IllegalArgumentException("Receiver not registered: " + receiver);
        }

        // Each receiver registered for the intent gets OnReceive, in registration order, before this returns.
        public void SendBroadcast(Intent intent)
        {
            // Android's sendBroadcast returns at once and delivers later on each receiver's main
            // thread; this stub runs every matching OnReceive on the calling thread and does not
            // hold the main-thread lock while doing so.
            lock (fwBroadcasts) fwBroadcasts.Add(intent);
            foreach (var r in Receivers.Where(x => x.Filter != null && x.Filter.Matches(intent)))
                Run(() => r.Receiver.OnReceive(r.Context, intent));
        }

        // ---- sensors ----
        List<Sensor> fwSensors;
        readonly List<(ISensorEventListener listener, Sensor sensor)> fwSensorListeners = new List<(ISensorEventListener, Sensor)>();

        // The device's sensors: a proximity sensor reading 5 cm (far) until set.
        public IReadOnlyList<Sensor> Sensors
        {
            get
            {
                lock (fwHostLock)
                {
                    if (fwSensors == null)
                        fwSensors = new List<Sensor> { new Sensor(SensorType.Proximity, "Proximity Sensor", Manufacturer, 5f, 1f) { Values = new[] { 5f } } };
                    return fwSensors.ToArray();
                }
            }
        }

        // Proximity and light report on change: a new listener gets the current value, and only changes follow.
        static bool OnChange(SensorType t) => t == SensorType.Proximity || t == SensorType.Light;

        internal void AddSensorListener(ISensorEventListener listener, Sensor sensor)
        {
            lock (fwSensorListeners) fwSensorListeners.Add((listener, sensor));
            if (OnChange(sensor.Type) && sensor.Values != null)
                Post(() => { if (IsListening(listener, sensor)) listener.OnSensorChanged(new SensorEvent(sensor, sensor.Values)); });
        }

        bool IsListening(ISensorEventListener l, Sensor s) { lock (fwSensorListeners) return fwSensorListeners.Contains((l, s)); }

        internal void RemoveSensorListener(ISensorEventListener listener, Sensor sensor)
        {
            lock (fwSensorListeners) fwSensorListeners.RemoveAll(x => x.listener == listener && (sensor == null || x.sensor == sensor));
        }

        // Sets what the sensor reads; its listeners get OnSensorChanged before this returns.
        public void SetSensorValue(SensorType type, params float[] values)
        {
            var sensor = Sensors.FirstOrDefault(s => s.Type == type) ?? throw new InvalidOperationException(Name + " has no " + type + " sensor");
            if (OnChange(type) && sensor.Values != null && sensor.Values.SequenceEqual(values)) return;
            sensor.Values = values;
            (ISensorEventListener listener, Sensor sensor)[] targets;
            lock (fwSensorListeners) targets = fwSensorListeners.Where(x => x.sensor == sensor).ToArray();
            foreach (var t in targets) RunOnMainThread(() => t.listener.OnSensorChanged(new SensorEvent(sensor, values)));
        }

        public void SetProximity(float distanceCm) => SetSensorValue(SensorType.Proximity, distanceCm);
    }
}
