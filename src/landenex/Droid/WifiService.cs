/*
 * Keeps the device awake and its Wi-Fi active while App.Communicator runs a sync. OnStartCommand
 * makes the service a foreground service with an ongoing notification, then starts a Java thread.
 * RunOnThread on that thread queues a task that takes a partial wake lock, a high-performance
 * Wi-Fi lock and a multicast lock, sets IsStarted and awaits StartSyncMessage. When that await
 * ends, the task's finally block releases the locks, clears IsStarted and removes the
 * notification. Stop, also called from OnDestroy, only asks the communicator to end the sync; the
 * worker does the cleanup.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net.Wifi;
using Android.OS;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms.Platform.Android;

namespace landenex.Droid
{
    [Service(Label = "WifiService"), IntentFilter(new[] { "uno.landenex.obdavio.WifiService" })]
    public class WifiService : Service
    {
        int StartID;
        // The Wi-Fi and multicast locks are set to null on release and recreated on the next run,
        // while the wake lock object is kept and acquired again.
        WifiManager.WifiLock WifiLock { get; set; }
        WifiManager.MulticastLock MulticastLock { get; set; }
        PowerManager.WakeLock wkLock { get; set; }

        // Returning null means no client can bind, so the service is driven only by start
        // commands.
        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        private CancellationTokenSource _cts;
        public bool IsStarted { get; set; }

        // Each start while no sync runs makes a new cancellation source and sync thread; Sticky
        // asks the system to restart the service after it is killed.
        public override StartCommandResult OnStartCommand(Android.Content.Intent intent, StartCommandFlags flags, int startId)
        {
            StartID = startId;

            // A start while a sync runs leaves that run, its locks and its notification alone.
            if (IsStarted) return StartCommandResult.Sticky;

            // Major is the leading part of the OS version, so "8.1" gives 8 and takes this branch.
            if (Xamarin.Essentials.DeviceInfo.Version.Major >= 5)
            {
                StartMyOwnForeground(startId);
            }

            // Each run gets a fresh source, whose token is passed to Task.Run and checked first
            // inside the task.
            _cts = new CancellationTokenSource();
            new Java.Lang.Thread(RunOnThread).Start();


            return StartCommandResult.Sticky;
        }

        // Only signals the sync to end; the locks are released by the worker's finally block once
        // StartSyncMessage returns.
        public void Stop()
        {
            if (IsStarted)
            {
                App.Communicator.StopSyncMessage();
                IsStarted = false;
            }
        }

        public override void OnDestroy()
        {
            Stop();
            base.OnDestroy();
        }

        // The start id doubles as the notification id passed to StartForeground.
        void StartMyOwnForeground(int startId, string IdChannel = "uno.landenex.evlenia")
        {
            try
            {
                var context = Xamarin.Essentials.Platform.AppContext;

                // Tapping the notification opens MainActivity.
                var pendingIntent = PendingIntent.GetActivity(this, 0, new Intent(this, typeof(MainActivity)), PendingIntentFlags.UpdateCurrent);

                var text = $"{landenex.Resources.Strings.SYNCING} ...";

                // Fallback resource id, kept if looking up "app_icon" throws.
                int iconId = 17301651;
                try
                {
                    iconId = global::Xamarin.Forms.Platform.Android.ResourceManager.GetDrawableId(context, "app_icon");
                }
                catch { }

                // Android 8.0 and later require a notification channel, so it is registered before
                // the builder that names it.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
                {
                    NotificationChannel chan = new NotificationChannel(IdChannel,
                    "Sync with OBDAVIO",
                    NotificationImportance.Default);
                    chan.Description = "Only silent";
                    ((NotificationManager)this.GetSystemService(Context.NotificationService)).CreateNotificationChannel(chan);

                    var notificationBuilder = new Notification.Builder(this, IdChannel);

                    var notification = notificationBuilder
                        .SetContentText(text)
                        .SetSmallIcon(iconId)
                        .SetContentIntent(pendingIntent)
                        .SetOngoing(true)
                        .Build();

                    // Enlist this instance of the service as a foreground service
                    StartForeground(startId, notification);
                }
                else
                {
                    var notificationBuilder = new Notification.Builder(this);

                    var notification = notificationBuilder.SetContentText(text)
                            .SetSmallIcon(iconId)
                            .SetContentIntent(pendingIntent)
                            .SetOngoing(true)
                            .Build();

                    StartForeground(startId, notification);
                }
            }
            catch { }
        }

        // The Java thread only queues a thread-pool task and then ends.
        private void RunOnThread()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Checked before any lock is taken, so a cancelled run acquires nothing.
                    _cts.Token.ThrowIfCancellationRequested();

                    PowerManager pm = (PowerManager)GetSystemService(Context.PowerService);

                    if (pm != null)
                    {
                        if (wkLock == null)
                            wkLock = pm.NewWakeLock(WakeLockFlags.Partial, "uno.landenex.obdavio.whyityit");
                        if (wkLock != null)
                            wkLock.Acquire();
                    }

                    WifiManager manager = (WifiManager)GetSystemService(Context.WifiService);

                    if (manager != null)
                    {
                        if (WifiLock == null)
                        {
                            WifiLock = manager.CreateWifiLock(WifiMode.FullHighPerf, "uno.landenex.obdavio.whyityit");
                            WifiLock.Acquire();
                        }
                        else
                            WifiLock.Acquire();

                        if (MulticastLock == null)
                        {
                            MulticastLock = manager.CreateMulticastLock("uno.landenex.obdavio.whyityit");
                            // Not reference-counted: one Release undoes any number of Acquire
                            // calls.
                            MulticastLock.SetReferenceCounted(false);
                            MulticastLock.Acquire();
                        }
                        else
                            MulticastLock.Acquire();
                    }

                    // Set only after the locks are held, and cleared again in the finally block.
                    IsStarted = true;
                    await App.Communicator.StartSyncMessage();
                }
                catch (Android.Accounts.OperationCanceledException)
                {
                }
                finally
                {

                    // The finally block runs whether the sync returns or throws, so the locks are
                    // released after every run that reached the try block.
                    if (MulticastLock != null)
                    {
                        MulticastLock.Release();
                        MulticastLock = null;
                    }

                    if (WifiLock != null)
                    {
                        WifiLock.Release();
                        WifiLock = null;
                    }

                    if (wkLock != null)
                        wkLock.Release();

                    IsStarted = false;

                    // Uses the same version test as OnStartCommand, so the notification added
                    // there is removed here.
                    if (Xamarin.Essentials.DeviceInfo.Version.Major >= 5)
                    {
                        StopForeground(StopForegroundFlags.Remove);
                    }
                }

            }, _cts.Token);
        }
    }
}
