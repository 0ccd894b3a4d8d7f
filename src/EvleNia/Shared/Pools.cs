// Hidden-string pools: only the members the code calls, each a placeholder (its own name, empty
// where the code takes it as "nothing yet", or the host constant it is named after). No real values.
using Android.Bluetooth;

namespace bf
{
    /// <summary>
    /// Three static classes share the name dr, in bf, EvleNia.bf and DataPool. A file that imports
    /// two of these namespaces must qualify dr, or the compiler reports the name as ambiguous.
    /// </summary>
    public static class dr
    {
        /// <summary>
        /// Returns the empty string, so a caller testing it with string.IsNullOrEmpty gets true.
        /// Every other member of this class returns its own name, fixed at compile time by nameof,
        /// so renaming a member also changes the text it returns.
        /// </summary>
        public static string t() => string.Empty;
        public static string BR() => nameof(BR);
        /// <summary>
        /// A and a differ only in case. C# keeps them as separate members, and they return "A" and
        /// "a", which an ordinal comparison treats as different strings; the same holds for each
        /// lower and upper pair below.
        /// </summary>
        public static string A() => nameof(A);
        public static string a() => nameof(a);
        public static string B() => nameof(B);
        public static string b() => nameof(b);
        public static string C() => nameof(C);
        public static string c() => nameof(c);
        public static string D() => nameof(D);
        public static string d() => nameof(d);
        public static string E() => nameof(E);
        public static string e() => nameof(e);
        public static string F() => nameof(F);
        public static string f() => nameof(f);
    }
}

namespace EvleNia.bf
{
    /// <summary>
    /// Unlike the other two dr classes, most members here are properties and are read without
    /// parentheses. Only t() is a method, and it returns the same empty string as EMPTY.
    /// </summary>
    public static class dr
    {
        public static string t() => string.Empty;
        public static string EMPTY => string.Empty;
        /// <summary>
        /// Each of these returns its own property name through nameof, so a rename changes the
        /// value that callers compare against.
        /// </summary>
        public static string SYSTEM => nameof(SYSTEM);
        public static string NAME => nameof(NAME);
        public static string SERVER_ID => nameof(SERVER_ID);
        public static string BRACKET_CLOSE => nameof(BRACKET_CLOSE);
        public static string DISCONNECTED => nameof(DISCONNECTED);
        public static string EvleNia_GUEST => nameof(EvleNia_GUEST);
        public static string ExtractClientName => nameof(ExtractClientName);
        public static string ExtractUserID => nameof(ExtractUserID);
        public static string SIDPattern_Shrt => nameof(SIDPattern_Shrt);
        /// <summary>
        /// These three forward Android's Bluetooth constants rather than their own names. They are,
        /// in order, the intent action that asks the user to make the adapter discoverable, the
        /// broadcast action sent when the adapter's state changes, and the intent extra key under
        /// which a BluetoothDevice is delivered.
        /// </summary>
        public static string ActionRequestDiscoverable => BluetoothAdapter.ActionRequestDiscoverable;
        public static string ActionAdapterStateChanged => BluetoothAdapter.ActionStateChanged;
        public static string ExtraDevice => BluetoothDevice.ExtraDevice;
    }
}

namespace DataPool
{
    /// <summary>
    /// bE and be, like BY and By, are distinct members that differ only in case, and each returns
    /// its own differently cased name.
    /// </summary>
    public static class dr
    {
        public static string t() => string.Empty;
        public static string BR() => nameof(BR);
        public static string bE() => nameof(bE);
        public static string be() => nameof(be);
        public static string bF() => nameof(bF);
        public static string BY() => nameof(BY);
        public static string By() => nameof(By);
    }
}

