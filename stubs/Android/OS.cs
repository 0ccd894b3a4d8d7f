// Stand-in for Android.OS (Build, Bundle, PowerManager + WakeLock, Environment storage under the device's root,
// ParcelUuid, SystemClock), Android.Util (Log, DisplayMetrics, TypedValue), Android.Provider (Settings stored per
// device, MediaStore over the device's public folders, DocumentsContract), Android.Database (ICursor, MatrixCursor),
// Android.Hardware (sensors; a proximity sensor the host sets), Android.Locations (providers on/off per device),
// Android.Net (+ .Wifi: Uri, connectivity and Wi-Fi state per device, Wi-Fi and multicast locks) and Android.Accounts.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.Runtime;

namespace Android.OS
{
    public interface IParcelable { }

    public interface IBinder { }

    public enum BuildVersionCodes
    {
        Base = 1, Base11 = 2, Cupcake = 3, Donut = 4, Eclair = 5, Eclair01 = 6, EclairMr1 = 7, Froyo = 8,
        Gingerbread = 9, GingerbreadMr1 = 10, Honeycomb = 11, HoneycombMr1 = 12, HoneycombMr2 = 13,
        IceCreamSandwich = 14, IceCreamSandwichMr1 = 15, JellyBean = 16, JellyBeanMr1 = 17, JellyBeanMr2 = 18,
        Kitkat = 19, KitkatWatch = 20, Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27,
        P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34, VanillaIceCream = 35,
        CurDevelopment = 10000,
    }

    public sealed partial class Build : Java.Lang.Object
    {
        public const string Unknown = "unknown";

        public static string Manufacturer => Device.Current.Manufacturer;

        // Apps see "unknown" from Android 8 on; GetSerial needs READ_PHONE_STATE and is closed to apps from Android 10.
        public static string Serial => Device.Current.SdkInt >= BuildVersionCodes.O ? Unknown : Device.Current.SerialNumber;

        public static string GetSerial()
        {
            var d = Device.Current;
            if (d.SdkInt >= BuildVersionCodes.Q || d.CheckPermission(Android.Manifest.Permission.ReadPhoneState) != Android.Content.PM.Permission.Granted)
                throw new Java.Lang.SecurityException("getSerial: The user " + d.Name + " does not meet the requirements to access device identifiers.");
            return d.SerialNumber;
        }

        public partial class VERSION : Java.Lang.Object
        {
            public static BuildVersionCodes SdkInt => Device.Current.SdkInt;
            public static string Release => Device.Current.VersionRelease;
        }
    }

    public sealed partial class Bundle : Java.Lang.Object, IParcelable
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();

        public Bundle() { }
        public Bundle(Bundle b) { if (b != null) PutAll(b); }

        internal void Put(string key, object value) { lock (map) map[key] = value; }

        public void PutAll(Bundle b) { lock (b.map) foreach (var kv in b.map) Put(kv.Key, kv.Value); }
        public void PutString(string key, string value) => Put(key, value);

        public object Get(string key) { lock (map) return key != null && map.TryGetValue(key, out var v) ? v : null; }
        public string GetString(string key) => Get(key) as string;

