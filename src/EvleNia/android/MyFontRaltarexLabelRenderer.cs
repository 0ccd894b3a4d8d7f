/*
 * Registered for the base Xamarin.Forms Label type, so labels without a more specific renderer get
 * a typeface loaded from assets under a pooled name and no automatic all-caps. The constructor
 * loads the typeface once, OnElementChanged applies it and stores the native view in tv, and
 * OnElementPropertyChanged reapplies it when the property with a pooled name changes.
 */
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using EvleNia.android;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using label = Xamarin.Forms.Label;
using button = Xamarin.Forms.Button;
using Strings;
using Android.Widget;
[assembly: ExportRenderer(typeof(label), typeof(MyFontRaltarexLabelRenderer))]
namespace EvleNia.android
{
    public class MyFontRaltarexLabelRenderer : LabelRenderer
    {
        private TextView tv;
        private Typeface typeFace;

        public MyFontRaltarexLabelRenderer(Context context) : base(context)
        {
            AutoPackage = false;
            typeFace = Typeface.CreateFromAsset(Context.Assets, StringPool.GetString16());//set the Font you created in ASSets folder
        }
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Property changes that arrive before a native view is stored are ignored instead of
            // touching tv.
            if (e.PropertyName == StringPool.GetString17() && tv != null) //Check if it is text prop thats being changed and rest Font again
            {
                tv.Typeface = typeFace;
            }
        }
        protected override void OnElementChanged(ElementChangedEventArgs<label> e)
        {
            base.OnElementChanged(e);
            // Runs only for the first element attached to this renderer; swapping to another
            // element keeps the view stored here.
            if (e.OldElement == null)
            {
                tv = Control;
                Control.SetAllCaps(false);
                Control.Typeface = typeFace; //Set the app font
            }
        }
    }
}
