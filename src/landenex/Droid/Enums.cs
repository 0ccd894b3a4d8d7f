namespace landenex.Droid.Enums
{
    // Message names sent through Xamarin.Forms' MessagingCenter by the Android head.
    public enum MessageActions
    {
        OnGlobalLayoutChanged,
    }
}