        public ICollection<string> KeySet() { lock (map) return map.Keys.ToArray(); }
    }

    public sealed partial class ParcelUuid : Java.Lang.Object, IParcelable
    {
        public ParcelUuid(Java.Util.UUID uuid) { Uuid = uuid; }

        public Java.Util.UUID Uuid { get; }

        public static ParcelUuid FromString(string uuid) => new ParcelUuid(Java.Util.UUID.FromString(uuid));

        public override bool Equals(object obj) => obj is ParcelUuid p && p.Uuid == Uuid;
        public override int GetHashCode() => Uuid.GetHashCode();
        public override string ToString() => Uuid.ToString();
    }

    public static partial class SystemClock
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Uptime and elapsed realtime read the same stopwatch, which starts at this class's first
        /// use. On Android both count from boot, and uptimeMillis leaves out deep sleep while
        /// elapsedRealtime includes it.
        /// </summary>
        public static long UptimeMillis() => clock.ElapsedMilliseconds;
        public static long ElapsedRealtime() => clock.ElapsedMilliseconds;
    }

    [Flags]
    public enum WakeLockFlags
    {
        Partial = 1,
        ScreenDim = 6,
        ScreenBright = 10,
        Full = 26,
        ProximityScreenOff = 32,
        AcquireCausesWakeup = 0x10000000,
        OnAfterRelease = 0x20000000,
    }

    public sealed partial class PowerManager : Java.Lang.Object
    {
        readonly Device device;

        public PowerManager(Device device) { this.device = device; }

        public WakeLock NewWakeLock([GeneratedEnum] WakeLockFlags levelAndFlags, string tag)
        {
            var l = new WakeLock(levelAndFlags, tag);
            device.TrackLock(l);
            return l;
        }

        public bool IsIgnoringBatteryOptimizations(string packageName) => device.BatteryOptimizationExempt.Contains(packageName);

        // Held while acquired; reference counted, and releasing an unheld lock throws, as Android does.
        public sealed partial class WakeLock : Java.Lang.Object, IHeldLock
        {
            readonly object gate = new object();
            int count;

            internal WakeLock(WakeLockFlags flags, string tag) { Flags = flags; Tag = tag; }

            public WakeLockFlags Flags { get; }
            public string Tag { get; }
            public bool IsHeld { get { lock (gate) return count > 0; } }

            public void Acquire() { lock (gate) count++; }

            public void Release()
            {
                lock (gate)
                {
                    if (count == 0) throw new Java.Lang.RuntimeException("WakeLock under-locked " + Tag);
                    count--;
                }
            }
        }
    }

    // Android's storage, on this machine: each device has its own folder under the temp directory.
    public partial class Environment : Java.Lang.Object
    {
        public const string DirectoryAlarms = "Alarms";
        public const string DirectoryDcim = "DCIM";
        public const string DirectoryDocuments = "Documents";
        public const string DirectoryDownloads = "Download";
        public const string DirectoryMovies = "Movies";
        public const string DirectoryMusic = "Music";
        public const string DirectoryNotifications = "Notifications";
        public const string DirectoryPictures = "Pictures";
        public const string DirectoryPodcasts = "Podcasts";
        public const string DirectoryRingtones = "Ringtones";

        internal static readonly string[] StandardDirectories =
        {
            DirectoryAlarms, DirectoryDcim, DirectoryDocuments, DirectoryDownloads, DirectoryMovies, DirectoryMusic,
            DirectoryNotifications, DirectoryPictures, DirectoryPodcasts, DirectoryRingtones,
        };

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Device.Current.ExternalStorageRoot);
        public static Java.IO.File DownloadCacheDirectory => new Java.IO.File(System.IO.Path.Combine(Device.Current.StorageRoot, "cache"));

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) =>
            new Java.IO.File(System.IO.Path.Combine(Device.Current.ExternalStorageRoot, type ?? ""));
    }
}

namespace Android.Util
{
    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
        Pt = 3,
        In = 4,
        Mm = 5,
    }

    public partial class AndroidException : Java.Lang.Exception
    {
        public AndroidException() { }
        public AndroidException(string message) : base(message) { }
    }

    public partial class AndroidRuntimeException : Java.Lang.RuntimeException
    {
        public AndroidRuntimeException(string message) : base(message) { }
    }

    public sealed partial class Log : Java.Lang.Object
    {
        // Logcat of the device: each line goes to the debug output.
        static int Write(char level, string tag, string msg)
        {
            string line = level + "/" + tag + ": " + msg;
            System.Diagnostics.Debug.WriteLine(line);
            return line.Length;
        }

        public static int Warn(string tag, string msg) => Write('W', tag, msg);
        public static int Error(string tag, string msg) => Write('E', tag, msg);
    }

    public partial class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; }
        public int HeightPixels { get; set; }
        public float Density { get; set; } = 1f;
        public float ScaledDensity { get; set; } = 1f;
        /// <summary>
        /// Derived here as Density times 160, so a Density of 2.625 gives 420. On Android,
        /// densityDpi is a separate field that is set on its own.
        /// </summary>
        public int DensityDpi => (int)(Density * 160);
        public float Xdpi { get; set; } = 160f;
        public float Ydpi { get; set; } = 160f;
    }

    public partial class TypedValue : Java.Lang.Object
    {
        public static float ApplyDimension([GeneratedEnum] ComplexUnitType unit, float value, DisplayMetrics metrics)
        {
            switch (unit)
            {
                case ComplexUnitType.Px: return value;
                case ComplexUnitType.Dip: return value * metrics.Density;
                case ComplexUnitType.Sp: return value * metrics.ScaledDensity;
                case ComplexUnitType.Pt: return value * metrics.Xdpi / 72f;
                case ComplexUnitType.In: return value * metrics.Xdpi;
                case ComplexUnitType.Mm: return value * metrics.Xdpi / 25.4f;
                default: return 0f;
            }
        }
    }
}

