// The start: does the Android host's part for MainActivity on the stand-in device, and no more.
using System;
using Android.Host;
using EvleNia;
using landenex;
using landenex.Droid;

namespace Launcher
{
    public static class Program
    {
        public static int Main()
        {
            var activity = Start(Device.Current, Console.WriteLine);
            Console.WriteLine("launcher: running; close standard input to stop");
            while (Console.In.ReadLine() != null) { }
            Stop(Device.Current, activity, Console.WriteLine);
            return 0;
        }

        // OnCreate (which loads the App) -> OnStart -> OnResume, as Android launches the main activity.
        public static MainActivity Start(Device device, Action<string> log)
        {
            Messenger.Received += (type, arg1, arg2, payload) => log($"launcher: message {type}");
            var activity = device.LaunchActivity<MainActivity>();
            log($"launcher: OnCreate done, App loaded as {App.ClientType}");
            log($"launcher: OnStart done, OnResume done ({activity.LifecycleState})");
            return activity;
        }

        // OnPause -> OnStop -> OnDestroy, as Android takes the activity down.
        public static void Stop(Device device, MainActivity activity, Action<string> log)
        {
            device.Pause(activity);
            log("launcher: OnPause done");
            device.Stop(activity);
            log("launcher: OnStop done");
            device.Destroy(activity);
            log("launcher: OnDestroy done");
        }
    }
}
