/*
 * Checks ILocalize, IFontConvertor and the app's custom Xamarin.Forms renderers on the simulated
 * phone. xUnit constructs the class anew for each test, so the activity starts and stops around
 * every test. Phone values a test changes go through Set, SetSecure or ServeUnder, each of which
 * records an undo action first. Dispose runs those actions newest first, restoring the phone.
 * Renderers are built by Render with the activity as context, and their Android controls are
 * inspected directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Net;
using Android.Net.Wifi;
using Android.Text;
using Android.Text.Method;
using EvleNia;
using EvleNia.android;
using SkiaSharp;
using Strings;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using AColor = Android.Graphics.Color;
using Device = Android.Host.Device;

namespace landenex.Tests
{
    // Issue 11: Localize, FontConvertor and the Forms renderers, after MainActivity started on the phone.
    public class LocalizeTests : IDisposable
    {
        readonly Device phone = Device.Default;
        readonly landenex.Droid.MainActivity activity;
        /// <summary>
        /// Restore actions are collected in the order the changes were made.
        /// </summary>
        readonly List<Action> undo = new List<Action>();

        public LocalizeTests()
        {
            activity = Launcher.Program.Start(phone, _ => { });
        }

        public void Dispose()
        {
            // Runs in reverse so repeated changes unwind to the original. For example, with Locale
            // set A→B, then B→C, the undo steps restore B and then A.
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            Launcher.Program.Stop(phone, activity, _ => { });
        }

        // Sets a value of the phone for this test only.
        void Set<T>(Func<T> get, Action<T> set, T value)
        {
            // The old value is captured and its undo registered before the new value is applied.
            var before = get();
            undo.Add(() => set(before));
            set(value);
        }

        void SetSecure(string name, string value)
        {
            // TryGetValue separates a missing key from a stored one. The undo either restores the
            // old value or removes a key this test added.
            bool had = phone.SecureSettings.TryGetValue(name, out var before);
            undo.Add(() => { if (had) phone.SecureSettings[name] = before; else phone.SecureSettings.TryRemove(name, out _); });
            phone.SecureSettings[name] = value;
        }

        // Localize asks for its managers by the names its pool holds: the phone's managers answer to those names here.
        void ServeUnder(string name, Func<Device, object> factory)
        {
            // Device.ServiceFactories is static, so the replaced factory applies to every device
            // until the undo runs.
            bool had = Device.ServiceFactories.TryGetValue(name, out var before);
            undo.Add(() => { if (had) Device.ServiceFactories[name] = before; else Device.ServiceFactories.TryRemove(name, out _); });
            Device.ServiceFactories[name] = factory;
        }

        /// <summary>
        /// Platform picks the renderer registered for the element's type and builds it with the
        /// activity as its context.
        /// </summary>
        IVisualElementRenderer Render(VisualElement element) => Platform.CreateRendererWithContext(element, activity);

        [Fact]
        public void CultureFollowsTheDeviceLocaleAndClockSetting()
        {
            // The locale is set before ILocalize is resolved and queried.
            Set(() => phone.Locale, v => phone.Locale = v, new Java.Util.Locale("fr", "FR"));
            var localize = DependencyService.Get<ILocalize>();

            var ci = localize.GetCurrentCultureInfo();
            Assert.Equal("fr", ci.TwoLetterISOLanguageName);
            var culture = CultureInfo.CurrentCulture;
            var uiCulture = CultureInfo.CurrentUICulture;
            // SetLocale changes the current thread's cultures, which the undo list does not cover.
            // They are saved here and restored in finally, even if an assertion fails.
            try
            {
                localize.SetLocale(ci);
                Assert.Equal(ci, CultureInfo.CurrentCulture);
                Assert.Equal(ci, CultureInfo.CurrentUICulture);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                CultureInfo.CurrentUICulture = uiCulture;
            }
            var locale = localize.GetCurrentLocale();
            Assert.StartsWith("fr", locale);
            // The locale string must be entirely lowercase.
            Assert.Equal(locale.ToLowerInvariant(), locale);

            // GetValueOrDefault yields null for a missing key, so undo writes null back rather
            // than removing the key. The plain assignment below is undone by this same entry.
            Set(() => phone.SystemSettings.GetValueOrDefault("time_12_24"), v => phone.SystemSettings["time_12_24"] = v, "24");
            Assert.True(localize.Is24HourFormat());
            phone.SystemSettings["time_12_24"] = "12";
            Assert.False(localize.Is24HourFormat());
        }

        [Fact]
        public void IdentityComesFromBuildSecureSettingsAndPackage()
        {
            Set(() => phone.Manufacturer, v => phone.Manufacturer = v, "Acme");
            Set(() => phone.VersionName, v => phone.VersionName = v, "4.2.1");
            Set(() => phone.SdkInt, v => phone.SdkInt = v, Android.OS.BuildVersionCodes.NMr1);
            // The secure setting is given in lowercase; the expected UniqueID below has it
            // uppercased after the manufacturer's hex string.
            SetSecure(StringPool.GetString37(), "a1b2c3");
            var localize = DependencyService.Get<ILocalize>();

            Assert.Equal("Acme", localize.ManufacturerID);
            Assert.Equal(Utility.StringToHexString("Acme") + "A1B2C3", localize.UniqueID);
            Assert.Equal("4.2.1", localize.AppVersion);
            // Below Android 8 apps still read the serial number.
            Assert.Equal(phone.SerialNumber, localize.Id);
        }

        [Fact]
        public void BlankSerialGivesTheSecureIdAndIsNotCached()
        {
            // A blank serial on an SDK level below Android 8.
            Set(() => phone.SdkInt, v => phone.SdkInt = v, Android.OS.BuildVersionCodes.NMr1);
            Set(() => phone.SerialNumber, v => phone.SerialNumber = v, " ");
            SetSecure(StringPool.GetString37(), "");
            // Constructed directly, not through DependencyService. The two reads of Id then show
            // whether the secure value is read fresh each time.
            var localize = new Localize();

            // Both reads come from the secure setting, so changing it between them changes Id; the
            // value is not cached.
            Assert.Equal("", localize.Id);
            SetSecure(StringPool.GetString37(), "f00d");
            Assert.Equal("f00d", localize.Id);
        }

        [Fact]
        public void WifiInfoComesFromTheJoinedNetwork()
        {
            // The Wi-Fi and connectivity managers are served under the names Localize looks up.
            ServeUnder(StringPool.GetString40(), d => new WifiManager(d));
            ServeUnder(StringPool.GetString43(), d => new ConnectivityManager(d));
            Set(() => phone.WifiConnection, v => phone.WifiConnection = v, new WifiConnection
            {
                Ssid = "HomeNet",
                Bssid = "0a:1b:2c:3d:4e:5f",
                IpAddress = WifiConnection.PackAddress("192.168.4.20"),
                Gateway = WifiConnection.PackAddress("192.168.4.1"),
            });
            var localize = DependencyService.Get<ILocalize>();

            // The BSSID is reported in uppercase.
            Assert.Equal("0A:1B:2C:3D:4E:5F", localize.ConnectedMacAddress);
            Assert.Equal(string.Join(StringPool.GetString42(), "192", "168", "4", "1"), localize.ConnectedGateway);
            Assert.Contains("HomeNet", localize.ConnectedSSID);

            // On mobile data the active network's ExtraInfo is the access point, not an SSID.
            phone.WifiConnection = null;
            // With Wi-Fi cleared, only the mobile APN is present, and it must not be reported as
            // the SSID.
            Set(() => phone.MobileApn, v => phone.MobileApn = v, "carrier.apn");
            Assert.DoesNotContain("carrier.apn", localize.ConnectedSSID);
        }

        [Fact]
        public void UnknownLocaleRunsToTheFallbackCulture()
        {
            // A malformed language and country must still resolve to some culture rather than
            // null.
            Set(() => phone.Locale, v => phone.Locale = v, new Java.Util.Locale("not!a", "LOCALE"));
            var localize = DependencyService.Get<ILocalize>();

            Assert.NotNull(localize.GetCurrentCultureInfo());
        }

        [Fact]
        public void GlyphBecomesASquarePngInItsColour()
        {
            var fonts = DependencyService.Get<IFontConvertor>();

            // A 40-pixel glyph in red.
            var png = fonts.FontToByteArray(TrueType.FontAwesome, "M", Xamarin.Forms.Color.Red, 40);
            using (var bitmap = SKBitmap.Decode(png))
            {
                Assert.Equal(40, bitmap.Width);
                Assert.Equal(40, bitmap.Height);
                // Red pixels exist, and the top-left corner is fully transparent, so the glyph is
                // not drawn on a filled background.
                Assert.Contains(SKColors.Red, bitmap.Pixels);
                Assert.Equal(0, bitmap.GetPixel(0, 0).Alpha);
            }

            var text = "the quick brown fox jumps over the lazy dog";
            // At 4000 wide the text fits on one line. At 120 wide it wraps, so its height must be
            // at least three times as great.
            double oneLine = fonts.MeasureTextSize(text, 4000, 20);
            Assert.True(oneLine > 0);
            Assert.True(fonts.MeasureTextSize(text, 120, 20) >= 3 * oneLine);
        }

        [Fact]
        public void TextIsMeasuredInTheFontAskedFor()
        {
            // Twelve words of ten i's separated by spaces: 12 × 11 = 132 characters, 131 after
            // Trim.
            var text = string.Concat(Enumerable.Repeat("iiiiiiiiii ", 12)).Trim();
            double mono = new FontConvertor().MeasureTextSize(text, 300, 20, "monospace");
            double serif = new FontConvertor().MeasureTextSize(text, 300, 20, "serif");
            Assert.NotEqual(mono, serif);

            // Measuring in serif first must not change a later monospace result on the same
            // instance, so no font carries over between calls.
            var fonts = new FontConvertor();
            fonts.MeasureTextSize(text, 300, 20, "serif");
            Assert.Equal(mono, fonts.MeasureTextSize(text, 300, 20, "monospace"));
        }

        [Fact]
        public void FontRenderersSetTheAssetTypefaceWithoutCaps()
        {
            // Standard labels and buttons get an asset typeface and lose all-caps.
            var label = new Label { Text = "abc" };
            var text = Assert.IsType<MyFontRaltarexLabelRenderer>(Render(label)).Control;
            Assert.NotNull(text.Typeface.AssetPath);
            Assert.False(text.IsAllCaps);

            var button = Assert.IsType<MyFontRaltarexButtonRenderer>(Render(new Xamarin.Forms.Button { Text = "ok" })).Control;
            Assert.NotNull(button.Typeface.AssetPath);
            Assert.False(button.IsAllCaps);

            // The FontAwesome renderers draw their own elements, in the other font.
            var icon = Assert.IsType<MyFontAwesomeLabelRenderer>(Render(new FontAwesomeLabel { Text = "x" })).Control;
            Assert.NotEqual(text.Typeface.AssetPath, icon.Typeface.AssetPath);
            var iconButton = Assert.IsType<MyFontAwesomeButtonRenderer>(Render(new FontAwesomeButton { Text = "x" })).Control;
            Assert.NotEqual(button.Typeface.AssetPath, iconButton.Typeface.AssetPath);
            Assert.False(iconButton.IsAllCaps);

            // Changing the element's text updates the control and leaves its typeface set.
            label.Text = "abcd";
            Assert.Equal("abcd", text.Text);
            Assert.NotNull(text.Typeface.AssetPath);
        }

        [Fact]
        public void CustomRenderersConfigureTheirControls()
        {
            // Lines fixes both the minimum and the maximum line count.
            var lines = ((LabelRenderer)Render(new CustomMultiLineLabel { Lines = 3 })).Control;
            Assert.Equal(3, lines.MaxLines);
            Assert.Equal(3, lines.MinLines);

            // CustomFontSize is in sp, so the pixel size is size × ScaledDensity; 18 gives 18 ×
            // sp.
            float sp = phone.DisplayMetrics.ScaledDensity;
            var picker = new CustomPicker { CustomFontSize = 18 };
            var pickerRenderer = (PickerRenderer)Render(picker);
            var pickerText = pickerRenderer.Control;
            Assert.Equal(18 * sp, pickerText.TextSize);
            picker.CustomFontSize = 24;
            Assert.Equal(24 * sp, pickerText.TextSize);
            // Detaching the element leaves the last size on the control.
            pickerRenderer.SetElement(null);
            Assert.Equal(24 * sp, pickerText.TextSize);

            var editor = ((EditorRenderer)Render(new CustomEditor { CustomFontSize = 16 })).Control;
            Assert.Equal(16 * sp, editor.TextSize);
            // Shifting right by 24 leaves the alpha byte; 0 means the editor's fill is fully
            // transparent.
            Assert.Equal(0, ((GradientDrawable)editor.Background).FillColor >> 24);

            var numeric = ((EditorRenderer)Render(new CustomNumericEditor { CustomFontSize = 15 })).Control;
            Assert.Equal(15 * sp, numeric.TextSize);
            // The numeric editor's keyboard action moves focus to the next field.
            Assert.Equal(Android.Views.InputMethods.ImeAction.Next, numeric.ImeOptions);

            var entryRenderer = Render(new Entry());
            Assert.IsType<MyCustomEntryRenderer>(entryRenderer);
            var entry = ((EntryRenderer)entryRenderer).Control;
            // Entries turn off suggestions and get a left padding of 5.
            Assert.Equal(InputTypes.TextFlagNoSuggestions, entry.InputType);
            Assert.Equal(5, entry.PaddingLeft);

            // Sliders are widened by 25 percent.
            Assert.Equal(1.25f, ((SliderRenderer)Render(new Slider())).Control.ScaleX);

            // An empty Uri loads nothing and keeps network loads and file access blocked, with
            // caching off.
            var web = ((WebViewRenderer)Render(new CustomWebView { Uri = "" })).Control;
            Assert.Null(web.Url);
            Assert.True(web.Settings.JavaScriptEnabled);
            Assert.True(web.Settings.BlockNetworkLoads);
            Assert.False(web.Settings.AllowFileAccess);
            Assert.Equal(Android.Webkit.CacheModes.NoCache, web.Settings.CacheMode);
            // A document goes through the viewer, which is loaded from the network.
            var viewer = ((WebViewRenderer)Render(new CustomWebView { Uri = bf.dr.D() })).Control;
            // Given the pool value, the view loads a page and allows network loads.
            Assert.NotNull(viewer.Url);
            Assert.False(viewer.Settings.BlockNetworkLoads);

            var list = new Android.Widget.ListView(activity);
            // Building a cell with the list as parent makes the list's selector and cache colour
            // hint transparent.
            CellFactory.GetCell(new ViewCell { View = new Label() }, null, list, activity, null);
            Assert.Equal(Android.Resource.Color.Transparent, list.SelectorResource);
            Assert.Equal(AColor.Transparent, list.CacheColorHint);
        }

        [Fact]
        public void SwitchColoursFollowItsStateAndTheTheme()
        {
            var toggle = new Xamarin.Forms.Switch();
            var control = ((SwitchRenderer)Render(toggle)).Control;
            // The thumb colour is applied through a blend-mode filter and follows the theme, faint
            // when unchecked.
            Assert.Equal((int)Theme.EvleNia.SandDuneFaint.ToAndroid(), BlendModeColorFilterOf(control.ThumbDrawable).Color);

            control.Checked = true;
            Assert.True(toggle.IsToggled);
            Assert.Equal((int)Theme.EvleNia.SandDuneDarker.ToAndroid(), BlendModeColorFilterOf(control.ThumbDrawable).Color);
            // Checked, the thumb turns darker and the track takes that colour with its luminosity
            // lowered by 0.25.
            Assert.Equal((int?)Theme.EvleNia.SandDuneDarker.AddLuminosity(-0.25).ToAndroid(), control.TrackDrawable.TintColor);

            // A renderer disposed before it has a control ends quietly.
            new MyCustomSwitchRenderer(activity).Dispose();
        }

        /// <summary>
        /// Asserts that the drawable's filter is a BlendModeColorFilter and returns it.
        /// </summary>
        static Android.Graphics.BlendModeColorFilter BlendModeColorFilterOf(Drawable drawable) =>
            Assert.IsType<Android.Graphics.BlendModeColorFilter>(drawable.ColorFilter);

        [Fact]
        public void UnderlineFilterFollowsTheApiLevel()
        {
            // On Q (API 29) the entry's underline uses a BlendModeColorFilter, on P (API 28) a
            // PorterDuffColorFilter. The later SdkInt assignment is undone by this Set.
            Set(() => phone.SdkInt, v => phone.SdkInt = v, Android.OS.BuildVersionCodes.Q);
            var entry = ((EntryRenderer)Render(new Entry())).Control;
            Assert.IsType<Android.Graphics.BlendModeColorFilter>(entry.Background.ColorFilter);

            phone.SdkInt = Android.OS.BuildVersionCodes.P;
            entry = ((EntryRenderer)Render(new Entry())).Control;
            Assert.IsType<Android.Graphics.PorterDuffColorFilter>(entry.Background.ColorFilter);
        }

        [Fact]
        public void LabelButtonAndNumericEntryHaveTheirOwnRenderers()
        {
            var labelRenderer = Assert.IsType<MyCustomLabelRenderer>(Render(new CustomLabel()));
            // A label's text view has no background of its own; one given to it is made transparent when the renderer takes the next label.
            labelRenderer.Control.Background = new ColorDrawable(AColor.White);
            // Taking the next element is what clears the white background set just before.
            labelRenderer.SetElement(new CustomLabel());
            Assert.Equal((int)AColor.Transparent, BlendModeColorFilterOf(labelRenderer.Control.Background).Color);

            var button = Assert.IsType<MyCustomButtonRenderer>(Render(new CustomButton())).Control;
            // Custom buttons get a transparent colour background and keep the case of their text.
            Assert.Equal(AColor.Transparent, Assert.IsType<ColorDrawable>(button.Background).Color);
            Assert.False(button.IsAllCaps);

            var entry = Assert.IsType<MyCustomNumericEntryRenderer>(Render(new CustomNumericEntry())).Control;
            // Numeric entries accept input only through a DigitsKeyListener.
            Assert.IsType<DigitsKeyListener>(entry.KeyListener);
        }

        [Fact]
        public void NumericEditorKeepsItsDigitFilter()
        {
            var numeric = ((EditorRenderer)Render(new CustomNumericEditor())).Control;
            var digits = Assert.IsType<DigitsKeyListener>(numeric.KeyListener);
            // The accepted characters are hidden: the editor filters as a listener of them does.
            Assert.Equal(DigitsKeyListener.GetInstance(bf.dr.b()).Filter("0123456789.,-b"), digits.Filter("0123456789.,-b"));
        }
    }
}