namespace Android.Accounts
{
    public partial class OperationCanceledException : Android.Util.AndroidException { }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        int Count { get; }
        int Position { get; }
        bool IsAfterLast { get; }
        bool IsBeforeFirst { get; }
        bool IsClosed { get; }
        string[] GetColumnNames();
        bool MoveToFirst();
        bool MoveToNext();
        bool MoveToPosition(int position);
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        long GetLong(int columnIndex);
        bool IsNull(int columnIndex);
        void Close();
    }

    public partial class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly List<object[]> rows = new List<object[]>();
        int position = -1;

        public MatrixCursor(string[] columnNames) { columns = columnNames; }

        public void AddRow(object[] columnValues)
        {
            if (columnValues.Length != columns.Length) throw new Java.Lang.IllegalArgumentException("columnNames.length = " + columns.Length + ", columnValues.length = " + columnValues.Length);
            rows.Add(columnValues);
        }

        public int Count => rows.Count;
        public int Position => position;
        public bool IsAfterLast => rows.Count == 0 || position >= rows.Count;
        public bool IsBeforeFirst => rows.Count == 0 || position < 0;
        public bool IsClosed { get; private set; }
        public string[] GetColumnNames() => (string[])columns.Clone();

        public bool MoveToPosition(int p)
        {
            position = Math.Max(-1, Math.Min(p, rows.Count));
            return position >= 0 && position < rows.Count;
        }

        public bool MoveToFirst() => MoveToPosition(0);
        public bool MoveToNext() => MoveToPosition(position + 1);

        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);

        public int GetColumnIndexOrThrow(string columnName)
        {
            int i = GetColumnIndex(columnName);
            if (i < 0) throw new Java.Lang.IllegalArgumentException("column '" + columnName + "' does not exist");
            return i;
        }

        object Value(int column)
        {
            // Reading outside the rows throws IllegalStateException in this stub. Android's
            // MatrixCursor throws CursorIndexOutOfBoundsException instead.
            if (position < 0 || position >= rows.Count) throw new Java.Lang.IllegalStateException("Cursor index out of bounds: " + position);
            return rows[position][column];
        }

        public string GetString(int columnIndex) => Value(columnIndex)?.ToString();
        public int GetInt(int columnIndex) => Value(columnIndex) is object v ? Convert.ToInt32(v) : 0;
        public long GetLong(int columnIndex) => Value(columnIndex) is object v ? Convert.ToInt64(v) : 0L;
        public bool IsNull(int columnIndex) => Value(columnIndex) == null;
        public void Close() => IsClosed = true;

        protected override void Dispose(bool disposing) => Close();
    }
}

namespace Android.Provider
{
    public enum ThumbnailKind
    {
        MiniKind = 1,
        FullScreenKind = 2,
        MicroKind = 3,
    }

    public sealed partial class Settings : Java.Lang.Object
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
        public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";

        public partial class SettingNotFoundException : Android.Util.AndroidException
        {
            public SettingNotFoundException(string name) : base(name) { }
        }

        // Reads a table of the device that owns the resolver; a missing or non-numeric value throws, as Android's getInt does.
        static int IntOf(IDictionary<string, string> table, string name)
        {
            if (!table.TryGetValue(name, out var v) || !int.TryParse(v, out var i)) throw new SettingNotFoundException(name);
            return i;
        }

        static string StringOf(IDictionary<string, string> table, string name) => table.TryGetValue(name, out var v) ? v : null;

        public sealed partial class System : Java.Lang.Object
        {
            public const string ScreenBrightness = "screen_brightness";
            public const string Time1224 = "time_12_24";

            public static int GetInt(ContentResolver cr, string name) => IntOf(cr.HostDevice.SystemSettings, name);
            public static string GetString(ContentResolver resolver, string name) => StringOf(resolver.HostDevice.SystemSettings, name);
        }

