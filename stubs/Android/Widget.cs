// Stand-in for Android.Widget (TextView, EditText, Button, CompoundButton, Switch, SearchView, ImageView, SeekBar,
// ListView, FrameLayout), Android.Webkit (WebView, WebSettings), Android.Text (InputTypes, TextChangedEventArgs,
// Format.DateFormat), Android.Text.Method (key listeners) and Android.Views.InputMethods.ImeAction: controls that keep
// what they are set to; TextView measures its wrapped text with SkiaSharp.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using SkiaSharp;

namespace Android.Widget
{
    public partial class TextView : View
    {
        string text = string.Empty;
        float textSize;
        InputTypes inputType;

        public TextView(Context context) : base(context)
        {
            // 14sp, Android's default text appearance.
            textSize = 14f * context.Resources.DisplayMetrics.ScaledDensity;
        }

        public enum BufferType { Normal, Spannable, Editable }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get => text;
            set
            {
                var before = text;
                text = value ?? string.Empty;
                // An event fires here only when the text actually changes, unlike Android, which
                // raises TextChanged on every setText, even with the same text.
                if (before != text) TextChanged?.Invoke(this, new TextChangedEventArgs(text, 0, before.Length, text.Length));
            }
        }

        /// <summary>
        /// The buffer type is ignored in this stub, and the text stays a plain string. Android uses
        /// the type to decide whether the stored text is spannable or editable.
        /// </summary>
        public void SetText(string text, BufferType type) => Text = text;

        public Typeface Typeface { get; set; } = Typeface.Default;

        // In pixels; the setter takes scaled pixels (sp), as Android's setTextSize(float) does.
        public float TextSize
        {
            get => textSize;
            set => SetTextSize(Android.Util.ComplexUnitType.Sp, value);
        }

        public void SetTextSize(Android.Util.ComplexUnitType unit, float size) =>
            textSize = Android.Util.TypedValue.ApplyDimension(unit, size, Context.Resources.DisplayMetrics);

        public bool IsAllCaps { get; private set; }
        public void SetAllCaps(bool allCaps) => IsAllCaps = allCaps;

        public int MinLines { get; private set; } = -1;
        public int MaxLines { get; private set; } = int.MaxValue;
        public void SetLines(int lines) { MinLines = lines; MaxLines = lines; }

        // Setting the input type also sets the key listener of that class, as Android's setInputType does.
        public InputTypes InputType
        {
            get => inputType;
            set
            {
                // Number classes get a digits listener and every other class gets the text
                // listener. Android differs: the phone class gets a dialer listener and the
                // datetime class gets a date-time listener.
                KeyListener = ((int)value & 0xf) == (int)InputTypes.ClassNumber
                    ? DigitsKeyListener.GetInstance((value & InputTypes.NumberFlagSigned) != 0, (value & InputTypes.NumberFlagDecimal) != 0)
                    : TextKeyListener.Instance;
                inputType = value;
            }
        }

        IKeyListener keyListener;
        // A key listener brings its own input type.
        public IKeyListener KeyListener
        {
            get => keyListener;
            set { keyListener = value; if (value != null) inputType = value.InputType; }
        }

        public Android.Views.InputMethods.ImeAction ImeOptions { get; set; }

        public int SelectionStart { get; protected set; } = -1;
        public int SelectionEnd { get; protected set; } = -1;

