// Stand-in for Java.Lang, Java.Util and Java.IO as Xamarin.Android binds them: the Java peer base (Object with
// Handle/Dispose), Throwable/Exception, Thread, Math, UUID, Locale (per device) and File over this machine's file system.
using System;
using System.Globalization;

namespace Java.Lang
{
    public partial class Object : IDisposable
    {
        /// <summary>
        /// Handle is a number from a process-wide counter, not a JNI reference as in
        /// Xamarin.Android, so no Java object stands behind it.
        /// </summary>
        static long nextHandle;
        IntPtr handle = new IntPtr(System.Threading.Interlocked.Increment(ref nextHandle));

        // Non-zero while the peer is alive, zero once disposed, as a Java peer's handle is.
        public IntPtr Handle => handle;

        public void Dispose()
        {
            if (handle == IntPtr.Zero) return;
            Dispose(true);
            handle = IntPtr.Zero;
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public partial class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
    }

    public partial class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public partial class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) { }
    }

    public partial class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public partial class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }

    public partial class SecurityException : RuntimeException
    {
        public SecurityException(string message) : base(message) { }
    }

    // Thrown when a method the app calls does not exist at the device's API level.
    public partial class NoSuchMethodError : Throwable
    {
        public NoSuchMethodError(string message) : base(message) { }
    }

    public partial class Thread : Object
    {
        readonly Action run;
        System.Threading.Thread thread;

        public Thread(Action runHandler) { run = runHandler; }

        // Runs the body on a new thread; the device the starter runs on flows with it.
        public void Start()
        {
            // A second Start throws IllegalStateException here, whereas Java throws
            // IllegalThreadStateException.
            if (thread != null) throw new IllegalStateException("Thread already started");
            // The thread is always a background thread, while a Java thread takes the daemon
            // status of the thread that creates it.
            thread = new System.Threading.Thread(() => run?.Invoke()) { IsBackground = true };
            thread.Start();
        }
    }

    // java.lang.System, as Xamarin.Android names it.
    public sealed partial class JavaSystem : Object
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public static partial class Math
    {
        public static int Min(int a, int b) => System.Math.Min(a, b);
    }
}

namespace Java.Util
{
    public sealed partial class UUID : Java.Lang.Object, IEquatable<UUID>
    {
        readonly Guid value;

        UUID(Guid value) { this.value = value; }

        public static UUID FromString(string name)
        {
            // Null gives ArgumentNullException and a malformed string gives
            // System.ArgumentException here, where Java throws NullPointerException and
            // IllegalArgumentException; surrounding whitespace is also trimmed, which Java does
            // not do.
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (!Guid.TryParseExact(name.Trim(), "D", out var g))
                throw new ArgumentException("Invalid UUID string: " + name);
            return new UUID(g);
        }

        public bool Equals(UUID other) => other is not null && other.value == value;
        public override bool Equals(object obj) => Equals(obj as UUID);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString("D");
        public static bool operator ==(UUID a, UUID b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(UUID a, UUID b) => !(a == b);
    }

    public sealed partial class Locale : Java.Lang.Object
    {
        public string Language { get; }
        public string Country { get; }

        public Locale(string language, string country = "")
        {
            Language = (language ?? "").ToLowerInvariant();
            Country = (country ?? "").ToUpperInvariant();
        }

        // The device's locale (Android.Host.Device.Locale), as the JVM of that device sees it.
        public static Locale Default
        {
            get => Android.Host.Device.Current.Locale;
            set => Android.Host.Device.Current.Locale = value;
        }

        public static Locale FromCulture(CultureInfo culture)
        {
            var parts = (culture?.Name ?? "").Split('-');
            return new Locale(parts[0], parts.Length > 1 ? parts[parts.Length - 1] : "");
        }

        public override string ToString() => Country.Length > 0 ? Language + "_" + Country : Language;
    }
}

namespace Java.IO
{
    public partial class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }

    public partial class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    // An open file as the framework hands it out (asset descriptors); Path says which file.
    public sealed partial class FileDescriptor : Java.Lang.Object
    {
        internal FileDescriptor(string path) { Path = path; }
        internal string Path { get; }
    }

    public partial class File : Java.Lang.Object
    {
        public File(string pathname) { Path = Normalize(pathname); }
        public File(string parent, string child) : this(parent == null ? child : System.IO.Path.Combine(parent, child)) { }
        public File(File parent, string child) : this(parent?.Path, child) { }

        static string Normalize(string p)
        {
            if (p == null) throw new ArgumentNullException("pathname");
            // Only trailing slashes are removed; java.io.File also collapses repeated separators,
            // for example "a//b" to "a/b".
            return p.Length > 1 ? p.TrimEnd('/') : p;
        }

        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Parent => System.IO.Path.GetDirectoryName(Path) is string d && d.Length > 0 ? d : null;
        public File ParentFile => Parent == null ? null : new File(Parent);
        public bool IsDirectory => System.IO.Directory.Exists(Path);
        public bool IsFile => System.IO.File.Exists(Path);

        public bool Exists() => IsFile || IsDirectory;

        public bool Mkdirs()
        {
            if (Exists()) return false;
            try { System.IO.Directory.CreateDirectory(Path); return true; } catch { return false; }
        }

        // Like java.io.File.delete: a file, or an empty directory.
        public bool Delete()
        {
            try
            {
                if (IsFile) { System.IO.File.Delete(Path); return true; }
                if (IsDirectory && System.IO.Directory.GetFileSystemEntries(Path).Length == 0) { System.IO.Directory.Delete(Path); return true; }
            }
            catch { }
            return false;
        }

        public override string ToString() => Path;
    }
}