        public sealed partial class Secure : Java.Lang.Object
        {
            public static string GetString(ContentResolver resolver, string name) => StringOf(resolver.HostDevice.SecureSettings, name);
        }
    }

    public sealed partial class MediaStore : Java.Lang.Object
    {
        public const string Authority = "media";

        static Android.Net.Uri ContentUri(string volume, string table) => Android.Net.Uri.Parse("content://" + Authority + "/" + volume + "/" + table);

        public partial class MediaColumns : Java.Lang.Object
        {
            public const string Data = "_data";
            public const string DisplayName = "_display_name";
            public const string MimeType = "mime_type";
            public const string Size = "_size";
            public const string Title = "title";
        }

        public sealed partial class Images : Java.Lang.Object
        {
            public sealed partial class Media : Java.Lang.Object
            {
                public static Android.Net.Uri ExternalContentUri => ContentUri("external", "images/media");
                public static Android.Net.Uri InternalContentUri => ContentUri("internal", "images/media");
            }

            public partial class Thumbnails : Java.Lang.Object
            {
                public static partial class InterfaceConsts { public const string Id = "_id"; }
                public const string ImageId = "image_id";

                public static Android.Net.Uri ExternalContentUri => ContentUri("external", "images/thumbnails");

                // Decodes the image with the given id and scales it: 512x384 at most for Mini, 96x96 cropped for Micro.
                public static Android.Graphics.Bitmap GetThumbnail(ContentResolver cr, long origId, [GeneratedEnum] ThumbnailKind kind, Android.Graphics.BitmapFactory.Options options)
                {
                    string path = null;
                    using (var c = cr.Query(Android.Net.Uri.WithAppendedPath(Media.ExternalContentUri, origId.ToString()), new[] { MediaColumns.Data }, null, null, null))
                    {
                        if (c != null && c.MoveToFirst()) path = c.GetString(0);
                    }
                    if (path == null) return null;
                    var source = Android.Graphics.BitmapFactory.DecodeFile(path, options);
                    if (source == null || kind == ThumbnailKind.FullScreenKind) return source;
                    if (kind == ThumbnailKind.MicroKind)
                    {
                        int side = Math.Min(source.Width, source.Height);
                        var square = Android.Graphics.Bitmap.CreateBitmap(source, (source.Width - side) / 2, (source.Height - side) / 2, side, side);
                        return Android.Graphics.Bitmap.CreateScaledBitmap(square, 96, 96, true);
                    }
                    float scale = Math.Min(1f, Math.Min(512f / source.Width, 384f / source.Height));
                    return Android.Graphics.Bitmap.CreateScaledBitmap(source, Math.Max(1, (int)(source.Width * scale)), Math.Max(1, (int)(source.Height * scale)), true);
                }
            }
        }

        public sealed partial class Video : Java.Lang.Object
        {
            public sealed partial class Media : Java.Lang.Object
            {
                public static Android.Net.Uri ExternalContentUri => ContentUri("external", "video/media");
                public static Android.Net.Uri InternalContentUri => ContentUri("internal", "video/media");
            }

            public partial class Thumbnails : Java.Lang.Object
            {
                public static partial class InterfaceConsts { public const string Id = "_id"; }
                public const string VideoId = "video_id";

                public static Android.Net.Uri ExternalContentUri => ContentUri("external", "video/thumbnails");
            }
        }

        public sealed partial class Audio : Java.Lang.Object
        {
            public sealed partial class Media : Java.Lang.Object
            {
                public static Android.Net.Uri ExternalContentUri => ContentUri("external", "audio/media");
                public static Android.Net.Uri InternalContentUri => ContentUri("internal", "audio/media");
            }
        }
    }

    // The media provider of a device: files of the public folders (external volume) or of the system media
    // folder (internal volume), indexed by kind from their extension; ids stay fixed per file.
    public partial class MediaStoreProvider : ContentProvider
    {
        static readonly string[] Columns = { "_id", MediaStore.MediaColumns.Data, MediaStore.MediaColumns.DisplayName, MediaStore.MediaColumns.MimeType, MediaStore.MediaColumns.Size, MediaStore.MediaColumns.Title };

        static readonly Dictionary<string, string> Mimes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".gif"] = "image/gif", [".bmp"] = "image/bmp", [".webp"] = "image/webp",
            [".mp4"] = "video/mp4", [".3gp"] = "video/3gpp", [".mkv"] = "video/x-matroska", [".webm"] = "video/webm", [".avi"] = "video/avi",
            [".mp3"] = "audio/mpeg", [".wav"] = "audio/x-wav", [".ogg"] = "audio/ogg", [".m4a"] = "audio/mp4", [".aac"] = "audio/aac", [".flac"] = "audio/flac", [".amr"] = "audio/amr",
        };

        readonly Device device;
        readonly Dictionary<string, long> ids = new Dictionary<string, long>();
        long nextId = 1;

        public MediaStoreProvider(Device device) { this.device = device; }

        public static string MimeOf(string path) => Mimes.TryGetValue(System.IO.Path.GetExtension(path) ?? "", out var m) ? m : null;

        // volume/kind/media[/id] from the Uri path.
        static bool Parse(Android.Net.Uri uri, out string volume, out string kind, out long? id)
        {
            var seg = uri.PathSegments;
            volume = seg.Count > 0 ? seg[0] : null; kind = seg.Count > 1 ? seg[1] : null; id = null;
            if (seg.Count < 3 || seg[2] != "media") return false;
            if (seg.Count > 3) { if (!long.TryParse(seg[3], out var i)) return false; id = i; }
            return true;
        }

        string Root(string volume) => volume == "internal" ? System.IO.Path.Combine(device.StorageRoot, "system", "media") : device.ExternalStorageRoot;

        long IdOf(string path)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(path, out var id)) ids[path] = id = nextId++;
                return id;
            }
        }

        List<object[]> Rows(string volume, string kind)
        {
            var rows = new List<object[]>();
            var root = Root(volume);
            if (!System.IO.Directory.Exists(root)) return rows;
            foreach (var path in System.IO.Directory.EnumerateFiles(root, "*", System.IO.SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                var mime = MimeOf(path);
                if (mime == null || !mime.StartsWith(kind == "images" ? "image/" : kind + "/")) continue;
                var name = System.IO.Path.GetFileName(path);
                rows.Add(new object[] { IdOf(path), path, name, mime, new System.IO.FileInfo(path).Length, System.IO.Path.GetFileNameWithoutExtension(name) });
            }
            return rows;
        }

        // Selections of the form "col=? AND col=?" with their arguments.
        static bool Matches(object[] row, string selection, string[] args)
        {
            if (string.IsNullOrWhiteSpace(selection)) return true;
            var terms = selection.Split(new[] { " AND ", " and " }, StringSplitOptions.RemoveEmptyEntries);
            int a = 0;
            foreach (var term in terms)
            {
                var parts = term.Split('=');
                if (parts.Length != 2) throw new Java.Lang.IllegalArgumentException("Unsupported selection: " + selection);
                int col = Array.IndexOf(Columns, parts[0].Trim());
                if (col < 0) throw new Android.Database.SQLiteException("no such column: " + parts[0].Trim());
                var rhs = parts[1].Trim();
                string value = rhs == "?" ? (args != null && a < args.Length ? args[a++] : null) : rhs.Trim('\'');
                if (!string.Equals(row[col]?.ToString(), value, StringComparison.Ordinal)) return false;
            }
            return true;
        }

        public override Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            if (!Parse(uri, out var volume, out var kind, out var id)) return new Android.Database.MatrixCursor(projection ?? new[] { "_id" });
            var cols = projection ?? Columns;
            var idx = cols.Select(c => Array.IndexOf(Columns, c)).ToArray();
            if (idx.Any(i => i < 0)) throw new Android.Database.SQLiteException("no such column: " + cols[Array.IndexOf(idx, -1)]);
            var cursor = new Android.Database.MatrixCursor(cols);
            foreach (var row in Rows(volume, kind))
            {
                if (id != null && (long)row[0] != id) continue;
                if (!Matches(row, selection, selectionArgs)) continue;
                cursor.AddRow(idx.Select(i => row[i]).ToArray());
            }
            return cursor;
        }

        public override string GetType(Android.Net.Uri uri)
        {
            if (!Parse(uri, out var volume, out var kind, out var id) || id == null) return null;
            var row = Rows(volume, kind).FirstOrDefault(r => (long)r[0] == id);
            return row?[3] as string;
        }

        // A row names its file by _data, or by _display_name in the kind's public folder.
        public override Android.Net.Uri Insert(Android.Net.Uri uri, ContentValues values)
        {
            if (!Parse(uri, out var volume, out var kind, out var id) || id != null) throw new Java.Lang.IllegalArgumentException("Invalid URI " + uri);
            var path = values?.GetAsString(MediaStore.MediaColumns.Data);
            if (path == null)
            {
                var name = values?.GetAsString(MediaStore.MediaColumns.DisplayName) ?? throw new Java.Lang.IllegalArgumentException("No path or display name");
                var folder = kind == "images" ? Android.OS.Environment.DirectoryPictures : kind == "video" ? Android.OS.Environment.DirectoryMovies : Android.OS.Environment.DirectoryMusic;
                path = System.IO.Path.Combine(Root(volume), folder, name);
            }
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            if (!System.IO.File.Exists(path)) System.IO.File.WriteAllBytes(path, new byte[0]);
            return Android.Net.Uri.WithAppendedPath(uri, IdOf(System.IO.Path.GetFullPath(path)).ToString());
        }

        public override int Delete(Android.Net.Uri uri, string selection, string[] selectionArgs)
        {
            if (!Parse(uri, out var volume, out var kind, out var id)) return 0;
            int n = 0;
            foreach (var row in Rows(volume, kind))
            {
                if (id != null && (long)row[0] != id) continue;
                if (!Matches(row, selection, selectionArgs)) continue;
                System.IO.File.Delete((string)row[1]);
                n++;
            }
            return n;
        }
    }

    public sealed partial class DocumentsContract : Java.Lang.Object
    {
        // content://authority/document/<id> or content://authority/tree/<tree>/document/<id> of a provider the device has.
        public static bool IsDocumentUri(Context context, Android.Net.Uri uri)
        {
            if (uri == null || uri.Scheme != ContentResolver.SchemeContent || uri.Authority == null) return false;
            if (!(context?.HostDevice ?? Device.Current).ContentProviders.ContainsKey(uri.Authority)) return false;
            var s = uri.PathSegments;
            return (s.Count == 2 && s[0] == "document") || (s.Count == 4 && s[0] == "tree" && s[2] == "document");
        }

        public static string GetDocumentId(Android.Net.Uri documentUri)
        {
            var s = documentUri.PathSegments;
            if (s.Count >= 2 && s[0] == "document") return s[1];
            if (s.Count >= 4 && s[0] == "tree" && s[2] == "document") return s[3];
            throw new Java.Lang.IllegalArgumentException("Invalid URI: " + documentUri);
        }
    }
}

