/*
 * Android implementation of ILocalize, registered as a Xamarin.Forms dependency, which sets and
 * reads the thread culture and reports device and Wi-Fi details. GetCurrentCultureInfo reads the
 * Java default locale, swaps one separator string for another and normalizes the result through
 * GetNormalizedCultureInfoPlatformString. If that culture is unknown, it falls back to a
 * language-only culture built from PlatformLocale and GetLanguageTwoPartCultureName, and then to a
 * fixed default. Most getters wrap platform calls in try/catch and return a fixed pool string
 * instead of throwing. Id keeps its first nonblank result in the id field.
 */
using System;
using System.Globalization;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Net.Wifi;
using Android.OS;
using Android.Util;
using Java.Util;
using EvleNia.android;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xml;
using Strings;

[assembly: Dependency(typeof(Localize))]
namespace EvleNia.android
{
    public class Localize : ILocalize
    {
        public void SetLocale(CultureInfo ci)
        {
            // Both cultures are set together so that number and date formatting and resource
            // lookup follow the same culture. Assigning a null culture throws, and the catch then
            // installs the fixed pool culture instead.
            try
            {
                Thread.CurrentThread.CurrentCulture = ci;
                Thread.CurrentThread.CurrentUICulture = ci;
            }
            catch
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo(StringPool.GetString20());
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(StringPool.GetString20());
            }
        }

        public CultureInfo GetCurrentCultureInfo()
        {
            // The default is overwritten before any culture is parsed, so the catch branch below
            // always works on the normalized code.
            string androidCurrentCultureCode = StringPool.GetString21();
            CultureInfo ci = null;
            try
            {
                // Only CultureNotFoundException is caught here. Any other exception from reading
                // the Java locale reaches the caller.
                string javaLocale = Java.Util.Locale.Default.ToString().Replace(StringPool.GetString22(), StringPool.GetString23());
                androidCurrentCultureCode = GetNormalizedCultureInfoPlatformString(javaLocale);
                ci = new CultureInfo(androidCurrentCultureCode);
            }
            catch (CultureNotFoundException)//System.Globalization.CultureNotFoundException
            {
                try
                {
                    // The second attempt keeps only the language part of the normalized code,
                    // after one language code is remapped. If even that culture is unknown, the
                    // fixed pool culture is used.
                    var threePartCulturePlatformString = new PlatformLocale(androidCurrentCultureCode);
                    var twoPartCulturePlatformString = GetLanguageTwoPartCultureName(threePartCulturePlatformString);
                    ci = new CultureInfo(twoPartCulturePlatformString);
                }
                catch (CultureNotFoundException)
                {
                    ci = new CultureInfo(StringPool.GetString21());
                }
            }
            return ci;
        }

        /// <summary>
        /// Returns the lowercase five-character prefix's mapping to one of three target codes.
        /// Otherwise it searches the whole lowercased string for two of those codes, and finally
        /// checks the first two characters. When nothing matches, the input is returned unchanged
        /// with its original casing. Input that is null, empty or shorter than five characters, and
        /// any exception, all give the fixed default.
        /// </summary>
        private string GetNormalizedCultureInfoPlatformString(string androidCulturePlatformString)
        {
            var normalized = androidCulturePlatformString;
            try
            {
                if (!string.IsNullOrEmpty(androidCulturePlatformString) && androidCulturePlatformString.Length >= 5)
                {
                    string cultureSubString = androidCulturePlatformString.ToLower().Substring(0, 5);
                    if (cultureSubString == StringPool.GetString24() || cultureSubString == StringPool.GetString25() || cultureSubString == StringPool.GetString26())
                    {
                        normalized = StringPool.GetString31();
                    }
                    else if (cultureSubString == StringPool.GetString27())
                    {
                        normalized = StringPool.GetString31();
                    }
                    else if (cultureSubString == StringPool.GetString28())
                    {
                        normalized = StringPool.GetString32();
                    }
                    else if (cultureSubString == StringPool.GetString29() || cultureSubString == StringPool.GetString30())
                    {
                        normalized = StringPool.GetString33();
                    }
                    else
                    {
                        // GetString33 is tested before GetString32, so a string containing both
                        // maps to GetString33.
                        if (androidCulturePlatformString.ToLower().Contains(StringPool.GetString33()))
                        {
                            normalized = StringPool.GetString33();
                        }
                        else if (androidCulturePlatformString.ToLower().Contains(StringPool.GetString32()))
                        {
                            normalized = StringPool.GetString32();
                        }
                        else if (androidCulturePlatformString.Substring(0, 2).ToLower() == StringPool.GetString31())
                        {
                            normalized = StringPool.GetString31();
                        }
                    }
                }
                else
                {
                    normalized = StringPool.GetString21();
                }
            }
            catch
            {
                normalized = StringPool.GetString21();
            }
            return normalized;
        }

