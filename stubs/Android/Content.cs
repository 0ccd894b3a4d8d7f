// Stand-in for Android.Content (+ .PM, .Res): Context and ContextWrapper bound to the device they were made on,
// Intent with extras, IntentFilter, BroadcastReceiver, ComponentName, ClipData, ContentResolver over per-device
// content providers, PackageManager (per-device features, package info), Resources/Configuration and assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public abstract partial class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string AudioService = "audio";
        public const string BluetoothService = "bluetooth";
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string SensorService = "sensor";
        public const string UiModeService = "uimode";
        public const string WifiService = "wifi";

        // The simulated device this context lives on: the one current when it was made.
        public Device HostDevice { get; internal set; } = Device.Current;

        public virtual object GetSystemService(string name) => HostDevice.GetService(name);
        public virtual string PackageName => HostDevice.PackageName;
        public virtual Context ApplicationContext => HostDevice.Application;
        public virtual ContentResolver ContentResolver => HostDevice.ContentResolver;
        public virtual PackageManager PackageManager => HostDevice.PackageManager;
        public virtual Resources Resources => HostDevice.Resources;
        public virtual AssetManager Assets => HostDevice.Assets;

        public virtual void StartActivity(Intent intent) => HostDevice.StartActivity(this, intent);
        public virtual ComponentName StartService(Intent service) => HostDevice.StartService(this, service);
        public virtual bool StopService(Intent service) => HostDevice.StopService(service);
        public virtual void SendBroadcast(Intent intent) => HostDevice.SendBroadcast(intent);
        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => HostDevice.RegisterReceiver(this, receiver, filter);
        public virtual void UnregisterReceiver(BroadcastReceiver receiver) => HostDevice.UnregisterReceiver(receiver);
        // From API 23; below it the method is missing.
        public virtual Permission CheckSelfPermission(string permission) =>
            HostDevice.SdkInt < BuildVersionCodes.M ? throw new Java.Lang.NoSuchMethodError("checkSelfPermission") : HostDevice.CheckPermission(permission);
    }

    public partial class ContextWrapper : Context
    {
        public ContextWrapper() { }
    }

    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
        MultipleTask = 0x08000000,
        ClearTop = 0x04000000,
        ForwardResult = 0x02000000,
        NoHistory = 0x40000000,
        ReorderToFront = 0x00020000,
        ClearTask = 0x00008000,
        GrantReadUriPermission = 0x00000001,
        GrantWriteUriPermission = 0x00000002,
    }

    public partial class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryLeanbackLauncher = "android.intent.category.LEANBACK_LAUNCHER";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
        public const string ExtraLocalOnly = "android.intent.extra.LOCAL_ONLY";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        readonly List<string> categories = new List<string>();
        Bundle extras;

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }
        public Intent(Intent o)
        {
            Action = o.Action; Data = o.Data; Type = o.Type; Flags = o.Flags; Component = o.Component; ClipData = o.ClipData;
            categories.AddRange(o.categories);
            if (o.extras != null) extras = new Bundle(o.extras);
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; set; }
        public ActivityFlags Flags { get; set; }
        public ComponentName Component { get; set; }
        public ClipData ClipData { get; set; }
        public ICollection<string> Categories => categories.Count == 0 ? null : categories.ToArray();
        public Bundle Extras => extras == null ? null : new Bundle(extras);

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
        public Intent SetType(string type) { Type = type; Data = null; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent AddCategory(string category) { if (!categories.Contains(category)) categories.Add(category); return this; }
        public bool HasCategory(string category) => categories.Contains(category);
        public Intent SetComponent(ComponentName component) { Component = component; return this; }

        Bundle WritableExtras => extras ??= new Bundle();
        public Intent PutExtra(string name, string value) { WritableExtras.Put(name, value); return this; }
        public Intent PutExtra(string name, string[] value) { WritableExtras.Put(name, value); return this; }
        public Intent PutExtra(string name, bool value) { WritableExtras.Put(name, value); return this; }
        public Intent PutExtra(string name, int value) { WritableExtras.Put(name, value); return this; }
        public Intent PutExtra(string name, IParcelable value) { WritableExtras.Put(name, value); return this; }

        public string[] GetStringArrayExtra(string name) => extras?.Get(name) as string[];
        public int GetIntExtra(string name, int defaultValue) => extras?.Get(name) is int i ? i : defaultValue;
        public bool GetBooleanExtra(string name, bool defaultValue) => extras?.Get(name) is bool b ? b : defaultValue;
        public IParcelable GetParcelableExtra(string name) => extras?.Get(name) as IParcelable;
        public IParcelable[] GetParcelableArrayExtra(string name) => extras?.Get(name) as IParcelable[];

        /// <summary>
        /// Unlike Android's createChooser, which carries the target's URI grant flags and its
        /// ClipData over to the chooser, this stub sets only the chooser action, the target extra
        /// and the title.
        /// </summary>
        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.PutExtra(ExtraIntent, target);
            if (title != null) chooser.PutExtra(ExtraTitle, title);
            return chooser;
        }

        /// <summary>
        /// The categories, flags and extras are left out, unlike Android's form of the string,
        /// which also shows "cat=", "flg=" and "(has extras)".
        /// </summary>
        public override string ToString() =>
            "Intent { " + (Action != null ? "act=" + Action + " " : "") + (Data != null ? "dat=" + Data + " " : "") +
            (Type != null ? "typ=" + Type + " " : "") + (Component != null ? "cmp=" + Component.FlattenToShortString() + " " : "") + "}";
    }

    public partial class IntentFilter : Java.Lang.Object
    {
        readonly List<string> actions = new List<string>();
        readonly List<string> categories = new List<string>();

        public IntentFilter() { }

        public void AddAction(string action) { if (!actions.Contains(action)) actions.Add(action); }

        // Android's rule for broadcasts: the action must be listed and every category of the intent too.
        public bool Matches(Intent intent) =>
            intent.Action != null && actions.Contains(intent.Action) &&
            (intent.Categories == null || intent.Categories.All(categories.Contains));
    }

    public abstract partial class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public sealed partial class ComponentName : Java.Lang.Object, IParcelable
    {
        public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
        public ComponentName(Context pkg, Type cls) : this(pkg?.PackageName, ClassNameOf(cls)) { ComponentType = cls; }

        public string PackageName { get; }
        public string ClassName { get; }
        // The managed type named by the component, when it was made from one.
        public Type ComponentType { get; }

        // As Xamarin.Android names a type in the manifest: the [Activity]/[Service] Name, else its full name.
        internal static string ClassNameOf(Type t)
        {
            foreach (var a in t.GetCustomAttributes(true))
            {
                var p = a.GetType().GetProperty("Name");
                if (p != null && p.PropertyType == typeof(string) && p.GetValue(a) is string n && n.Length > 0) return n;
            }
            // Xamarin.Android gives a type with no Name a hashed Java package rather than this
            // .NET full name. Such types therefore get a different class name here than on a
            // device.
            return t.FullName;
        }

        public string FlattenToShortString() => PackageName + "/" + ClassName;
        public override bool Equals(object obj) => obj is ComponentName c && c.PackageName == PackageName && c.ClassName == ClassName;
        public override int GetHashCode() => (PackageName + "/" + ClassName).GetHashCode();
        public override string ToString() => "ComponentInfo{" + FlattenToShortString() + "}";
    }

    public partial class ClipData : Java.Lang.Object
    {
        readonly List<Item> items = new List<Item>();

        public ClipData(string label, string[] mimeTypes, Item item) { Label = label; MimeTypes = mimeTypes; items.Add(item); }

        public string Label { get; }
        public string[] MimeTypes { get; }
        public int ItemCount => items.Count;
        public Item GetItemAt(int index) => items[index];

        public partial class Item : Java.Lang.Object
        {
            public Item(Android.Net.Uri uri) { Uri = uri; }
            public Android.Net.Uri Uri { get; }
        }
    }

    public partial class ContentValues : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void Put(string key, string value) => values[key] = value;
        public object Get(string key) => values.TryGetValue(key, out var v) ? v : null;
        public string GetAsString(string key) => Get(key)?.ToString();
    }

    // A content provider of the device, reached by its authority through ContentResolver.
    public abstract partial class ContentProvider : Java.Lang.Object
    {
        public abstract Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder);
        public abstract string GetType(Android.Net.Uri uri);
        public abstract Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values);
        public abstract int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs);
    }

    public partial class ContentResolver : Java.Lang.Object
    {
        public const string SchemeContent = "content";

        readonly Device device;

        public ContentResolver(Device device) { this.device = device; }

        public Device HostDevice => device;

        ContentProvider Provider(Android.Net.Uri uri) =>
            uri != null && uri.Scheme == SchemeContent && uri.Authority != null && device.ContentProviders.TryGetValue(uri.Authority, out var p) ? p : null;

        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            Provider(uri)?.Query(uri, projection, selection, selectionArgs, sortOrder);

        public string GetType(Android.Net.Uri url) => Provider(url)?.GetType(url);

        public Android.Net.Uri Insert(Android.Net.Uri url, ContentValues values) =>
            (Provider(url) ?? throw new Java.Lang.IllegalArgumentException("Unknown URL " + url)).Insert(url, values);

        public int Delete(Android.Net.Uri url, string where, string[] selectionArgs) =>
            (Provider(url) ?? throw new Java.Lang.IllegalArgumentException("Unknown URL " + url)).Delete(url, where, selectionArgs);
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3,
    }

    public enum ScreenOrientation
    {
        Unspecified = -1,
        Landscape = 0,
        Portrait = 1,
        User = 2,
        Behind = 3,
        Sensor = 4,
        Nosensor = 5,
        SensorLandscape = 6,
        SensorPortrait = 7,
        ReverseLandscape = 8,
        ReversePortrait = 9,
        FullSensor = 10,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1,
        Services = 4,
        MetaData = 128,
        Permissions = 4096,
    }

    public partial class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public string VersionName { get; set; }
    }

    public partial class PackageManager : Java.Lang.Object
    {
        public const string FeatureBluetooth = "android.hardware.bluetooth";
        public const string FeatureBluetoothLe = "android.hardware.bluetooth_le";

        readonly Device device;

        public PackageManager(Device device) { this.device = device; }

        public bool HasSystemFeature(string name) => device.HasFeature(name);

        /// <summary>
        /// Only the device's own package is known, so any other name throws, while Android answers
        /// for every installed package. The flags are ignored: only the name and version are filled
        /// in, and no activities, services, metadata or permissions are added.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != device.PackageName) throw new NameNotFoundException(packageName);
            return new PackageInfo { PackageName = packageName, VersionName = device.VersionName };
        }

        public partial class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name) { }
        }
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode
    {
        TypeUndefined = 0,
        TypeNormal = 1,
        TypeDesk = 2,
        TypeCar = 3,
        TypeTelevision = 4,
        TypeAppliance = 5,
        TypeWatch = 6,
        TypeVrHeadset = 7,
        TypeMask = 15,
        NightNo = 16,
        NightYes = 32,
        NightMask = 48,
    }

    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2,
    }

    public partial class Configuration : Java.Lang.Object
    {
        public Orientation Orientation { get; set; }
        public UiMode UiMode { get; set; }
        public int ScreenWidthDp { get; set; }
        public int ScreenHeightDp { get; set; }
        public int DensityDpi { get; set; }
        public Java.Util.Locale Locale { get; set; }
    }

    public partial class Resources : Java.Lang.Object
    {
        readonly Device device;

        public Resources(Device device) { this.device = device; }

        public Android.Util.DisplayMetrics DisplayMetrics => device.DisplayMetrics;

        // "package:type/entry" (or entry with defType/defPackage) looked up in the resource classes: Android.Resource
        // for the "android" package (PascalCase fields), else any loaded assembly's Resource class; 0 when none has it.
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            string pkg = defPackage, type = defType, entry = name;
            int colon = entry.IndexOf(':');
            if (colon >= 0) { pkg = entry.Substring(0, colon); entry = entry.Substring(colon + 1); }
            int slash = entry.IndexOf('/');
            if (slash >= 0) { type = entry.Substring(0, slash); entry = entry.Substring(slash + 1); }
            if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(entry)) return 0;
            string nested = char.ToUpperInvariant(type[0]) + type.Substring(1);
            if (pkg == "android")
            {
                string field = string.Concat(entry.Split('_').Where(p => p.Length > 0).Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
                return ConstOf(typeof(Android.Resource).GetNestedType(nested), field);
            }
            // The package is not compared for anything but "android". The first Resource class in
            // assembly load order with a non-zero field wins, while Android looks only in the
            // named package's resource table.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch { continue; }
                foreach (var t in types.Where(t => t.Name == "Resource" && t != typeof(Android.Resource)))
                {
                    int id = ConstOf(t.GetNestedType(nested), entry);
                    if (id != 0) return id;
                }
            }
            return 0;
        }

        static int ConstOf(Type t, string field) =>
            t?.GetField(field, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null) is int v ? v : 0;

        public Configuration Configuration
        {
            get
            {
                // Night mode is fixed to NightNo, unlike Android, which reports the system's night
                // setting. Since NightNo's bit is always set, the night bits never equal NightYes
                // here.
                var m = device.DisplayMetrics;
                return new Configuration
                {
                    Orientation = m.WidthPixels > m.HeightPixels ? Orientation.Landscape : Orientation.Portrait,
                    UiMode = device.UiModeType | UiMode.NightNo,
                    ScreenWidthDp = (int)(m.WidthPixels / m.Density),
                    ScreenHeightDp = (int)(m.HeightPixels / m.Density),
                    DensityDpi = m.DensityDpi,
                    Locale = device.Locale,
                };
            }
        }
    }

    public sealed partial class AssetFileDescriptor : Java.Lang.Object
    {
        internal AssetFileDescriptor(string path)
        {
            FileDescriptor = new Java.IO.FileDescriptor(path);
            Length = new FileInfo(path).Length;
        }

        public Java.IO.FileDescriptor FileDescriptor { get; }
        /// <summary>
        /// Fixed at 0, because the descriptor opens the loose file itself. On Android an asset
        /// descriptor usually points into the APK at a non-zero start offset.
        /// </summary>
        public long StartOffset => 0;
        public long Length { get; }
    }

    // The app's assets: files under the device's AssetsRoot folder.
    public sealed partial class AssetManager : Java.Lang.Object
    {
        readonly Device device;

        public AssetManager(Device device) { this.device = device; }

        string PathOf(string fileName)
        {
            var p = Path.Combine(device.AssetsRoot, fileName.Replace('\\', '/'));
            if (!File.Exists(p)) throw new Java.IO.FileNotFoundException(fileName);
            return p;
        }

        public Stream Open(string fileName) => new FileStream(PathOf(fileName), FileMode.Open, FileAccess.Read, FileShare.Read);
        public AssetFileDescriptor OpenFd(string fileName) => new AssetFileDescriptor(PathOf(fileName));
    }
}