namespace Android.Database
{
    public partial class SQLiteException : Java.Lang.RuntimeException
    {
        public SQLiteException(string message) : base(message) { }
    }
}

namespace Android.Hardware
{
    public enum SensorType
    {
        Accelerometer = 1,
        MagneticField = 2,
        Orientation = 3,
        Gyroscope = 4,
        Light = 5,
        Pressure = 6,
        Temperature = 7,
        Proximity = 8,
        Gravity = 9,
        LinearAcceleration = 10,
        RotationVector = 11,
        RelativeHumidity = 12,
        AmbientTemperature = 13,
    }

    public enum SensorDelay
    {
        Fastest = 0,
        Game = 1,
        Ui = 2,
        Normal = 3,
    }

    public enum SensorStatus
    {
        NoContact = -1,
        Unreliable = 0,
        AccuracyLow = 1,
        AccuracyMedium = 2,
        AccuracyHigh = 3,
    }

    public interface ISensorEventListener
    {
        void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy);
        void OnSensorChanged(SensorEvent e);
    }

    public sealed partial class Sensor : Java.Lang.Object
    {
        public Sensor(SensorType type, string name, string vendor, float maximumRange, float resolution)
        {
            Type = type; Name = name; Vendor = vendor; MaximumRange = maximumRange; Resolution = resolution;
        }

        public SensorType Type { get; }
        public string Name { get; }
        public string Vendor { get; }
        public float MaximumRange { get; }
        public float Resolution { get; }

        // What the sensor reads now; the host sets it (Device.SetSensorValue).
        internal float[] Values { get; set; }
    }

    public partial class SensorEvent : Java.Lang.Object
    {
        internal SensorEvent(Sensor sensor, float[] values)
        {
            // Accuracy is always AccuracyHigh. The nanosecond timestamp is built from
            // milliseconds, so it never has finer steps than one millisecond.
            Sensor = sensor; Values = Array.AsReadOnly((float[])values.Clone()); Accuracy = SensorStatus.AccuracyHigh;
            Timestamp = Android.OS.SystemClock.ElapsedRealtime() * 1000000L;
        }

        public Sensor Sensor { get; }
        public IList<float> Values { get; }
        public SensorStatus Accuracy { get; }
        public long Timestamp { get; }
    }

    public sealed partial class SensorManager : Java.Lang.Object
    {
        readonly Device device;

        public SensorManager(Device device) { this.device = device; }

        public Sensor GetDefaultSensor([GeneratedEnum] SensorType type) => device.Sensors.FirstOrDefault(s => s.Type == type);

        /// <summary>
        /// The sampling period is ignored, and readings reach the listener only when the host sets
        /// them. Android uses the period as a hint for the delivery rate.
        /// </summary>
        public bool RegisterListener(ISensorEventListener listener, Sensor sensor, [GeneratedEnum] SensorDelay samplingPeriodUs)
        {
            if (listener == null || sensor == null) return false;
            device.AddSensorListener(listener, sensor);
            return true;
        }

        public void UnregisterListener(ISensorEventListener listener) => device.RemoveSensorListener(listener, null);
    }
}

