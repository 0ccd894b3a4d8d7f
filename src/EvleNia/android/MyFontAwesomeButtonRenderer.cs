/*
 * Gives every EvleNia.FontAwesomeButton a typeface loaded from the app's assets under a pooled
 * name and turns off automatic all-caps, so icon text is drawn as given. The typeface is loaded
 * once per renderer in the constructor. OnElementChanged stores the native control in tv, and
 * OnElementPropertyChanged reuses that reference to reapply the typeface whenever the property
 * with a pooled name changes.
 */
using Android.Content;
using EvleNia.android;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System.ComponentModel;
using Android.Graphics;
using Android.Widget;
using Strings;
using button = Xamarin.Forms.Button;

[assembly: ExportRenderer(typeof(EvleNia.FontAwesomeButton), typeof(MyFontAwesomeButtonRenderer))]
namespace EvleNia.android
{
    public class MyFontAwesomeButtonRenderer : ButtonRenderer
    {
        private TextView tv;
        private Typeface typeFace;

        public MyFontAwesomeButtonRenderer(Context context) : base(context)
        {
            AutoPackage = false;
            typeFace = Typeface.CreateFromAsset(Context.Assets, StringPool.GetString18());//set the Font you created in ASSets folder
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == StringPool.GetString17()) //Check if it is text prop thats being changed and rest Font again
            {
                tv.Typeface = typeFace;
            }
        }
        protected override void OnElementChanged(ElementChangedEventArgs<button> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                // tv keeps the native control for later property-change handling; it is refreshed
                // on every element change that has a control.
                tv = Control;
                Control.SetAllCaps(false);
                Control.Typeface = typeFace;//Set the app font
            }
        }
    }
}