        // Greedy word wrap at the available width with the typeface and size set; the height is lines × line spacing.
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var widthMode = MeasureSpec.GetMode(widthMeasureSpec);
            int widthSize = MeasureSpec.GetSize(widthMeasureSpec);
            int padH = PaddingLeft + PaddingRight, padV = PaddingTop + PaddingBottom;
            using (var font = new SKFont(Typeface?.ToSKTypeface() ?? SKTypeface.Default, textSize))
            {
                float available = widthMode == MeasureSpecMode.Unspecified ? float.MaxValue : Math.Max(1, widthSize - padH);
                var lines = Wrap(IsAllCaps ? text.ToUpperInvariant() : text, font, available);
                int count = Math.Min(Math.Max(lines.Count, MinLines), MaxLines);
                int width = (int)Math.Ceiling(lines.Count == 0 ? 0 : lines.Max(l => font.MeasureText(l))) + padH;
                int height = (int)Math.Ceiling(count * font.Spacing) + padV;
                SetMeasuredDimension(Resolve(width, widthMeasureSpec), Resolve(height, heightMeasureSpec));
            }
        }

        static int Resolve(int desired, int spec)
        {
            switch (MeasureSpec.GetMode(spec))
            {
                case MeasureSpecMode.Exactly: return MeasureSpec.GetSize(spec);
                case MeasureSpecMode.AtMost: return Math.Min(desired, MeasureSpec.GetSize(spec));
                default: return desired;
            }
        }

        static List<string> Wrap(string text, SKFont font, float width)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (font.MeasureText(candidate) <= width) { line = candidate; continue; }
                    if (line.Length > 0) lines.Add(line);
                    line = word;
                    // A word wider than the line breaks between characters.
                    while (line.Length > 1 && font.MeasureText(line) > width)
                    {
                        int fit = 1;
                        while (fit < line.Length && font.MeasureText(line.Substring(0, fit + 1)) <= width) fit++;
                        lines.Add(line.Substring(0, fit));
                        line = line.Substring(fit);
                    }
                }
                lines.Add(line);
            }
            return lines;
        }
    }

    public partial class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
            // The underline background and plain-text typing of Android's edit field.
            Background = new GradientDrawable();
            InputType = InputTypes.ClassText;
        }

        public void SetSelection(int index)
        {
            // This stub throws a plain RuntimeException for an index outside 0 to the text length.
            // Android throws IndexOutOfBoundsException, so code that catches only that subclass
            // behaves differently here.
            if (index < 0 || index > Text.Length) throw new Java.Lang.RuntimeException("setSelection(" + index + ") out of bounds");
            SelectionStart = SelectionEnd = index;
        }
    }

    public partial class Button : TextView
    {
        public Button(Context context) : base(context)
        {
            Background = new GradientDrawable();
            // Material buttons show their text in capitals.
            SetAllCaps(true);
        }
    }

    public partial class CompoundButton : Button
    {
        bool isChecked;

        public CompoundButton(Context context) : base(context) { }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public partial class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }
    }

    public partial class Switch : CompoundButton
    {
        public Switch(Context context) : base(context)
        {
            SetAllCaps(false);
        }

        public Drawable ThumbDrawable { get; set; } = new GradientDrawable();
        public Drawable TrackDrawable { get; set; } = new GradientDrawable();
    }

    public partial class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        public ColorFilter ColorFilter { get; set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new PorterDuffColorFilter(color, mode);
    }

    public partial class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }
    }

    public partial class SearchView : FrameLayout
    {
        public SearchView(Context context) : base(context) { }

        public string Query { get; private set; } = string.Empty;

        /// <summary>
        /// The submit flag is ignored in this stub, and only the query is kept. Android also
        /// submits the query to its listener when submit is true and the query is not empty.
        /// </summary>
        public void SetQuery(string query, bool submit) => Query = query ?? string.Empty;
    }

    public partial class SeekBar : View
    {
        int progress;

        public SeekBar(Context context) : base(context) { }

        /// <summary>
        /// Lowering Max here leaves the current progress as it was, so it can end up above the new
        /// maximum. Android's setMax pulls the progress down to the new maximum. Only the Progress
        /// setter clamps, between 0 and Max. For example, Max = 50 after Progress = 80 still reads
        /// 80 here.
        /// </summary>
        public int Max { get; set; } = 100;

        public int Progress
        {
            get => progress;
            set => progress = Math.Clamp(value, 0, Max);
        }
    }

    public partial class ListView : ViewGroup
    {
        public ListView(Context context) : base(context) { }

        public int SelectorResource { get; private set; }

        public void SetSelector(int resID) => SelectorResource = resID;

        public Color CacheColorHint { get; set; }
    }
}