namespace Android.Locations
{
    public partial class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";
        public const string PassiveProvider = "passive";

        readonly Device device;

        public LocationManager(Device device) { this.device = device; }

        // The providers the device has and whether the user has them on.
        public bool IsProviderEnabled(string provider) =>
            provider == null ? throw new Java.Lang.IllegalArgumentException("provider doesn't exist: null") :
            device.LocationProviders.TryGetValue(provider, out var on) && on;
    }
}

namespace Android.Net
{
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1,
        Bluetooth = 7,
        Ethernet = 9,
    }

    // Android's Uri: scheme, authority, path, query and fragment of a string, with Android's encoding rules.
    public partial class Uri : Java.Lang.Object, Android.OS.IParcelable, IComparable<Uri>
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
            int colon = text.IndexOf(':');
            int slash = text.IndexOf('/');
            if (colon > 0 && (slash < 0 || colon < slash)) Scheme = text.Substring(0, colon);
            string rest = Scheme == null ? text : text.Substring(colon + 1);
            int hash = rest.IndexOf('#');
            if (hash >= 0) { EncodedFragment = rest.Substring(hash + 1); rest = rest.Substring(0, hash); }
            if (rest.StartsWith("//"))
            {
                rest = rest.Substring(2);
                int end = rest.IndexOfAny(new[] { '/', '?' });
                EncodedAuthority = end < 0 ? rest : rest.Substring(0, end);
                rest = end < 0 ? "" : rest.Substring(end);
                IsHierarchical = true;
            }
            else IsHierarchical = Scheme == null || rest.StartsWith("/");
            int q = rest.IndexOf('?');
            if (q >= 0) { EncodedQuery = rest.Substring(q + 1); rest = rest.Substring(0, q); }
            if (IsHierarchical) EncodedPath = rest; else SchemeSpecificPart = rest;
        }

        /// <summary>
        /// A null string throws ArgumentNullException here. Android's Uri.parse throws
        /// NullPointerException.
        /// </summary>
        public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + Encode(file.Path, "/"));

        /// <summary>
        /// The segment is percent-encoded before it is appended, so "a/b" becomes "a%2Fb".
        /// Android's withAppendedPath calls appendEncodedPath and adds the segment as it is. Any
        /// query or fragment after the authority is kept after the new segment in both.
        /// </summary>
        public static Uri WithAppendedPath(Uri baseUri, string pathSegment)
        {
            var b = baseUri.ToString();
            string suffix = "";
            int cut = b.IndexOfAny(new[] { '?', '#' }, b.IndexOf("//", StringComparison.Ordinal) is int s && s >= 0 ? s + 2 : 0);
            if (cut >= 0) { suffix = b.Substring(cut); b = b.Substring(0, cut); }
            return new Uri(b.TrimEnd('/') + "/" + Encode(pathSegment, null) + suffix);
        }

        // Like Uri.encode: letters, digits and "_-!.~'()*" stay, and the allowed characters given; the rest is %XX of UTF-8.
        public static string Encode(string s, string allow)
        {
            if (s == null) return null;
            var sb = new System.Text.StringBuilder();
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(s))
            {
                char c = (char)b;
                if (b < 128 && (char.IsLetterOrDigit(c) || "_-!.~'()*".IndexOf(c) >= 0 || (allow != null && allow.IndexOf(c) >= 0))) sb.Append(c);
                else sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static string Decode(string s) => s == null ? null : global::System.Uri.UnescapeDataString(s);

        public string Scheme { get; }
        public string EncodedAuthority { get; }
        public string Authority => Decode(EncodedAuthority);
        public string EncodedPath { get; }
        public string Path => Decode(EncodedPath);
        public string EncodedQuery { get; }
        public string EncodedFragment { get; }
        public string SchemeSpecificPart { get; }
        public bool IsHierarchical { get; }

        public IList<string> PathSegments =>
            (EncodedPath ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Decode).ToList();

        public override string ToString() => text;
        public override bool Equals(object obj) => obj is Uri u && u.text == text;
        public override int GetHashCode() => text.GetHashCode();
        public int CompareTo(Uri other) => string.CompareOrdinal(text, other?.text);
    }

    public partial class Network : Java.Lang.Object
    {
        internal Network(int netId) { NetId = netId; }
        public int NetId { get; }
        public override string ToString() => NetId.ToString();
    }

    public partial class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo(ConnectivityType type, bool connected, string extraInfo)
        {
            Type = type; IsConnected = connected; ExtraInfo = extraInfo;
        }

        public ConnectivityType Type { get; }
        public bool IsConnected { get; }
        public string ExtraInfo { get; }
    }

    public partial class ConnectivityManager : Java.Lang.Object
    {
        readonly Device device;

        public ConnectivityManager(Device device) { this.device = device; }

        // The device's network: Wi-Fi when it is joined to one, else mobile data (ExtraInfo is its APN), else none.
        public Network ActiveNetwork => device.WifiConnection != null ? new Network(100) : device.MobileApn != null ? new Network(101) : null;

        public NetworkInfo ActiveNetworkInfo => device.WifiConnection is WifiConnection w ? new NetworkInfo(ConnectivityType.Wifi, true, "\"" + w.Ssid + "\"")
            : device.MobileApn is string apn ? new NetworkInfo(ConnectivityType.Mobile, true, apn) : null;

        public NetworkInfo GetNetworkInfo([GeneratedEnum] ConnectivityType networkType)
        {
            // Every type except Wifi gives null here, even when mobile data is active. Android
            // returns a NetworkInfo for a mobile type as well.
            if (networkType != ConnectivityType.Wifi) return null;
            var w = device.WifiConnection;
            return new NetworkInfo(ConnectivityType.Wifi, w != null, w != null ? "\"" + w.Ssid + "\"" : null);
        }
    }
}