        /// <summary>
        /// Returns the language code, with one specific code replaced by another. If anything
        /// throws, the result is the same fallback culture name that SetLocale uses.
        /// </summary>
        private string GetLanguageTwoPartCultureName(PlatformLocale culture)
        {
            try
            {
                var targetCulture = culture.LanguageCode;
                if (culture.LanguageCode == StringPool.GetString34())
                {
                    targetCulture = StringPool.GetString35();
                }
                return targetCulture;
            }
            catch
            {
                return StringPool.GetString20();
            }
        }


        public string GetCurrentLocale()
        {
            try
            {
                // Uses the same separator swap as GetCurrentCultureInfo, but it lowercases the
                // result and skips normalization.
                return Java.Util.Locale.Default.ToString().Replace(StringPool.GetString22(), StringPool.GetString23()).ToLower();
            }
            catch
            {
                return StringPool.GetString36();
            }
        }

        /// <summary>
        /// Holds the cached result for Id. An empty or blank value means it is not resolved yet, so
        /// a blank lookup is retried on the next call.
        /// </summary>
        string id = string.Empty;

        public bool Is24HourFormat()
        {
            try
            {
                // Follows the device's 12/24-hour clock setting, and reports false if the query
                // throws.
                return Android.Text.Format.DateFormat.Is24HourFormat(Android.App.Application.Context);
            }
            catch
            {
                return false;
            }
        }


        public string UniqueID
        {
            // Joins the manufacturer name in hex form with DeviceID. A DeviceID failure still
            // yields a value, because DeviceID falls back to a fixed string.
            get { return Utility.StringToHexString(Build.Manufacturer) + DeviceID; }
        }

        public string ManufacturerID
        {
            get { return Build.Manufacturer; }
        }