namespace Strings
{
    /// <summary>
    /// Only these numbers exist, so a call to a number in one of the gaps fails to compile instead
    /// of returning a value. Each member returns its own method name, except one.
    /// </summary>
    public static class StringPool
    {
        public static string GetString16() => nameof(GetString16);
        public static string GetString17() => nameof(GetString17);
        public static string GetString18() => nameof(GetString18);
        public static string GetString19() => nameof(GetString19);
        public static string GetString20() => nameof(GetString20);
        public static string GetString21() => nameof(GetString21);
        public static string GetString22() => nameof(GetString22);
        public static string GetString23() => nameof(GetString23);
        public static string GetString24() => nameof(GetString24);
        public static string GetString25() => nameof(GetString25);
        public static string GetString26() => nameof(GetString26);
        public static string GetString27() => nameof(GetString27);
        public static string GetString28() => nameof(GetString28);
        public static string GetString29() => nameof(GetString29);
        public static string GetString30() => nameof(GetString30);
        public static string GetString31() => nameof(GetString31);
        public static string GetString32() => nameof(GetString32);
        public static string GetString33() => nameof(GetString33);
        public static string GetString34() => nameof(GetString34);
        public static string GetString35() => nameof(GetString35);
        public static string GetString36() => nameof(GetString36);
        public static string GetString37() => nameof(GetString37);
        public static string GetString38() => nameof(GetString38);
        /// <summary>
        /// GetString39 alone in this class returns the empty string instead of its own name.
        /// </summary>
        public static string GetString39() => string.Empty;
        public static string GetString40() => nameof(GetString40);
        public static string GetString41() => nameof(GetString41);
        public static string GetString42() => nameof(GetString42);
        public static string GetString43() => nameof(GetString43);
        public static string GetString44() => nameof(GetString44);
        public static string GetString45() => nameof(GetString45);
        public static string GetString46() => nameof(GetString46);
        public static string GetString47() => nameof(GetString47);
        public static string GetString48() => nameof(GetString48);
        public static string GetString49() => nameof(GetString49);
        public static string GetString144() => nameof(GetString144);
        public static string GetString146() => nameof(GetString146);
        public static string GetString147() => nameof(GetString147);
        public static string GetString149() => nameof(GetString149);
        public static string GetString160() => nameof(GetString160);
        public static string GetString161() => nameof(GetString161);
    }
}

namespace EvleNia.android
{
    // MultiFileSelector's constant holder (not the app's activity); case labels need constants.
    public static class MainActivity
    {
        /// <summary>
        /// All eighteen are const strings equal to their own names. Because the names are distinct,
        /// so are the values, which keeps case labels built from them from colliding; duplicate
        /// labels would not compile.
        /// </summary>
        public const string sFILESELECTED02 = nameof(sFILESELECTED02);
        public const string sFILESELECTED03 = nameof(sFILESELECTED03);
        public const string sFILESELECTED04 = nameof(sFILESELECTED04);
        public const string sFILESELECTED05 = nameof(sFILESELECTED05);
        public const string sFILESELECTED06 = nameof(sFILESELECTED06);
        public const string sFILESELECTED07 = nameof(sFILESELECTED07);
        public const string sFILESELECTED08 = nameof(sFILESELECTED08);
        public const string sFILESELECTED09 = nameof(sFILESELECTED09);
        public const string sFILESELECTED10 = nameof(sFILESELECTED10);
        public const string sFILESELECTED11 = nameof(sFILESELECTED11);
        public const string sFILESELECTED12 = nameof(sFILESELECTED12);
        public const string sFILESELECTED13 = nameof(sFILESELECTED13);
        public const string sFILERESPONSE01 = nameof(sFILERESPONSE01);
        public const string sFILERESPONSE02 = nameof(sFILERESPONSE02);
        public const string sFILERESPONSE03 = nameof(sFILERESPONSE03);
        public const string sFILERESPONSE04 = nameof(sFILERESPONSE04);
        public const string sFILERESPONSE05 = nameof(sFILERESPONSE05);
        public const string sFILRESPONSE06 = nameof(sFILRESPONSE06);
    }
}