namespace Android.Net.Wifi
{
    public enum WifiMode
    {
        Full = 1,
        ScanOnly = 2,
        FullHighPerf = 3,
        FullLowLatency = 4,
    }

    public partial class WifiInfo : Java.Lang.Object
    {
        public const string UnknownSsid = "<unknown ssid>";

        internal WifiInfo(WifiConnection w)
        {
            SSID = w != null ? "\"" + w.Ssid + "\"" : UnknownSsid;
            BSSID = w?.Bssid;
            IpAddress = w?.IpAddress ?? 0;
            // The network id is fixed at 0 while joined. On Android it is the id of the saved
            // network configuration.
            NetworkId = w != null ? 0 : -1;
            Rssi = w != null ? w.Rssi : -127;
        }

        public string SSID { get; }
        public string BSSID { get; }
        public int IpAddress { get; }
        public int NetworkId { get; }
        public int Rssi { get; }
    }

    public partial class DhcpInfo : Java.Lang.Object
    {
        public int IpAddress { get; set; }
        public int Gateway { get; set; }
        public int Netmask { get; set; }
        public int Dns1 { get; set; }
        public int ServerAddress { get; set; }
    }

    public partial class WifiManager : Java.Lang.Object
    {
        readonly Device device;

        public WifiManager(Device device) { this.device = device; }

