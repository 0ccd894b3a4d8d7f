// Stand-in for Android.Views (View/ViewGroup with measure, layout, draw, focus and touch; Window with its
// attributes, flags, features, bar colours, insets controller and decor view; ViewTreeObserver; KeyEvent, MotionEvent and their enums)
// and Android.Views.InputMethods.InputMethodManager (full-screen mode kept per device).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;

namespace Android.Views
{
    /// <summary>
    /// Android view types in reduced form. Groups measure, lay out and draw their children in a
    /// frame-like way, and touch events are hit-tested down the tree. Window keeps its attributes,
    /// flags, features and bar settings as plain state, and PerformLayout runs measure, layout and
    /// the global-layout callbacks on its decor view.
    /// </summary>
    public enum MeasureSpecMode
    {
        Unspecified = 0,
        Exactly = 0x40000000,
        AtMost = unchecked((int)0x80000000),
    }

    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    public enum ScrollbarPosition
    {
        Default = 0,
        Left = 1,
        Right = 2,
    }

    public enum StatusBarVisibility
    {
        Visible = 0,
        Hidden = 1,
    }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0,
        LowProfile = 1,
        HideNavigation = 2,
        Fullscreen = 4,
        LayoutStable = 0x100,
        LayoutHideNavigation = 0x200,
        LayoutFullscreen = 0x400,
        Immersive = 0x800,
        ImmersiveSticky = 0x1000,
        LightStatusBar = 0x2000,
    }

    public enum WindowInsetsControllerBehavior
    {
        ShowBarsBySwipe = 1,
        ShowTransientBarsBySwipe = 2,
    }

    public partial class WindowInsets : Java.Lang.Object
    {
        public static partial class Type
        {
            // Status bars, navigation bars and caption bar.
            public static int SystemBars() => 1 | 2 | 4;
        }
    }

    // From API 30, the window's control of its system bars: HiddenTypes holds the WindowInsets.Type bits hidden now.
    public partial class WindowInsetsController : Java.Lang.Object
    {
        public int HiddenTypes { get; private set; }
        public int SystemBarsBehavior { get; set; } = (int)WindowInsetsControllerBehavior.ShowBarsBySwipe;
        public void Hide(int types) => HiddenTypes |= types;
        public void Show(int types) => HiddenTypes &= ~types;
    }

    [Flags]
    public enum WindowManagerFlags
    {
        NotFocusable = 0x8,
        NotTouchable = 0x10,
        KeepScreenOn = 0x80,
        LayoutInScreen = 0x100,
        LayoutNoLimits = 0x200,
        Fullscreen = 0x400,
        ForceNotFullscreen = 0x800,
        Secure = 0x2000,
        ShowWhenLocked = 0x80000,
        TurnScreenOn = 0x200000,
        TranslucentStatus = 0x4000000,
        TranslucentNavigation = 0x8000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }

    public enum WindowFeatures
    {
        OptionsPanel = 0,
        NoTitle = 1,
        Progress = 2,
        LeftIcon = 3,
        RightIcon = 4,
        IndeterminateProgress = 5,
        ContextMenu = 6,
        CustomTitle = 7,
        ActionBar = 8,
        ActionBarOverlay = 9,
        ActionModeOverlay = 10,
        SwipeToDismiss = 11,
        ContentTransitions = 12,
        ActivityTransitions = 13,
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1,
        Multiple = 2,
    }

    [Flags]
    public enum KeyEventFlags
    {
        FromSystem = 0x8,
        Canceled = 0x20,
        LongPress = 0x80,
        CanceledLongPress = 0x100,
        Tracking = 0x200,
    }

    [Flags]
    public enum MetaKeyStates
    {
        None = 0,
        ShiftOn = 0x1,
        AltOn = 0x2,
        CtrlOn = 0x1000,
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        Outside = 4,
        PointerDown = 5,
        PointerUp = 6,
        HoverMove = 7,
        Mask = 0xff,
    }

    public enum Keycode
    {
        Unknown = 0,
        SoftLeft = 1,
        SoftRight = 2,
        Home = 3,
        Back = 4,
        Call = 5,
        Endcall = 6,
        Num0 = 7, Num1 = 8, Num2 = 9, Num3 = 10, Num4 = 11, Num5 = 12, Num6 = 13, Num7 = 14, Num8 = 15, Num9 = 16,
        Star = 17,
        Pound = 18,
        DpadUp = 19,
        DpadDown = 20,
        DpadLeft = 21,
        DpadRight = 22,
        DpadCenter = 23,
        VolumeUp = 24,
        VolumeDown = 25,
        Power = 26,
        Camera = 27,
        Clear = 28,
        A = 29, B = 30, C = 31, D = 32, E = 33, F = 34, G = 35, H = 36, I = 37, J = 38, K = 39, L = 40, M = 41,
        N = 42, O = 43, P = 44, Q = 45, R = 46, S = 47, T = 48, U = 49, V = 50, W = 51, X = 52, Y = 53, Z = 54,
        Comma = 55,
        Period = 56,
        Tab = 61,
        Space = 62,
        Enter = 66,
        Del = 67,
        Menu = 82,
        Search = 84,
        MediaPlayPause = 85,
        MediaStop = 86,
        MediaNext = 87,
        MediaPrevious = 88,
        Escape = 111,
        VolumeMute = 164,
    }

    public partial class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(long downTime, long eventTime, KeyEventActions action, [GeneratedEnum] Keycode code, int repeat)
        {
            DownTime = downTime; EventTime = eventTime; Action = action; KeyCode = code; RepeatCount = repeat;
        }

        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        public int RepeatCount { get; }
        public long DownTime { get; }
        public long EventTime { get; }
        public KeyEventFlags Flags { get; private set; }

        public bool IsLongPress => (Flags & KeyEventFlags.LongPress) != 0;
        public bool IsTracking => (Flags & KeyEventFlags.Tracking) != 0;
        public bool IsCanceled => (Flags & KeyEventFlags.Canceled) != 0;

        public void StartTracking() => Flags |= KeyEventFlags.Tracking;

        // The dispatcher's verdict on an up event: it was tracked, and a long press (when done) cancels the click.
        internal void SetTracking(bool tracking, bool canceled)
        {
            if (tracking) Flags |= KeyEventFlags.Tracking;
            if (canceled) Flags |= KeyEventFlags.Canceled | KeyEventFlags.CanceledLongPress;
        }

        // "KEYCODE_" and the key's name in upper case with words split by '_', as KeyEvent.keyCodeToString gives it.
        public static string KeyCodeToString([GeneratedEnum] Keycode keyCode)
        {
            // Only keys in this enum get names here. A code Android knows but this enum lacks,
            // such as 160, comes back as its number, where Android's keyCodeToString would name
            // it.
            if (!Enum.IsDefined(typeof(Keycode), keyCode)) return ((int)keyCode).ToString();
            string name = keyCode.ToString();
            if (name.StartsWith("Num") && name.Length == 4 && char.IsDigit(name[3])) return "KEYCODE_" + name[3];
            var sb = new System.Text.StringBuilder("KEYCODE_");
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i])) sb.Append('_');
                sb.Append(char.ToUpperInvariant(name[i]));
            }
            return sb.ToString();
        }

        public override string ToString() => "KeyEvent { action=ACTION_" + Action.ToString().ToUpperInvariant() + ", keyCode=" + KeyCodeToString(KeyCode) + ", repeatCount=" + RepeatCount + " }";
    }

    public partial class MotionEvent : Java.Lang.Object
    {
        MotionEvent() { }

        public static MotionEvent Obtain(long downTime, long eventTime, [GeneratedEnum] MotionEventActions action, float x, float y, [GeneratedEnum] MetaKeyStates metaState) =>
            new MotionEvent { DownTime = downTime, EventTime = eventTime, Action = action, X = x, Y = y, MetaState = metaState };

        public MotionEventActions Action { get; private set; }
        public MotionEventActions ActionMasked => Action & MotionEventActions.Mask;
        public float X { get; private set; }
        public float Y { get; private set; }
        public long DownTime { get; private set; }
        public long EventTime { get; private set; }
        public MetaKeyStates MetaState { get; private set; }

        public void OffsetLocation(float deltaX, float deltaY) { X += deltaX; Y += deltaY; }
    }

    public partial class View : Java.Lang.Object
    {
        int left, top, right, bottom;
        ViewTreeObserver floatingObserver;

        public View(Context context) { Context = context; }

        public Context Context { get; }
        public Resources Resources => Context.Resources;
        public int Id { get; set; }
        public ViewGroup Parent { get; internal set; }
        public View RootView { get { var v = this; while (v.Parent != null) v = v.Parent; return v; } }

        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public float ScaleX { get; set; } = 1f;
        public float ScaleY { get; set; } = 1f;
        public StatusBarVisibility SystemUiVisibility { get; set; }

        public bool HorizontalScrollBarEnabled { get; set; } = true;
        public bool VerticalScrollBarEnabled { get; set; } = true;
        public ScrollbarPosition VerticalScrollbarPosition { get; set; }
        public bool ScrollbarFadingEnabled { get; set; } = true;
        public int ScrollBarFadeDuration { get; set; } = 250;
        // 4dp, Android's default bar thickness.
        int scrollBarSize = -1;
        public int ScrollBarSize
        {
            get => scrollBarSize >= 0 ? scrollBarSize : (int)(4 * Context.Resources.DisplayMetrics.Density + 0.5f);
            set => scrollBarSize = value;
        }

        // Listeners added before the view is in a window move to the root's observer, as Android merges them.
        public ViewTreeObserver ViewTreeObserver
        {
            get
            {
                var root = RootView;
                return root == this ? (floatingObserver ??= new ViewTreeObserver()) : root.ViewTreeObserver;
            }
        }

        public Drawable Background { get; set; }
        public int BackgroundResource { get; private set; }
        public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);
        public void SetBackgroundResource(int resid) => BackgroundResource = resid;

        public int PaddingLeft { get; private set; }
        public int PaddingTop { get; private set; }
        public int PaddingRight { get; private set; }
        public int PaddingBottom { get; private set; }
        public virtual void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }

        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
        /// <summary>
        /// These use only the minimums set on the view. Android also raises them to the background
        /// drawable's minimum width or height when that is larger.
        /// </summary>
        protected int SuggestedMinimumWidth => MinimumWidth;
        protected int SuggestedMinimumHeight => MinimumHeight;

        public int MeasuredWidth { get; private set; }
        public int MeasuredHeight { get; private set; }
        public int Left => left;
        public int Top => top;
        public int Right => right;
        public int Bottom => bottom;
        public int Width => right - left;
        public int Height => bottom - top;

        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
            SetMeasuredDimension(GetDefaultSize(SuggestedMinimumWidth, widthMeasureSpec), GetDefaultSize(SuggestedMinimumHeight, heightMeasureSpec));

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { MeasuredWidth = measuredWidth; MeasuredHeight = measuredHeight; }

        public static int GetDefaultSize(int size, int measureSpec)
        {
            var mode = MeasureSpec.GetMode(measureSpec);
            return mode == MeasureSpecMode.Unspecified ? size : MeasureSpec.GetSize(measureSpec);
        }

        public void Layout(int l, int t, int r, int b)
        {
            // OnLayout runs on every call here, changed or not. Android calls onLayout only when
            // the frame changed or a layout was requested, and also fires onSizeChanged, which
            // this stub lacks.
            bool changed = l != left || t != top || r != right || b != bottom;
            left = l; top = t; right = r; bottom = b;
            OnLayout(changed, l, t, r, b);
        }

        protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }

        // Background, then the view's own content, then its children.
        public virtual void Draw(Canvas canvas)
        {
            if (Background != null)
            {
                Background.SetBounds(0, 0, Width, Height);
                Background.Draw(canvas);
            }
            OnDraw(canvas);
            DispatchDraw(canvas);
        }

        protected virtual void OnDraw(Canvas canvas) { }
        protected virtual void DispatchDraw(Canvas canvas) { }

        public event EventHandler<FocusChangeEventArgs> FocusChange;

        public View FindViewById(int id)
        {
            if (Id == id) return this;
            if (this is ViewGroup g) foreach (var c in g.Children) { var f = c.FindViewById(id); if (f != null) return f; }
            return null;
        }

        /// <summary>
        /// A disabled view consumes nothing here. In Android, dispatchTouchEvent still calls
        /// onTouchEvent on a disabled view, and that consumes the event when the view is clickable.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent e) => Enabled && Visibility == ViewStates.Visible && OnTouchEvent(e);
        public virtual bool OnTouchEvent(MotionEvent e) => false;

        public partial class MeasureSpec : Java.Lang.Object
        {
            const int ModeMask = unchecked((int)0xC0000000);

            public static int MakeMeasureSpec(int size, [GeneratedEnum] MeasureSpecMode mode) => (size & ~ModeMask) | ((int)mode & ModeMask);
            [return: GeneratedEnum]
            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & ModeMask);
            public static int GetSize(int measureSpec) => measureSpec & ~ModeMask;
        }

        public partial class FocusChangeEventArgs : EventArgs
        {
            public bool HasFocus { get; }
        }
    }

    public partial class ViewGroup : View
    {
        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context) { }

        internal IReadOnlyList<View> Children => children;

        public virtual void AddView(View child) => AddView(child, -1);

        public virtual void AddView(View child, int index)
        {
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            if (index < 0 || index > children.Count) children.Add(child); else children.Insert(index, child);
            child.Parent = this;
            child.MoveObserverTo(this);
        }

        public virtual void RemoveView(View view)
        {
            if (children.Remove(view)) view.Parent = null;
        }

        // Each child is measured against the group's size and placed at its top-left, inside the padding.
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            // Android's ViewGroup is abstract and leaves measuring to subclasses. This stub gives
            // every group frame-style sizing, with no layout params, gravity or margins.
            int w = 0, h = 0;
            foreach (var c in children)
            {
                if (c.Visibility == ViewStates.Gone) continue;
                c.Measure(ChildSpec(widthMeasureSpec, PaddingLeft + PaddingRight), ChildSpec(heightMeasureSpec, PaddingTop + PaddingBottom));
                w = Math.Max(w, c.MeasuredWidth); h = Math.Max(h, c.MeasuredHeight);
            }
            SetMeasuredDimension(Resolve(w + PaddingLeft + PaddingRight, widthMeasureSpec), Resolve(h + PaddingTop + PaddingBottom, heightMeasureSpec));
        }

        static int ChildSpec(int spec, int padding)
        {
            var mode = MeasureSpec.GetMode(spec);
            int size = Math.Max(0, MeasureSpec.GetSize(spec) - padding);
            return MeasureSpec.MakeMeasureSpec(size, mode == MeasureSpecMode.Exactly ? MeasureSpecMode.AtMost : mode);
        }

        static int Resolve(int size, int spec)
        {
            var mode = MeasureSpec.GetMode(spec);
            int specSize = MeasureSpec.GetSize(spec);
            return mode == MeasureSpecMode.Exactly ? specSize : mode == MeasureSpecMode.AtMost ? Math.Min(size, specSize) : size;
        }

        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            foreach (var c in children)
            {
                if (c.Visibility == ViewStates.Gone) continue;
                c.Layout(PaddingLeft, PaddingTop, PaddingLeft + c.MeasuredWidth, PaddingTop + c.MeasuredHeight);
            }
        }

        protected override void DispatchDraw(Canvas canvas)
        {
            foreach (var c in children)
            {
                if (c.Visibility != ViewStates.Visible) continue;
                canvas.Save();
                canvas.Translate(c.Left, c.Top);
                c.Draw(canvas);
                canvas.Restore();
            }
        }

        // The topmost child under the point gets the event, in its own coordinates.
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            if (!Enabled || Visibility != ViewStates.Visible) return false;
            // Each event is hit-tested on its own here. Android picks the target on the down event
            // and sends the rest of the gesture to it, even outside its bounds, and lets a group
            // intercept.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var c = children[i];
                if (c.Visibility != ViewStates.Visible || e.X < c.Left || e.X >= c.Right || e.Y < c.Top || e.Y >= c.Bottom) continue;
                e.OffsetLocation(-c.Left, -c.Top);
                bool handled = c.DispatchTouchEvent(e);
                e.OffsetLocation(c.Left, c.Top);
                if (handled) return true;
            }
            return OnTouchEvent(e);
        }
    }

    public partial class View
    {
        // Listeners a view collected while it had no parent go to its new root.
        internal void MoveObserverTo(ViewGroup parent)
        {
            if (floatingObserver == null) return;
            parent.ViewTreeObserver.Merge(floatingObserver);
            floatingObserver = null;
        }
    }

    public sealed partial class ViewTreeObserver : Java.Lang.Object
    {
        readonly List<IOnGlobalLayoutListener> globalLayout = new List<IOnGlobalLayoutListener>();

        // A listener added twice is called twice, as Android's list allows.
        public void AddOnGlobalLayoutListener(IOnGlobalLayoutListener listener)
        {
            if (listener == null) throw new Java.Lang.IllegalArgumentException("listener");
            lock (globalLayout) globalLayout.Add(listener);
        }

        public void DispatchOnGlobalLayout()
        {
            IOnGlobalLayoutListener[] snapshot;
            lock (globalLayout) snapshot = globalLayout.ToArray();
            foreach (var l in snapshot) l.OnGlobalLayout();
        }

        internal void Merge(ViewTreeObserver other)
        {
            lock (other.globalLayout) lock (globalLayout) globalLayout.AddRange(other.globalLayout);
        }

        public interface IOnGlobalLayoutListener
        {
            void OnGlobalLayout();
        }
    }

    public partial class WindowManagerLayoutParams : Java.Lang.Object
    {
        public const float BrightnessOverrideNone = -1f;

        public WindowManagerFlags Flags { get; set; }
        public float ScreenBrightness { get; set; } = BrightnessOverrideNone;
        public float ButtonBrightness { get; set; } = BrightnessOverrideNone;
        public int Width { get; set; } = -1;
        public int Height { get; set; } = -1;

        // Copies every field and returns the bits of what changed (flags 4, brightness 0x800, size 1).
        public int CopyFrom(WindowManagerLayoutParams o)
        {
            int changes = 0;
            if (Flags != o.Flags) { Flags = o.Flags; changes |= 4; }
            if (ScreenBrightness != o.ScreenBrightness) { ScreenBrightness = o.ScreenBrightness; changes |= 0x800; }
            if (ButtonBrightness != o.ButtonBrightness) { ButtonBrightness = o.ButtonBrightness; changes |= 0x2000; }
            if (Width != o.Width || Height != o.Height) { Width = o.Width; Height = o.Height; changes |= 1; }
            return changes;
        }
    }

    public partial class Window : Java.Lang.Object
    {
        readonly WindowManagerLayoutParams attributes = new WindowManagerLayoutParams();
        readonly HashSet<WindowFeatures> features = new HashSet<WindowFeatures>();
        ViewGroup decor;

        public Window(Context context) { Context = context; }

        public Context Context { get; }

        // The window's live attributes; assigning copies the given ones in, as Window.setAttributes does.
        public WindowManagerLayoutParams Attributes
        {
            get => attributes;
            // The change bits from CopyFrom are dropped. Android's setAttributes also dispatches
            // the attribute change to the window's callback, which nothing here receives.
            set => attributes.CopyFrom(value);
        }

        public View DecorView => decor ??= new ViewGroup(Context);
        public bool HasContent { get; private set; }
        public bool HasFocus { get; internal set; }
        public Color StatusBarColor { get; private set; }
        public Color NavigationBarColor { get; private set; }
        public bool DecorFitsSystemWindows { get; private set; } = true;
        public WindowInsetsController InsetsController { get; } = new WindowInsetsController();

        public bool RequestFeature([GeneratedEnum] WindowFeatures featureId)
        {
            // Nothing in this stub sets HasContent, so this check never throws here. In Android,
            // adding content makes a later requestFeature throw. This stub also returns true for
            // any feature, where Android reports whether the feature was granted.
            if (HasContent) throw new Android.Util.AndroidRuntimeException("requestFeature() must be called before adding content");
            features.Add(featureId);
            return true;
        }

        public void SetFlags([GeneratedEnum] WindowManagerFlags flags, [GeneratedEnum] WindowManagerFlags mask) =>
            attributes.Flags = (attributes.Flags & ~mask) | (flags & mask);

        public void AddFlags([GeneratedEnum] WindowManagerFlags flags) => SetFlags(flags, flags);

        public void SetStatusBarColor(Color color) => StatusBarColor = color;
        public void SetNavigationBarColor(Color color) => NavigationBarColor = color;
        public void SetDecorFitsSystemWindows(bool decorFitsSystemWindows) => DecorFitsSystemWindows = decorFitsSystemWindows;

        // Measures and lays out the decor view at the given size, then tells the global-layout listeners.
        public void PerformLayout(int width, int height)
        {
            DecorView.Measure(View.MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
            DecorView.Layout(0, 0, width, height);
            DecorView.ViewTreeObserver.DispatchOnGlobalLayout();
        }

        // No view takes focus here, so none consumes a key.
        public bool SuperDispatchKeyEvent(KeyEvent e) => false;
        public bool SuperDispatchTouchEvent(MotionEvent e) => DecorView.DispatchTouchEvent(e);
    }
}

namespace Android.Views.InputMethods
{
    public partial class InputMethodManager : Java.Lang.Object
    {
        readonly Android.Host.Device device;

        public InputMethodManager(Android.Host.Device device) { this.device = device; }

        // Whether the input method shows itself full screen (extract mode); the device sets it.
        public bool IsFullscreenMode => device.InputMethodFullscreen;
    }
}