        string DeviceID
        {
            get
            {
                try
                {
                    // A null setting value makes ToUpper throw, so a missing value also ends in
                    // the fixed fallback string.
                    return Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, StringPool.GetString37()).ToUpper();
                }
                catch
                {
                    return StringPool.GetString38();
                }
            }
        }

        string SerialNo
        {
            get
            {
                try
                {
                    string serialNumber = Build.GetSerial();
                    long serialNo;
                    // A serial is accepted only if it parses as a positive 64-bit integer.
                    // Surrounding whitespace and invariant thousands separators are allowed, so "
                    // 1,234 " gives 1234 and the original text is returned in upper case. A serial
                    // that does not parse leaves serialNo at 0 and returns the pool string, and an
                    // exception returns null.
                    Int64.TryParse(serialNumber, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out serialNo);
                    if (serialNo > 0)
                        return serialNumber.ToUpper();
                    else
                        return StringPool.GetString39();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public string AppVersion
        {
            get
            {
                Context context = Android.App.Application.Context;
                // Nothing here is caught, so a lookup failure reaches the caller. Flags 0 request
                // only the basic package info.
                return context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
            }
        }

        public string ConnectedSSID
        {
            get
            {
                try
                {
                    return StandardConnectedSSIDGetter();
                }
                catch
                {
                    return StringPool.GetString39();
                }
            }
        }

        public string ConnectedMacAddress
        {
            get
            {
                try
                {
                    WifiManager manager = (WifiManager)Android.App.Application.Context.GetSystemService(StringPool.GetString40());
                    // A null BSSID makes ToUpper throw, so it returns the same pool string as any
                    // other failure.
                    return manager.ConnectionInfo.BSSID.ToUpper();
                }
                catch
                {
                    return StringPool.GetString39();
                }
            }
        }

        public string ConnectedGateway
        {
            get
            {
                try
                {
                    return GatewayGetter();
                }
                catch
                {
                    return StringPool.GetString41();
                }
            }
        }

        private string GatewayGetter()
        {
            WifiManager wifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(StringPool.GetString40());
            var wfmi = wifiManager.ConnectionInfo;
            // DhcpInfo.Gateway holds the first address octet in its lowest byte, so the bytes are
            // printed from low to high. For example, 0x0101A8C0 yields 192, 168, 1 and 1 in that
            // order, joined by the pool separator.
            int ip = wifiManager.DhcpInfo.Gateway;
            // The & 0xff mask removes the sign bits that an arithmetic shift copies in when the
            // gateway's top byte is 128 or higher.
            int p1 = (ip >> 24) & 0xff;
            int p2 = (ip >> 16) & 0xff;
            int p3 = (ip >> 8) & 0xff;
            int p4 = ip & 0xff;
            return p4 + StringPool.GetString42() + p3 + StringPool.GetString42() + p2 + StringPool.GetString42() + p1;
        }



        private string StandardConnectedSSIDGetter()
        {
            string SSID = StringPool.GetString39();
            try
            {
                ConnectivityManager connManager = (ConnectivityManager)Android.App.Application.Context.GetSystemService(StringPool.GetString43());
                if (connManager != null)
                {
                    // From API 23 onward the SSID is read from the active network's ExtraInfo. On
                    // older versions it is read from WifiManager, and only when the Wi-Fi network
                    // reports it is connected.
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
                    {
                        var network = connManager.ActiveNetwork;
                        var networkInfo = connManager.ActiveNetworkInfo;
                        // Only a Wi-Fi network's ExtraInfo is its SSID; mobile data's is the
                        // access point name.
                        if (networkInfo.Type != ConnectivityType.Wifi) return SSID;

                        // Two pool strings are removed from ExtraInfo here, while the older path
                        // below strips only the second of them.
                        return networkInfo.ExtraInfo.Replace(StringPool.GetString44(), StringPool.GetString39()).Replace(StringPool.GetString45(), StringPool.GetString39());
                    }
                    var wifiNetwork = connManager.GetNetworkInfo(ConnectivityType.Wifi);
                    if (wifiNetwork.IsConnected)
                    {
                        WifiManager wifiManager = (WifiManager)Android.App.Application.Context.GetSystemService(StringPool.GetString40());
                        var wfmi = wifiManager.ConnectionInfo;
                        int ip = wifiManager.DhcpInfo.Gateway;
                        SSID = wfmi.SSID.Replace(StringPool.GetString45(), StringPool.GetString39());
                    }
                }
            }
            catch (Exception)
            {
                //do nothing
            }
            return SSID;
        }

        public string Id
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(id))
                    return id;

                // The device serial is tried first. If it is blank or equals one of two pool
                // values, the Settings.Secure value under the same key as DeviceID is used
                // instead, without upper-casing.
                id = Build.Serial;

                if (string.IsNullOrWhiteSpace(id) || id == StringPool.GetString46() || id == StringPool.GetString47())
                {
                    try
                    {
                        var context = Android.App.Application.Context;
                        id = Android.Provider.Settings.Secure.GetString(context.ContentResolver, StringPool.GetString37());
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup is only logged, so id keeps the rejected serial value
                        // and the caller receives that.
                        Log.Warn(StringPool.GetString48(), StringPool.GetString49() + ex.ToString());
                    }
                }

                return id;
            }
        }

        /// <summary>
        /// Splits a locale string into language and locale codes after the same separator swap. It
        /// starts from pool defaults, and an exception keeps whatever was assigned before it.
        /// PlatformString stays null for empty input, so ToString then returns null.
        /// </summary>
        private class PlatformLocale
        {
            public PlatformLocale(string androidPlatformCulture)
            {
                LanguageCode = StringPool.GetString21();
                LocaleCode = StringPool.GetString144();
                try
                {
                    if (!string.IsNullOrEmpty(androidPlatformCulture))
                    {
                        PlatformString = androidPlatformCulture.Replace(StringPool.GetString22(), StringPool.GetString23());
                        var dashIndex = PlatformString.IndexOf(StringPool.GetString23(), StringComparison.Ordinal);
                        // A separator at index 0 or no separator at all makes the whole string the
                        // language code. Otherwise only the first two dash-separated parts are
                        // kept, and any third part is dropped.
                        if (dashIndex > 0)
                        {
                            var parts = PlatformString.Split('-');
                            LanguageCode = parts[0];
                            LocaleCode = parts[1];
                        }
                        else
                        {
                            LanguageCode = PlatformString;
                            LocaleCode = StringPool.GetString39();
                        }
                    }
                }
                catch { }
            }

            public string PlatformString { get; private set; }
            public string LanguageCode { get; private set; }
            public string LocaleCode { get; private set; }

            public override string ToString()
            {
                return PlatformString;
            }
        }
    }
}