        public WifiInfo ConnectionInfo => new WifiInfo(device.WifiConnection);

        // Addresses as ints with the first byte lowest, as Android packs them.
        public DhcpInfo DhcpInfo
        {
            get
            {
                var w = device.WifiConnection;
                // DNS and server address are both filled with the gateway, and the other DNS field
                // is absent. On Android they come from the DHCP lease.
                return w == null ? new DhcpInfo() : new DhcpInfo { IpAddress = w.IpAddress, Gateway = w.Gateway, Netmask = w.Netmask, Dns1 = w.Gateway, ServerAddress = w.Gateway };
            }
        }

        public WifiLock CreateWifiLock([GeneratedEnum] WifiMode lockType, string tag) { var l = new WifiLock(lockType, tag); device.TrackLock(l); return l; }
        public MulticastLock CreateMulticastLock(string tag) { var l = new MulticastLock(tag); device.TrackLock(l); return l; }

        // Held while acquired; counted unless SetReferenceCounted(false); an extra Release throws "under-locked".
        public abstract partial class CountedLock : Java.Lang.Object, IHeldLock
        {
            readonly object gate = new object();
            int count;
            bool referenceCounted = true;

            protected CountedLock(string tag) { Tag = tag; }

            public string Tag { get; }
            public bool IsHeld { get { lock (gate) return count > 0; } }
            public void SetReferenceCounted(bool refCounted) { lock (gate) referenceCounted = refCounted; }
            public void Acquire() { lock (gate) count = referenceCounted ? count + 1 : 1; }

            public void Release()
            {
                lock (gate)
                {
                    // A release with nothing held throws even when reference counting is off.
                    // Android's WifiLock and MulticastLock only throw when counted, and an
                    // uncounted release of an unheld lock does nothing.
                    if (count == 0) throw new Java.Lang.RuntimeException(GetType().Name + " under-locked " + Tag);
                    count = referenceCounted ? count - 1 : 0;
                }
            }
        }

        public sealed partial class WifiLock : CountedLock
        {
            internal WifiLock(WifiMode mode, string tag) : base(tag) { Mode = mode; }
            public WifiMode Mode { get; }
        }

        public sealed partial class MulticastLock : CountedLock
        {
            internal MulticastLock(string tag) : base(tag) { }
        }
    }
}
