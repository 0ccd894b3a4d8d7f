/*
 * Hosts the Xamarin.Forms app as the Android launcher activity and supplies the platform services
 * that the shared App uses through INative, IPushNotification and IWifiService. OnCreate sets the
 * theme and window chrome first. OnLoadGeneral then initializes the plugin libraries, registers
 * this activity with App, measures the screen, creates the wake lock and starts the proximity
 * sensor, all before the App is loaded. Lifecycle callbacks, key and touch dispatch, sensor
 * readings and results of started settings activities are turned into Messenger messages for the
 * shared code. The wake lock, the Wi-Fi service flag and the sensor registration live in fields
 * and are torn down in OnDestroy.
 */
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Hardware;
using Android.Locations;
using Android.Net;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.App;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EvleNia;
using EvleNia.android;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Xml;

namespace landenex.Droid
{
    /// <summary>
    /// Runs as a single-top, landscape-locked launcher activity. The leanback launcher category
    /// lets it appear on TV home screens, and the splashscreen theme shown at launch is replaced by
    /// MainTheme in OnCreate.
    /// </summary>
    [Activity(Label = "TCS", Icon = "@mipmap/icon", Name = "uno.landenex.tcs.MainActivity", Theme = "@style/splashscreen", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ResizeableActivity = false, ScreenOrientation = ScreenOrientation.Landscape)]
    [IntentFilter(new[] { global::Android.Content.Intent.ActionMain }, AutoVerify = true, Categories = new[] {
        global::Android.Content.Intent.CategoryLauncher,
    global::Android.Content.Intent.CategoryLeanbackLauncher })]
    public class MainActivity : FormsAppCompatActivity, INative, IPushNotification, IWifiService
    {
        // Only tracks the started flag and receives Stop(). The service launched from
        // MyWifiServiceIntent is instantiated by Android itself, so it is a different object from
        // this one.
        WifiService MyWifiService = new WifiService();
        Intent MyWifiServiceIntent;

        PowerManager mPowerManager;
        // Created in OnLoadGeneral but acquired only through RequestWakeLock; OnDestroy releases
        // it if it is still held.
        PowerManager.WakeLock mPowerManagerWakeLock;

        // Also used as the wake lock's tag.
        private static readonly string TAG = "MainActivity";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Forms reads these layout resources while base.OnCreate and LoadApplication build the
            // tab bar and toolbar, so they must be set first.
            FormsAppCompatActivity.TabLayoutResource = Resource.Layout.Tabbar;
            FormsAppCompatActivity.ToolbarResource = Resource.Layout.Toolbar;
            // Window features can only be requested before content is added, which is why this
            // call and the theme switch come before base.OnCreate.
            Window.RequestFeature(WindowFeatures.ActionBar);
            SetTheme(Resource.Style.MainTheme);

            UIConfig();

            base.OnCreate(savedInstanceState);

            // Must run before LoadApplication, because it calls Forms.Init and registers this
            // activity as the platform services that App relies on.
            OnLoadGeneral(savedInstanceState);
          
            LoadApplication(new App(CLIENT_TYPE.VEHICLE, true));
        }

        // Static, so it outlives this instance; it is set to true as soon as OnLoadGeneral starts.
        public static bool IsLaunch = false;
        // Gates the body of PlayServices.
        static bool falseflag = false;

