/*
 * Watches the activity's window for layout passes and reports changes in the soft keyboard's
 * full-screen mode through Xamarin.Forms MessagingCenter. After StartListening registers the
 * listener on the decor view's tree observer, every layout pass calls OnGlobalLayout, which
 * compares the input method manager's full-screen flag with the last stored value.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;

namespace landenex.Droid
{
    public class GlobalLayoutListener : Java.Lang.Object, ViewTreeObserver.IOnGlobalLayoutListener
    {
        InputMethodManager _inputManager;
        bool isFullScreen { get; set; }
        Activity activity;

        public GlobalLayoutListener(Activity _activity)
        {
            activity = _activity;
        }
        public void StartListening()
        {
            activity.Window.DecorView.ViewTreeObserver.AddOnGlobalLayoutListener(this);
        }

        public void OnGlobalLayout()
        {
            try
            {
                // The manager is fetched on first use, and fetched again if the wrapper's Java
                // handle has been released.
                if (_inputManager == null || _inputManager.Handle == IntPtr.Zero)
                    _inputManager = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);

                // isFullScreen starts false, so the first message is sent the first time
                // full-screen mode is seen true.
                if (isFullScreen != _inputManager.IsFullscreenMode)
                {
                    isFullScreen = _inputManager.IsFullscreenMode;

                    // Subscribers get the message name with 1 for full-screen and 0 otherwise; a
                    // message goes out only when the mode flips.
                    Xamarin.Forms.MessagingCenter.Send(Xamarin.Forms.Application.Current,
                                                        $"{landenex.Droid.Enums.MessageActions.OnGlobalLayoutChanged}",
                                                        (isFullScreen ? 1 : 0));
                }
            }
            catch (Exception)
            {
            }

        }

    }
}
