using System;
using System.IO;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms.Platform.Android;

namespace EvleNia
{
    public static class Media
    {
        // none comes first (0) and has no sound; SoundEffect loads the others in this order.
        public enum SoundType
        {
            none = 0,
            alarm,
            ring,
            message,
        }

        // The sound's asset, stored uncompressed so that Assets.OpenFd can open it.
        public static string GetSoundFile(SoundType type)
        {
            return type == SoundType.none ? string.Empty : "Sounds/" + type + ".wav";
        }

        // A type's name, or its asset file name, gives the type; anything else gives none.
        public static SoundType GetSoundType(string name)
        {
            var s = Path.GetFileNameWithoutExtension(name ?? string.Empty);
            foreach (SoundType type in Enum.GetValues(typeof(SoundType)))
                if (string.Equals(type.ToString(), s, StringComparison.OrdinalIgnoreCase))
                    return type;
            return SoundType.none;
        }
    }

    // Keypad clicks, in the order KeypadSoundEffect loads their raw sounds.
    public enum KeypadSound
    {
        Back,
        Clear,
        Close,
        Delete,
        Enter,
        Forward,
        One,
        OneKeypad,
        QWERTY,
        Reload,
        Spacebar,
        Zero,
        ZeroKeypad,
    }

    public enum TrueType
    {
        FontAwesome,
        Raltarex,
    }

    // Draws one glyph of an asset font in one colour, as large as fits its bounds and centred.
    public class FontDrawable : Drawable
    {
        readonly string glyph;
        readonly Paint paint;

        public FontDrawable(Context context, string glyph, int size, Xamarin.Forms.Color color, string fontName)
        {
            this.glyph = glyph ?? string.Empty;
            paint = new Paint { AntiAlias = true };
            paint.TextSize = size;
            paint.TextAlign = Paint.Align.Center;
            paint.Color = color.ToAndroid();
            paint.SetTypeface(LoadTypeface(context, fontName));
        }

        // A font that is not among the assets falls back to the default typeface.
        static Typeface LoadTypeface(Context context, string fontName)
        {
            try
            {
                return Typeface.CreateFromAsset(context.Assets, fontName) ?? Typeface.Default;
            }
            catch
            {
                return Typeface.Default;
            }
        }

        public override void Draw(Canvas canvas)
        {
            var bounds = Bounds;
            if (bounds.Width() <= 0 || bounds.Height() <= 0 || glyph.Length == 0)
                return;
            paint.TextSize = bounds.Height();
            var width = paint.MeasureText(glyph);
            if (width > bounds.Width())
                paint.TextSize = paint.TextSize * bounds.Width() / width;
            // The baseline that centres the glyph's ascent-to-descent box.
            var y = bounds.CenterY() - (paint.Ascent() + paint.Descent()) / 2;
            canvas.DrawText(glyph, bounds.CenterX(), y, paint);
        }

        public override void SetAlpha(int alpha)
        {
            paint.Alpha = alpha;
        }

        public override void SetColorFilter(ColorFilter colorFilter)
        {
            paint.SetColorFilter(colorFilter);
        }

        // PixelFormat.TRANSLUCENT: the glyph leaves the rest of its bounds clear.
        public override int Opacity => -3;
    }
}

namespace EvleNia.Droid
{
    public partial class Resource
    {
        public partial class Raw
        {
            public const int Back = 2131820544;
            public const int Clear = 2131820545;
            public const int Close = 2131820546;
            public const int Delete = 2131820547;
            public const int Enter = 2131820548;
            public const int Forward = 2131820549;
            public const int One = 2131820550;
            public const int OneKeypad = 2131820551;
            public const int QWERTY = 2131820552;
            public const int Reload = 2131820553;
            public const int Spacebar = 2131820554;
            public const int Zero = 2131820555;
            public const int ZeroKeypad = 2131820556;

            private Raw()
            {
            }
        }
    }
}