        void OnLoadGeneral(Bundle savedInstanceState)
        {
            var s = Xamarin.Essentials.Platform.AppContext;
            var s2 = Xamarin.Essentials.Platform.CurrentActivity;

            IsLaunch = true;
            if (Intent.Extras != null)
            {
                foreach (var key in Intent.Extras.KeySet())
                {
                    var value = Intent.Extras.GetString(key);
                }
            }

            // Popup and Essentials are initialized before Forms. The App init calls come after
            // Forms.Init, so the shared code receives this activity as its push, Wi-Fi and native
            // implementation.
            Rg.Plugins.Popup.Popup.Init(this);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            Xamarin.Forms.Forms.Init(this, savedInstanceState);
            App.IPushNotificationInit(this);
            // The channel has to exist before CreateNotification posts to CHANNEL_ID on Android 8
            // and later.
            CreateNotificationChannel();
            App.IWifiServiceInit(this);
            App.INativeInit(this);
            
            App.HasBluetooth = HasBluetooth;
            App.HasBluetoothLE = HasBluetoothLE;
            App.IsTV = IsTV;
            // Sizes are in density-independent units. For example, a landscape 1920 by 1080 pixel
            // screen at density 2.0 gives a height of 540 and a width of 960.
            UI.CurrentScreenHeight = Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density;
            UI.CurrentScreenWidth = Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density;
            // Counts as a watch only when both sides are 400 or less. A 360 by 360 pixel screen at
            // density 1.0 qualifies; a 400 by 800 screen does not.
            App.IsSmartWatch = UI.CurrentScreenHeight <= 400 && UI.CurrentScreenWidth <= 400;

            if (Build.VERSION.SdkInt < BuildVersionCodes.Lollipop) { UI.IsSupportPDF = false; }

            // Create the WakeLock
            mPowerManager = (PowerManager)GetSystemService(PowerService);
            // A full wake lock keeps both screen and CPU on while held; creating it does not
            // acquire it.
            mPowerManagerWakeLock = mPowerManager.NewWakeLock(WakeLockFlags.Full, TAG);
            // The sensor stays registered for the life of the activity and is unregistered in
            // OnDestroy.
            InitSensor();

            GlobalLayoutListener gl = new GlobalLayoutListener(this);
            gl.StartListening();
        }

        void Platform_ActivityStateChanged(object sender, Xamarin.Essentials.ActivityStateChangedEventArgs e)
        {
            switch (e.State)
            {
                case Xamarin.Essentials.ActivityState.Created: break;
                case Xamarin.Essentials.ActivityState.Started: break;
                case Xamarin.Essentials.ActivityState.Resumed: break;
                case Xamarin.Essentials.ActivityState.Paused: break;
                case Xamarin.Essentials.ActivityState.Stopped: break;
                case Xamarin.Essentials.ActivityState.Destroyed: break;

            }
        }
        
        // Every result code is first mapped to a KEEPALIVE value: Result.Ok becomes
        // ADDED_TO_WHITELIST, and anything else, including Canceled, becomes REJECTED. Most
        // request codes forward that value in a message and return. Only 7075 falls through to the
        // file-selection handling below, and unknown codes are ignored.
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            EvleNia.KEEPALIVE result = resultCode == Result.Ok ? KEEPALIVE.ADDED_TO_WHITELIST : KEEPALIVE.REJECTED;

            switch (requestCode)
            {
                // Reached after DisableBatteryOptimization opens the battery settings prompt with
                // this request code.
                case ActivityRequest.KEEPALIVE: { Messenger.SendMessage(MessageType.RETURN_RESULT, String.Empty, String.Empty, result); return; }
                case 7071: { Messenger.SendMessage(MessageType.BRIGHTNESS_CHANGED, String.Empty, String.Empty, result); return; }
                // Pairs with RequestApplicationDetails, which ShowApplicationSettings starts.
                case ActivityRequest.APPLICATION_DETAILS_SETTINGS: { Messenger.SendMessage(MessageType.APPLICATION_SETTINGS_RESULT, String.Empty, String.Empty, result); return; }
                case 7073: { Messenger.SendMessage(MessageType.MULTIFILE, String.Empty, String.Empty, result); return; }
                case 7075: { break; }

                default: return;
            }