namespace Android.Webkit
{
    public enum CacheModes
    {
        Default = -1,
        Normal = 0,
        CacheElseNetwork = 1,
        NoCache = 2,
        CacheOnly = 3,
    }

    // Android's defaults (API 30+): no JavaScript, no file access, zoom controls shown once zoom is on.
    public partial class WebSettings : Java.Lang.Object
    {
        public bool JavaScriptEnabled { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool BuiltInZoomControls { get; set; }
        public bool DisplayZoomControls { get; set; } = true;
        public bool BlockNetworkLoads { get; set; }
        public CacheModes CacheMode { get; set; } = CacheModes.Default;
    }

    // Keeps what it was asked to load in Url.
    public partial class WebView : Android.Widget.FrameLayout
    {
        public WebView(Context context) : base(context) { }

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        public void LoadUrl(string url) => Url = url;

        // Loaded data shows as a data: URL holding it.
        public void LoadData(string data, string mimeType, string encoding) =>
            Url = "data:" + mimeType + (string.IsNullOrEmpty(encoding) ? "" : ";" + encoding) + "," + data;
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0,
        ClassText = 0x1,
        ClassNumber = 0x2,
        ClassPhone = 0x3,
        ClassDatetime = 0x4,
        NumberFlagSigned = 0x1000,
        NumberFlagDecimal = 0x2000,
        TextFlagMultiLine = 0x20000,
        TextFlagNoSuggestions = 0x80000,
    }

    public partial class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after)
        {
            Text = text; Start = start; BeforeCount = before; AfterCount = after;
        }
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }
}

namespace Android.Text.Format
{
    public partial class DateFormat : Java.Lang.Object
    {
        // The "time_12_24" system setting ("24" or "12"); unset, the locale's own time pattern decides.
        public static bool Is24HourFormat(Context context)
        {
            var value = Android.Provider.Settings.System.GetString(context.ContentResolver, Android.Provider.Settings.System.Time1224);
            if (!string.IsNullOrEmpty(value)) return value == "24";
            System.Globalization.CultureInfo culture;
            try { culture = new System.Globalization.CultureInfo(Java.Util.Locale.Default.ToString().Replace('_', '-')); }
            catch (System.Globalization.CultureNotFoundException) { culture = System.Globalization.CultureInfo.InvariantCulture; }
            return !culture.DateTimeFormat.ShortTimePattern.Contains('h');
        }
    }
}

namespace Android.Text.Method
{
    public interface IKeyListener
    {
        InputTypes InputType { get; }
    }

    // Accepts only its characters; its input type is a number class when they are all digits, sign and point.
    public partial class DigitsKeyListener : Java.Lang.Object, IKeyListener
    {
        readonly string accepted;

        DigitsKeyListener(string accepted) { this.accepted = accepted; }

        public static DigitsKeyListener GetInstance(string accepted) => new DigitsKeyListener(accepted ?? string.Empty);

        public static DigitsKeyListener GetInstance(bool sign, bool @decimal) =>
            new DigitsKeyListener("0123456789" + (sign ? "-+" : "") + (@decimal ? "." : ""));

        public InputTypes InputType
        {
            get
            {
                if (accepted.Any(c => !char.IsDigit(c) && c != '-' && c != '+' && c != '.')) return InputTypes.ClassText;
                var type = InputTypes.ClassNumber;
                if (accepted.Contains('-') || accepted.Contains('+')) type |= InputTypes.NumberFlagSigned;
                if (accepted.Contains('.')) type |= InputTypes.NumberFlagDecimal;
                return type;
            }
        }

        // The characters of source that this listener lets through.
        public string Filter(string source) => new string(source.Where(c => accepted.IndexOf(c) >= 0).ToArray());
    }

    public partial class TextKeyListener : Java.Lang.Object, IKeyListener
    {
        public static TextKeyListener Instance { get; } = new TextKeyListener();
        public InputTypes InputType => InputTypes.ClassText;
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction
    {
        ImeNull = 0,
        Unspecified = 0,
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
        Previous = 7,
    }
}
