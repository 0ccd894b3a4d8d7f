/*
 * Renders one glyph from an icon font into a square PNG byte array, and measures how tall text
 * becomes when wrapped to a given width. Both use the application context captured at
 * construction. FontToByteArray builds a FontDrawable, paints it onto a new bitmap through
 * BitmapFromDrawable and compresses the result into a memory stream. MeasureTextSize lays out a
 * throwaway TextView whose typeface comes from SetupTextTypeface, which reuses the typeface stored
 * in two fields when the same family is asked for again.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Java.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using EvleNia.android;

[assembly: Xamarin.Forms.Dependency(typeof(FontConvertor))]
namespace EvleNia.android
{
    public class FontConvertor : IFontConvertor
    {
        private Context _Context;
        private Typeface textTypeface;
        private string textTypefaceName;
        public FontConvertor()
        {
            _Context = Platform.AppContext;
        }
        public byte[] FontToByteArray(TrueType trueType, string fontIcon, Xamarin.Forms.Color color, int size = 32)
        {
            using (var stream = new System.IO.MemoryStream())
            {
                // The FontAwesome value selects one pool font family name, and every other
                // TrueType value selects a second one.
                var drawable = new FontDrawable(_Context, fontIcon, size, color, trueType == TrueType.FontAwesome ? Strings.StringPool.GetString19() : Strings.StringPool.GetString16());
                // The bitmap is disposed right after compression because only the encoded bytes
                // are returned.
                using (var bitmap = BitmapFromDrawable(drawable, size, size))
                    bitmap.Compress(Android.Graphics.Bitmap.CompressFormat.Png, 100, stream);
                return stream.ToArray();
            }
        }
        private Bitmap BitmapFromDrawable(Drawable drawable, int width, int height)
        {
            // ARGB_8888 keeps an alpha channel, so the area around the glyph stays transparent.
            // The caller owns the returned bitmap.
            var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            using (var canvas = new Canvas(bitmap))
            {
                // The bounds must be set before Draw so the drawable fills the whole
                // width-by-height canvas.
                drawable.SetBounds(0, 0, width, height);
                drawable.Draw(canvas);
            }
            return bitmap;
        }

        public double MeasureTextSize(string text, double width, double fontSize, string fontName = null)
        {
            var textView = new TextView(_Context);
            textView.SetText(text, TextView.BufferType.Normal);
            textView.Typeface = SetupTextTypeface(fontName);
            // Px makes fontSize a raw pixel size that is not scaled by the user's text-size
            // setting.
            textView.SetTextSize(Android.Util.ComplexUnitType.Px, (float)fontSize);
            // AtMost makes the text wrap at width, and Unspecified lets the height grow freely, so
            // MeasuredHeight is the wrapped height in pixels.
            int spec = Android.Views.View.MeasureSpec.MakeMeasureSpec((int)width, MeasureSpecMode.AtMost);
            int specHeight = Android.Views.View.MeasureSpec.MakeMeasureSpec(0, MeasureSpecMode.Unspecified);
            textView.Measure(spec, specHeight);
            return textView.MeasuredHeight;
        }
        Typeface SetupTextTypeface(string fontFamily)
        {
            if (fontFamily == null)
                return Typeface.Default;

            // The typeface of the last font name asked for is cached.
            if (this.textTypeface == null || this.textTypefaceName != fontFamily)
            {
                this.textTypeface = Typeface.Create(fontFamily, TypefaceStyle.Normal);
                this.textTypefaceName = fontFamily;
            }

            return this.textTypeface;
        }
    }
}