            // A confirmed pick is parsed from the returned intent. An empty list, a parse failure
            // and a cancel each post OnMultiFileRESPONSE with null, so the listener gets a reply
            // in every branch.
            if(result == KEEPALIVE.ADDED_TO_WHITELIST)
            {
                MultiFileSelector fp = new MultiFileSelector();

                try
                {
                    System.Collections.Generic.List<EvleNia.SyncFileInfo> selectedFiles = fp.GetFileSelected(data);
                    if (selectedFiles != null && selectedFiles.Count > 0)
                    {
                        // The list is serialized to JSON, so the message carries a string rather
                        // than the list itself.
                        string response = Xamarin.Forms.Xml.WebService.Object2Json(selectedFiles, true);
                        Messenger.SendMessage(MessageType.OnMultiFileRESPONSE, String.Empty, String.Empty, response);
                        selectedFiles = null; // clearing
                    }
                    else { Messenger.SendMessage(MessageType.OnMultiFileRESPONSE, String.Empty, String.Empty, null); }
                }
                catch (Exception ex)
                {
                    Messenger.SendMessage(MessageType.OnMultiFileRESPONSE, String.Empty, String.Empty, null);
                }
                finally
                {
                    fp = null;
                }
            }
            else
            {
                Messenger.SendMessage(MessageType.OnMultiFileRESPONSE, String.Empty, String.Empty, null);
            }
        }


        // Essentials must see the result so its pending permission requests can complete.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        // When App.CanGoBack is false, the back press is consumed and the activity stays open.
        public override void OnBackPressed()
        {
            if(App.CanGoBack) base.OnBackPressed();
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            return base.OnKeyDown(keyCode, e);
        }

        public override bool OnKeyLongPress([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            return base.OnKeyLongPress(keyCode, e);
        }

        // Key-down events post a KEYUP device message carrying the key name, such as
        // KEYCODE_VOLUME_UP. On key-up, only the back key re-hides the navigation bar. Every event
        // is still passed on to the base dispatcher.
        public override bool DispatchKeyEvent(KeyEvent e)
        {
            switch (e.Action)
            {
                case KeyEventActions.Down: { Messenger.SendMessage(MessageType.KEYUP, ClientCommand.DEVICE_EVENT, "", KeyEvent.KeyCodeToString(e.KeyCode)); break; }
                case KeyEventActions.Up:
                    {
                        string key = KeyEvent.KeyCodeToString(e.KeyCode);
                        if (key == "KEYCODE_BACK") { HideNavigationBar(); }
                        break;
                    }
                default: break;
            }
            return base.DispatchKeyEvent(e);
        }



        protected override void OnPause()
        {
            // The lifecycle messages carry no payload, so listeners tell them apart by message
            // type alone.
            Messenger.SendMessage(MessageType.ON_PAUSE, EvleNia.ClientCommand.DEVICE_EVENT, String.Empty, String.Empty);
            base.OnPause();
        }

        protected override void OnResume()
        {
            // The bars may have been shown while the app was in the background, so they are hidden
            // again on every resume.
            HideNavigationBar();
            Messenger.SendMessage(MessageType.ON_RESUME, EvleNia.ClientCommand.DEVICE_EVENT, String.Empty, String.Empty);
            base.OnResume();
        }

        protected override void OnStop()
        {
            Messenger.SendMessage(MessageType.ON_STOP, EvleNia.ClientCommand.DEVICE_EVENT, String.Empty, String.Empty);
            base.OnStop();
        }

        // Teardown stops the sensor, the listener on App.Communicator.NB.Adapter, the Wi-Fi
        // service and the wake lock, in that order. Any exception is swallowed so base.OnDestroy
        // still runs, but the steps after the failing one are skipped.
        protected override void OnDestroy()
        {
            try
            {                
                StopSensor();

                if (App.Communicator.IsNBStarted)
                {
                    App.Communicator.NB.Adapter.StopListening();
                }

                if (App.WifiService.IsStarted)
                {
                    App.WifiService.Stop();
                }

                if (mPowerManagerWakeLock.IsHeld) mPowerManagerWakeLock.Release();
                Messenger.SendMessage(MessageType.ON_DESTROY, EvleNia.ClientCommand.DEVICE_EVENT, String.Empty, String.Empty);
            }
            catch { }

            base.OnDestroy();
        }

        SensorListener mSensorListener;
        SensorManager mSensorManager;
        Sensor mProximity;

        // Uses the application context rather than the activity. Registration at the UI rate
        // delivers readings to SensorListener until StopSensor runs.
        void InitSensor()
        {
            mSensorManager = (SensorManager)global::Android.App.Application.Context.GetSystemService(SensorService);
            mProximity = mSensorManager.GetDefaultSensor(SensorType.Proximity);

            mSensorListener = new SensorListener();
            mSensorManager.RegisterListener(mSensorListener, mProximity, SensorDelay.Ui);
        }

        // UnregisterListener with only the listener removes it from every sensor it was registered
        // for. Nothing happens if InitSensor never ran.
        void StopSensor()
        {
            if (mSensorListener != null)
            {
                mSensorManager.UnregisterListener(mSensorListener);
            }
        }

        public override void OnWindowFocusChanged(bool hasFocus)
        {
            base.OnWindowFocusChanged(hasFocus);
            // Focus is reported with the KEEPALIVE values: gaining focus maps to
            // ADDED_TO_WHITELIST and losing it maps to REJECTED.
            Messenger.SendMessage(MessageType.WINDOW_FOCUSE_CHANGED, String.Empty, String.Empty, hasFocus ? KEEPALIVE.ADDED_TO_WHITELIST : KEEPALIVE.REJECTED);
        }

        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            // Only the first touch of each gesture posts USER_INTERACTION, with the text Down;
            // moves and lifts pass through without a message.
            if (ev.Action == MotionEventActions.Down)
            {
                Messenger.SendMessage(MessageType.USER_INTERACTION, String.Empty, String.Empty, ev.Action.ToString());
            }
            return base.DispatchTouchEvent(ev);
        }

        // Neither branch clears the other flag. Adding ForceNotFullscreen overrides a Fullscreen
        // flag added earlier.
        public void HideStatusBar(bool IsHide)
        {
            if (IsHide)
            {
                Window.AddFlags(WindowManagerFlags.Fullscreen);
            }
            else
            {
                Window.AddFlags(WindowManagerFlags.ForceNotFullscreen);
            }
        }

        // Called from UIConfig, from OnResume and after the back key is released. Any failure is
        // swallowed, so callers never see it.
        public void HideNavigationBar()
        {
            try
            {
                // From Android 11 the SystemUiVisibility flags are deprecated. Instead the window
                // stops fitting system windows so that content draws under the bars, and its
                // insets controller hides the bars, which a swipe shows only briefly.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.R)
                {
                    this.Window.SetDecorFitsSystemWindows(false);
                    this.Window.InsetsController.Hide(WindowInsets.Type.SystemBars());
                    this.Window.InsetsController.SystemBarsBehavior = (int)WindowInsetsControllerBehavior.ShowTransientBarsBySwipe;
                }
                else
                {
                    // The hiding flags are OR-ed onto the current visibility, so flags set
                    // elsewhere are kept. ImmersiveSticky makes bars revealed by a swipe hide
                    // again on their own.
                    int flag = (int)this.Window.DecorView.SystemUiVisibility;
                    flag |= (int)SystemUiFlags.LayoutStable;
                    flag |= (int)SystemUiFlags.HideNavigation;
                    flag |= (int)SystemUiFlags.Fullscreen;
                    flag |= (int)SystemUiFlags.ImmersiveSticky;
                    flag |= (int)SystemUiFlags.LayoutHideNavigation;
                    flag |= (int)SystemUiFlags.LowProfile;
                    this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)flag;
                }
            }
            catch { }
        }


        // Brings this app's task to the front by matching each task's base activity package
        // against the app's own. If no task matches, nothing happens, and errors are ignored.
        public void BringToFront()
        {
            try
            {
                string packagename = Xamarin.Essentials.Platform.AppContext.PackageName;
                var task = (((ActivityManager)GetSystemService(ActivityService)).AppTasks.FirstOrDefault(s => s.TaskInfo.BaseActivity.PackageName == packagename));
                if (task != null) task.MoveToFront();
            }
            catch { }
        }

        // Queried once in OnLoadGeneral and copied into App; a failing query counts as no
        // Bluetooth.
        bool HasBluetooth
        {
            get
            {
                try
                {
                    return PackageManager.HasSystemFeature(PackageManager.FeatureBluetooth);
                }
                catch
                {
                    return false;
                }
            }
        }

        bool HasBluetoothLE
        {
            get
            {
                try
                {
                    return PackageManager.HasSystemFeature(PackageManager.FeatureBluetoothLe);
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool IsGpsAvailable
        {
            // Reports whether the GPS provider is enabled in settings, not whether a position fix
            // is available.
            get
            {
                bool gpsAvailability = false;
                LocationManager locationManager = (LocationManager)Android.App.Application.Context.GetSystemService(Context.LocationService);
                if (!locationManager.IsProviderEnabled(LocationManager.GpsProvider)) { gpsAvailability = false; }
                else { gpsAvailability = true; }
                return gpsAvailability;
            }
        }

        public void OpenLocationServiceSettings()
        {
            Intent myIntent = new Intent(Settings.ActionLocationSourceSettings);
            // NewTask is needed because the intent is started from the application context, not
            // from an activity.
            myIntent.AddFlags(ActivityFlags.NewTask);
            Android.App.Application.Context.StartActivity(myIntent);
        }

        // Detects a TV by the current UI mode; a null manager or a failed query yields false.
        bool IsTVx
        {
            get
            {
                try
                {
                    UiModeManager uiModeManager = GetSystemService(UiModeService) as UiModeManager;
                    return uiModeManager.CurrentModeType == Android.Content.Res.UiMode.TypeTelevision;

                }
                catch
                {
                    return false;
                }
            }
        }

        // Any one of the three leanback or television features marks the device as a TV.
        // Short-circuiting skips the remaining checks once one matches.
        bool IsTV
        {
            get
            {

                bool ch = false;
                try
                {
                    ch = ch || PackageManager.HasSystemFeature("android.software.leanback");
                    ch = ch || PackageManager.HasSystemFeature("android.hardware.type.television");
                    ch = ch || PackageManager.HasSystemFeature("android.software.leanback_only");
                    return ch;
                }
                catch
                {
                    return false;
                }
            }
        }

        // Requests only on API 23 or later and only when not yet granted. The outcome arrives
        // later through OnRequestPermissionsResult with request code 0.
        void RequestBluetoothPermission()
        {
            try
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    if (CheckSelfPermission(Manifest.Permission.Bluetooth) != Permission.Granted) { RequestPermissions(new String[] { Manifest.Permission.Bluetooth }, 0); return; }
                }
            }
            catch { }
        }

        void RequestBluetoothAdminPermission()
        {
            try
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    if (CheckSelfPermission(Manifest.Permission.BluetoothAdmin) != Permission.Granted) { RequestPermissions(new String[] { Manifest.Permission.BluetoothAdmin }, 0); return; }
                }
            }
            catch (Exception ex)
            {

            }
        }


        // Returns true when the permission is already granted or below API 23, where permissions
        // are granted at install. Otherwise it asks for fine location together with Bluetooth and
        // returns the state checked right after the request, which is read before the user answers
        // the dialog. An exception yields false.
        bool RequestFineLocationPermission()
        {
            try
            {
                if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                {
                    if (CheckSelfPermission(Manifest.Permission.AccessFineLocation) != Permission.Granted)
                    {
                        RequestPermissions(new String[] { Manifest.Permission.AccessFineLocation, Manifest.Permission.Bluetooth }, 0);
                        return CheckSelfPermission(Manifest.Permission.AccessFineLocation) == Permission.Granted;
                    }
                    else return true;
                }
                else return true;
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        // Has no API-level check. It returns the grant state read right after requesting, or false
        // on error.
        bool RequestBluetoothLEPermission()
        {
            try
            {
                if (CheckSelfPermission(Manifest.Permission.Bluetooth) != Permission.Granted) { RequestPermissions(new String[] { Manifest.Permission.Bluetooth }, 0); return CheckSelfPermission(Manifest.Permission.Bluetooth) == Permission.Granted; }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        // TVs and devices below API 23 report true without asking. If the app is already exempt
        // from battery optimization, it returns true. Otherwise it opens the system prompt with
        // requestCode and returns false, and the user's choice later reaches OnActivityResult. An
        // exception counts as success.
        bool DisableBatteryOptimization(CLIENT_TYPE client_type, int requestCode)
        {
            if (IsTV) return true;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                try
                {
                    string packageName = PackageName;
                    if (mPowerManager.IsIgnoringBatteryOptimizations(packageName) == true) return true;
                    else
                    {
                        Intent intent = new Intent();
                        intent.SetAction(Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations);
                        intent.SetData(Android.Net.Uri.Parse("package:" + packageName));
                        StartActivityForResult(intent, requestCode);
                        return false;
                    }
                }
                catch { return true; }
            }
            else { return true; }
        }


        // The settings screen's result returns through OnActivityResult with requestCode; a
        // failure to start it is ignored.
        void RequestApplicationDetails(int requestCode)
        {
            try
            {
                string packageName = PackageName;
                Intent intent = new Intent(Settings.ActionApplicationDetailsSettings, Android.Net.Uri.Parse("package:" + packageName));
                StartActivityForResult(intent, requestCode);
            }
            catch { }
        }


        // Runs before base.OnCreate. It keeps the screen on while this window is visible, colors
        // the bars dark gray from API 21, and hides them.
        void UIConfig()
        {
            this.Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn);

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                this.Window.SetStatusBarColor(Android.Graphics.Color.DarkGray);
                this.Window.SetNavigationBarColor(Android.Graphics.Color.DarkGray);
            }
            HideNavigationBar();
        }


        void ConfigNotification()
        {

        }

        // Overrides brightness for this window only: a value from 0 to 1 sets a level, and a
        // negative value returns to the user's setting. The attributes are copied and reassigned
        // because the window applies changes only on assignment.
        public void SetBrightness(float brightness)
        {
            var attributes = new WindowManagerLayoutParams();
            attributes.CopyFrom(this.Window.Attributes);
            attributes.ScreenBrightness = brightness;
            this.Window.Attributes = attributes;
        }

        public float GetBrightness()
        {
            // Reads the system-wide setting, an integer normally from 0 to 255, so its scale
            // differs from the 0 to 1 value SetBrightness takes. A missing setting throws.
            return Settings.System.GetInt(ContentResolver, Settings.System.ScreenBrightness);
        }

        // From API 26, Build.GetSerial needs phone-state permission and throws without it; any
        // failure returns null.
        string SerialNo
        {
            get
            {
                try
                {
                    string serial = null;

                    if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                    {
                        serial = Build.GetSerial();
                    }
                    else serial = Build.Serial;

                    return serial;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
        }


        internal static readonly string CHANNEL_ID = "60d9c3bb-c85f-4f91-8ad1-f451e9fbd2b7";
        internal static readonly int NOTIFICATION_ID = 100;
        // Guards the reference-counted wake lock, so repeated requests acquire it only once.
        bool WakeLockIsAcquired { get; set; }

        public int SystemBarsAppearance()
        {
            return 0;
        }

        public int SystemBarsBehavior()
        {
            return 0;
        }
        void RequestWakeLock()
        {
            if (!WakeLockIsAcquired)
            {
                try
                {
                    WakeLockIsAcquired = true;
                    mPowerManagerWakeLock.Acquire();
                }
                catch { }
            }
        }

        // Release is skipped while the Wi-Fi service is marked started, which keeps the screen
        // awake for it. The flag then stays true so a later call can still release.
        void ReleaseWakeLock()
        {
            if (WakeLockIsAcquired)
            {
                try
                {
                    if (!MyWifiService.IsStarted)
                    {
                        mPowerManagerWakeLock.Release();
                        WakeLockIsAcquired = false;
                    }
                }
                catch { }
            }
        }
        static void PlayServices()
        {
            // Its body runs only while falseflag is true; the frame layout is created and then
            // discarded.
            if (falseflag)
            {
                try
                {
                    new FitWindowsFrameLayout(Android.App.Application.Context);
                }
                catch (Exception ex) { }
            }
        }

        #region IWifiService Implementation
        bool IWifiService.IsStarted { get => MyWifiService.IsStarted; }

        void IWifiService.Start()
        {
            // The started flag guards both Start and Stop, so repeated calls in the same direction
            // do nothing.
            if (!MyWifiService.IsStarted)
            {
                MyWifiService.IsStarted = true;
                StartForegroundService();
            }
        }
        void IWifiService.Stop()
        {
            if (MyWifiService.IsStarted)
            {
                MyWifiService.IsStarted = false;
                StopForegroundService();
            }
        }

        bool IWifiService.KeepAlive()
        {
            // The result comes from DisableBatteryOptimization. False means the system prompt was
            // opened, and the answer arrives later as a RETURN_RESULT message.
            try { return DisableBatteryOptimization(App.ClientType, ActivityRequest.KEEPALIVE); }
            catch { return false; }
        }


        bool IWifiService.RequestFineLocation()
        {
            try { return RequestFineLocationPermission(); }
            catch { return false; }
        }

        void IWifiService.ShowApplicationSettings()
        {
            try { RequestApplicationDetails(ActivityRequest.APPLICATION_DETAILS_SETTINGS); }
            catch { }
        }

        // Tells callers that no Bluetooth permission step is needed.
        bool IWifiService.IsBluetoothPermissionRequired()
        {
            return false;
        }

        // The intent is built once and reused, so StopForegroundService stops the same service
        // component; failures are swallowed.
        private void StartForegroundService()
        {
            try
            {
                if (MyWifiServiceIntent == null)
                {
                    MyWifiServiceIntent = new Intent(this, typeof(WifiService));
                }
                StartService(MyWifiServiceIntent);
            }
            catch { }
        }

        // Stops the local tracker first, then asks Android to stop the running service.
        private void StopForegroundService()
        {
            try
            {
                MyWifiService.Stop();
                StopService(MyWifiServiceIntent);
            }
            catch { }
        }
        #endregion

        #region PUSH NOTIFICAITON
        // Only ConnectionResult.Success counts. Resolvable and unresolvable errors both return
        // false without showing any dialog.
        public bool IsPlayServicesAvailable()
        {
            try
            {

                int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
                if (resultCode != ConnectionResult.Success)
                {
                    if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    {
                    }
                    else { }
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        // Returns an empty string as the token.
        async Task<string> IPushNotification.GetToken()
        {
            try { await Task.Delay(0); return String.Empty; } catch { return String.Empty; }
        }

        // Completes after a short delay and reports false.
        async Task<bool> IPushNotification.Subscribe(string serial)
        {
            bool ch = false; try { await Task.Delay(1); } catch (Exception e) { } return ch;
        }

        void IPushNotification.RegisterNotification()
        {
        }

        // Channels exist only from API 26. Re-creating an existing channel with the same id does
        // not duplicate it, so this can run on every launch.
        void CreateNotificationChannel()
        {
            try
            {
                if (Build.VERSION.SdkInt < BuildVersionCodes.O)
                {
                    return;
                }

                var channel = new NotificationChannel(CHANNEL_ID, "FCM Notifications", NotificationImportance.Default);
                var notificationManager = (NotificationManager)GetSystemService(Android.Content.Context.NotificationService);
                notificationManager.CreateNotificationChannel(channel);
            }
            catch { }
        }

        // Tapping the notification reopens MainActivity through a PendingIntent with
        // UpdateCurrent; because the activity is single-top, a running instance on top receives it
        // instead of a new one. Every notification uses BADGE_NOTIFICATION_ID, so each one
        // replaces the previous one, and a positive badge sets the count shown.
        void IPushNotification.CreateNotification(string title, string message, int badge, string json_details_data)
        {
            try
            {
                NotificationManager notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
                int pendingIntentId = 0;
                Intent intent = new Intent(this, typeof(MainActivity));

                PendingIntent pendingIntent = PendingIntent.GetActivity(this, pendingIntentId, intent, PendingIntentFlags.UpdateCurrent);


                var notification = new AndroidX.Core.App.NotificationCompat.Builder(this, CHANNEL_ID)
                      .SetContentIntent(pendingIntent)
                      .SetSmallIcon(Resource.Drawable.ic_outline_mark_email_unread_24px)
                      .SetTicker(title)
                      .SetContentTitle(title)
                      .SetContentText(message)
                      .SetAutoCancel(true)
                      .Build();

                if (badge > 0) { notification.Number = badge; }
                notificationManager.Notify(BADGE_NOTIFICATION_ID, notification);

            }
            catch (Exception ex)
            {
            }
        }

        // Cancels the single notification posted under BADGE_NOTIFICATION_ID; a null manager or
        // any other error is swallowed.
        void IPushNotification.ClearBadgeNumber()
        {
            try { NM.Cancel(BADGE_NOTIFICATION_ID); } catch { }
        }

        void IPushNotification.SetBadgeNumber(int badge)
        {
        }

        // One fixed id, shared by CreateNotification and ClearBadgeNumber, so both address the
        // same notification.
        internal const int BADGE_NOTIFICATION_ID = int.MinValue;

        // Looks up the manager from the application context on each access and returns null if the
        // lookup throws.
        NotificationManager NM
        {
            get
            {
                try { return Android.App.Application.Context.GetSystemService(Android.Content.Context.NotificationService) as NotificationManager; }
                catch { return null; }
            }
        }

        // Shows a dialog rather than a toast, and only while the activity is not finishing, since
        // a dialog needs a live activity window.
        void ToastNotification(string message, string title)
        {
            try
            {
                if (this.IsFinishing) { }
                else
                {
                    AlertDialog.Builder alertDialogBuilder = new AlertDialog.Builder(this);
                    alertDialogBuilder.SetMessage(message);
                    alertDialogBuilder.SetTitle(title);
                    AlertDialog alertDialog = alertDialogBuilder.Create();
                    alertDialog.Show();
                }
            }
            catch { }
        }
        #endregion

        // Forwards proximity readings as messages; InitSensor registers it and StopSensor removes
        // it.
        private class SensorListener : Java.Lang.Object, ISensorEventListener
        {
            public void OnAccuracyChanged(Sensor sensor, [GeneratedEnum] SensorStatus accuracy)
            {
            }

            public void OnSensorChanged(SensorEvent e)
            {
                // Values[0] is the distance in centimeters, truncated here, so 4.9 becomes 4. Many
                // sensors report only near or their maximum range.
                int distance = (int)e.Values[0];
                Messenger.SendMessage(MessageType.PROXIMITY_CHANGED, String.Empty, String.Empty, distance.ToString());
            }
        }
    }

}
