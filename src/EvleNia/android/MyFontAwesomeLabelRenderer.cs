/*
 * Gives every EvleNia.FontAwesomeLabel a typeface loaded from the app's assets under a pooled
 * name, with automatic all-caps turned off. The constructor loads the typeface once per renderer,
 * OnElementChanged applies it to the native view and stores that view in tv, and
 * OnElementPropertyChanged reapplies it through tv whenever the property with a pooled name
 * changes.
 */
using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using EvleNia.android;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using label = Xamarin.Forms.Label;
using button = Xamarin.Forms.Button;
using Android.Widget;
using Strings;
[assembly: ExportRenderer(typeof(EvleNia.FontAwesomeLabel), typeof(MyFontAwesomeLabelRenderer))]
namespace EvleNia.android
{
    public class MyFontAwesomeLabelRenderer : LabelRenderer
    {
        private TextView tv;
        private Typeface typeFace;

        public MyFontAwesomeLabelRenderer(Context context) : base(context)
        {
            AutoPackage = false;
            typeFace = Typeface.CreateFromAsset(Context.Assets, StringPool.GetString18());//set the Font you created in ASSets folder
        }
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == StringPool.GetString17() ) //Check if it is text prop thats being changed and rest Font again
            {
                tv.Typeface = typeFace;
            }
        }
        protected override void OnElementChanged(ElementChangedEventArgs<label> e)
        {
            base.OnElementChanged(e);
            // Setup runs only when the renderer first gets an element; later element swaps keep
            // the control stored here.
            if (e.OldElement == null)
            {
                tv = Control;
                Control.SetAllCaps(false);
                Control.Typeface = typeFace; //Set the app font
            }
        }
    }
}
