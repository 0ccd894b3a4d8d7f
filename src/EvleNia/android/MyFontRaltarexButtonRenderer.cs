/*
 * Registered for the base Xamarin.Forms Button type, so buttons without a more specific renderer
 * get a typeface loaded from assets under a pooled name and no automatic all-caps. The constructor
 * loads the typeface, OnElementChanged applies it and keeps the native control in tv, and
 * OnElementPropertyChanged reapplies it when the property with a pooled name changes.
 */
using Android.Content;
using EvleNia.android;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System.ComponentModel;
using Android.Graphics;
using button = Xamarin.Forms.Button;
using Strings;
using Android.Widget;

[assembly: ExportRenderer(typeof(button), typeof(MyFontRaltarexButtonRenderer))]
namespace EvleNia.android
{
    public class MyFontRaltarexButtonRenderer : ButtonRenderer
    {
        private TextView tv;
        private Typeface typeFace;

        public MyFontRaltarexButtonRenderer(Context context) : base(context)
        {
            AutoPackage = false;
            typeFace = Typeface.CreateFromAsset(Context.Assets, StringPool.GetString16());//set the Font you created in ASSets folder
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // The tv check skips property changes that arrive before OnElementChanged has stored a
            // native control.
            if (e.PropertyName == StringPool.GetString17() && tv != null) //Check if it is text prop thats being changed and rest Font again
            {
                tv.Typeface = typeFace;
            }
        }
        protected override void OnElementChanged(ElementChangedEventArgs<button> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                tv = Control;
                Control.SetAllCaps(false);
                Control.Typeface = typeFace;//Set the app font
            }
        }
    }
}
