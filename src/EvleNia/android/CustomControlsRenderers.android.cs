/*
 * Android renderers that restyle Xamarin.Forms controls, each one registered by an ExportRenderer
 * attribute for its Forms type. Most follow one pattern: the base renderer builds the native
 * control in OnElementChanged, and then the override clears the background tint or adjusts input,
 * font size, padding or scale. The switch and editor renderers attach event handlers, removing
 * them first and again in Dispose. Version checks choose BlendModeColorFilter from API 29 (Q) and
 * the PorterDuff overload below it. Several renderers cast Element to a project control type to
 * read its custom properties, and the web view renderer picks how to load its page from the
 * element's Uri.
 */
using System.Net;
using Android.Content;
using Android.Graphics;
using Android.Text.Method;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using AndroidFont = Android.Graphics.Typeface;
using Dr = bf.dr;
using ATextInputs = Android.Text.InputTypes;
using AView = Android.Views.View;
using AGraphicsDrawables = Android.Graphics.Drawables;
using UI = EvleNia.UI;
using Application = Xamarin.Forms.Application;
using XColor = Xamarin.Forms.Color;
using AColor = Android.Graphics.Color;
using Xamarin.Essentials;
using EvleNia.android;

[assembly: ExportRenderer(typeof(ContentPage), typeof(MyCustomContentPageRenderer))]
[assembly: ExportRenderer(typeof(EvleNia.CustomLabel), typeof(MyCustomLabelRenderer))]
[assembly: ExportRenderer(typeof(EvleNia.CustomMultiLineLabel), typeof(MyCustomMultiLineLabelRenderer))]
[assembly: ExportRenderer(typeof(EvleNia.CustomNumericEntry), typeof(MyCustomNumericEntryRenderer))]
[assembly: ExportRenderer(typeof(Entry), typeof(MyCustomEntryRenderer))]
[assembly: ExportRenderer(typeof(EvleNia.CustomPicker), typeof(MyCustomPickerRenderer))]
[assembly: ExportRenderer(typeof(Switch), typeof(MyCustomSwitchRenderer))]
[assembly: ExportRenderer(typeof(SearchBar), typeof(MyCustomSearchbarRenderer))]
[assembly: ExportRenderer(typeof(Slider), typeof(MyCustomSliderRenderer))]
[assembly: ExportRenderer(typeof(EvleNia.CustomButton), typeof(MyCustomButtonRenderer))]
[assembly: ExportRenderer(typeof(Frame), typeof(MyCustomFrameRenderer))]
[assembly: ExportRenderer(typeof(EvleNia.CustomEditor), typeof(MyCustomEditorRenderer))]
[assembly: ExportRenderer(typeof(EvleNia.CustomNumericEditor), typeof(MyCustomNumericEditorRenderer))]
[assembly: ExportRenderer(typeof(ViewCell), typeof(MyCustomViewCellRenderer))]
[assembly: ExportRenderer(typeof(EvleNia.CustomWebView), typeof(MyCustomWebViewRenderer))]
namespace EvleNia.android
{
    /// <summary>
    /// Registered for every ContentPage, but it adds nothing to PageRenderer apart from passing the
    /// context through.
    /// </summary>
    public class MyCustomContentPageRenderer : PageRenderer
    {
        public MyCustomContentPageRenderer(Context context)
          : base(context)
        {
        }
    }

    public class MyCustomLabelRenderer : LabelRenderer
    {
        public MyCustomLabelRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            // Some labels have no background drawable, so the tint is applied only when one is
            // present.
            if (Control != null && Control.Background != null)
            {
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q)
                {
                    // SrcIn with a transparent source color turns every drawn pixel of the
                    // background transparent, which hides the default background while keeping the
                    // drawable.
                    Control.Background.SetColorFilter(new BlendModeColorFilter(AColor.Transparent, BlendMode.SrcIn));

                }
                else
                {
                    // The PorterDuff overload is used below API 29, where BlendModeColorFilter is
                    // not available.
                    Control.Background.SetColorFilter(AColor.Transparent, PorterDuff.Mode.SrcIn);

                }
            }
        }
    }

    public class MyCustomMultiLineLabelRenderer : LabelRenderer
    {
        public MyCustomMultiLineLabelRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                // A direct cast throws if the element is not a CustomMultiLineLabel. The null
                // check covers a detached element.
                CustomMultiLineLabel view = (CustomMultiLineLabel)Element;

                if (view != null)
                {
                    // TextView.SetLines makes the view exactly this many lines tall, whatever the
                    // text length.
                    Control.SetLines(view.Lines);
                }
            }
        }
    }

    public class MyCustomEntryRenderer : EntryRenderer
    {
        public MyCustomEntryRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                if (Control.Background != null)
                {
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q)
                    {
                        Control.Background.SetColorFilter(new BlendModeColorFilter(AColor.Transparent, BlendMode.SrcIn));
                    }
                    else
                    {
                        Control.Background.SetColorFilter(AColor.Transparent, PorterDuff.Mode.SrcIn);

                    }
                }

                // Replaces the whole input type with only the no-suggestions flag, which turns off
                // the keyboard's suggestion strip.
                this.Control.InputType = ATextInputs.TextFlagNoSuggestions;
                // Padding is in pixels, not density-independent units: 5 px on the left and none
                // on the other sides.
                Control.SetPadding(5, 0, 0, 0);
            }
        }
    }

    public class MyCustomNumericEntryRenderer : EntryRenderer
    {
        public MyCustomNumericEntryRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                if (Control.Background != null)
                {
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q)
                    {
                        Control.Background.SetColorFilter(new BlendModeColorFilter(AColor.Transparent, BlendMode.SrcIn));

                    }
                    else
                    {
                        Control.Background.SetColorFilter(AColor.Transparent, PorterDuff.Mode.SrcIn);

                    }

                }
                this.Control.InputType = ATextInputs.TextFlagNoSuggestions;
                // The digits key listener accepts only the characters in the string from Dr.A().
                // Any other typed character is dropped.
                this.Control.KeyListener = DigitsKeyListener.GetInstance(Dr.A());
            }
        }
    }

    public class MyCustomPickerRenderer : PickerRenderer
    {
        public MyCustomPickerRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            // Skipped when the element is detached; otherwise the element has to be a
            // CustomPicker.
            if (e.NewElement != null)
            {
                // TextView.TextSize takes scaled pixels (sp), so CustomFontSize is read as an sp
                // value.
                Control.TextSize = (Element as CustomPicker).CustomFontSize;
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Runs on every property change, but it changes the text size only when CustomFontSize
            // itself changed. The direct cast throws for any element that is not a CustomPicker.
            CustomPicker element = (CustomPicker)Element;

            if (e.PropertyName == CustomPicker.CustomFontSizeProperty.PropertyName)
                Control.TextSize = element.CustomFontSize;
        }
    }

    public class MyCustomSwitchRenderer : SwitchRenderer
    {
        /// <summary>
        /// These three fields are read once, when the renderer is created, so a later theme change
        /// reaches only renderers created after it.
        /// </summary>
        Android.OS.BuildVersionCodes version = Android.OS.Build.VERSION.SdkInt;
        /// <summary>
        /// The Raltarex theme uses its own colors, and any other theme falls back to the EvleNia
        /// colors.
        /// </summary>
        XColor offColor = UI.CurrentTheme == UI.UITheme.Raltarex ? Theme.Raltarex.Dull : Theme.EvleNia.SandDuneFaint;
        XColor onColor = UI.CurrentTheme == UI.UITheme.Raltarex ? Theme.Raltarex.Mist : Theme.EvleNia.SandDuneDarker;
        public MyCustomSwitchRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void Dispose(bool disposing)
        {
            // Control is null if disposal happens before a native control is created.
            if (Control != null)
                Control.CheckedChange -= UpdateDrawableTint;
            // Handlers come off before the base disposes the control.
            base.Dispose(disposing);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Switch> e)
        {
            // The thumb takes the state color directly, and the track takes the same color
            // darkened by 0.25 luminosity. For example, a luminosity of 0.6 becomes 0.35.
            base.OnElementChanged(e);

            if (Control != null)
                try
                {
                    if (version >= Android.OS.BuildVersionCodes.Q)
                    {
                        if (Control.Checked)
                        {
                            Control.ThumbDrawable.SetColorFilter(new BlendModeColorFilter(onColor.ToAndroid(), BlendMode.SrcAtop));
                            Control.TrackDrawable.SetTint(onColor.AddLuminosity(-0.25).ToAndroid());
                        }
                        else
                        {
                            Control.ThumbDrawable.SetColorFilter(new BlendModeColorFilter(offColor.ToAndroid(), BlendMode.SrcAtop));
                            Control.TrackDrawable.SetTint(offColor.AddLuminosity(-0.25).ToAndroid());
                        }

                    }
                    else
                    {
                        if (Control.Checked)
                        {
                            Control.ThumbDrawable.SetColorFilter(onColor.ToAndroid(), PorterDuff.Mode.SrcAtop);
                            Control.TrackDrawable.SetTint(onColor.AddLuminosity(-0.25).ToAndroid());
                        }
                        else
                        {
                            Control.ThumbDrawable.SetColorFilter(offColor.ToAndroid(), PorterDuff.Mode.SrcAtop);
                            Control.TrackDrawable.SetTint(offColor.AddLuminosity(-0.25).ToAndroid());
                        }

                    }

                    // Removed first, so a later element change for the same control does not
                    // subscribe it twice.
                    Control.CheckedChange -= UpdateDrawableTint;
                    Control.CheckedChange += UpdateDrawableTint;

                }
                catch { }
        }

        /// <summary>
        /// Called on each native toggle. It first writes the new checked state back to the Forms
        /// element's IsToggled, so bindings follow the native switch. Then it repeats the same
        /// tinting as OnElementChanged for the new state.
        /// </summary>
        private void UpdateDrawableTint(object sender, global::Android.Widget.CompoundButton.CheckedChangeEventArgs e)
        {
            ((IElementController)Element).SetValueFromRenderer(Switch.IsToggledProperty, Control.Checked);
            if (version >= Android.OS.BuildVersionCodes.Q)
            {
                if (Control.Checked)
                {
                    Control.ThumbDrawable.SetColorFilter(new BlendModeColorFilter(onColor.ToAndroid(), BlendMode.SrcAtop));
                    Control.TrackDrawable.SetTint(onColor.AddLuminosity(-0.25).ToAndroid());
                }
                else
                {
                    Control.ThumbDrawable.SetColorFilter(new BlendModeColorFilter(offColor.ToAndroid(), BlendMode.SrcAtop));
                    Control.TrackDrawable.SetTint(offColor.AddLuminosity(-0.25).ToAndroid());
                }

            }
            else
            {
                if (Control.Checked)
                {
                    Control.ThumbDrawable.SetColorFilter(onColor.ToAndroid(), PorterDuff.Mode.SrcAtop);
                    Control.TrackDrawable.SetTint(onColor.AddLuminosity(-0.25).ToAndroid());
                }
                else
                {
                    Control.ThumbDrawable.SetColorFilter(offColor.ToAndroid(), PorterDuff.Mode.SrcAtop);
                    Control.TrackDrawable.SetTint(offColor.AddLuminosity(-0.25).ToAndroid());
                }
            }
        }
    }

    public class MyCustomSearchbarRenderer : SearchBarRenderer
    {
        public MyCustomSearchbarRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                var searchView = Control;
                // GetIdentifier with null type and package expects a fully qualified resource
                // name. It returns 0 when nothing matches, which the check below relies on.
                var searchPlate = searchView.Resources.GetIdentifier(Dr.a(), null, null);
                if (searchPlate > 0)
                {
                    // The as-cast gives null if the view found is not an ImageView.
                    var searchPlateView = searchView.FindViewById(searchPlate) as global::Android.Widget.ImageView;
                    // The icon is tinted with the app's primary UI color, using SrcIn so only its
                    // drawn shape takes the color.
                    var magIconColor = UI.UIGetColor(UI.UIFamily.Primary).ToAndroid();
                    searchPlateView.SetColorFilter(magIconColor, PorterDuff.Mode.SrcIn);
                }
            }
        }
    }

    public class MyCustomSliderRenderer : SliderRenderer
    {
        public MyCustomSliderRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                // Scaling is visual only: the slider draws 25% larger around its pivot, but its
                // layout size stays the same.
                Control.ScaleX = 1.25f;
                Control.ScaleY = 1.25f;
            }
        }
    }

    public class MyCustomButtonRenderer : ButtonRenderer
    {
        public MyCustomButtonRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                // A transparent background replaces the default button drawable, and
                // SetAllCaps(false) keeps the text's own letter case.
                Control.SetBackgroundColor(AColor.Transparent);
                Control.SetAllCaps(false);
            }
        }
    }

    public class MyCustomFrameRenderer : FrameRenderer
    {
        public MyCustomFrameRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }


        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                // Looks up a drawable resource ID by the name from Dr.B() and sets it as the
                // background of the renderer's view group, replacing the frame's default
                // background.
                int rectangleDrawable = ResourceManager.GetDrawableByName(Dr.B());
                ViewGroup.SetBackgroundResource(rectangleDrawable);
            }
        }
    }

    public class MyCustomEditorRenderer : EditorRenderer
    {
        /// <summary>
        /// Owned by this renderer. GetBorderBackground disposes the previous drawable before it
        /// builds a new one.
        /// </summary>
        global::Android.Graphics.Drawables.GradientDrawable _background;

        public MyCustomEditorRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                // The as-cast gives null for an element that is not a CustomEditor, and reading
                // CustomFontSize from null would then throw.
                Control.TextSize = (Element as CustomEditor).CustomFontSize;

                if (Control.Background != null)
                {
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q)
                    {
                        Control.Background.SetColorFilter(new BlendModeColorFilter(AColor.Transparent, BlendMode.SrcIn));
                    }
                    else
                    {
                        Control.Background.SetColorFilter(AColor.Transparent, PorterDuff.Mode.SrcIn);
                    }

                    // Traced through GetBorderBackground: the color is transparent, so no stroke
                    // is drawn despite width 1, and a radius of 0 sets no corners. The result is a
                    // plain transparent GradientDrawable.
                    Control.Background = GetBorderBackground(XColor.Transparent, XColor.Transparent, 1, 0);
                }


                // Removed first, so repeated element changes subscribe it once.
                Control.FocusChange -= FocusChangeHandler;
                Control.FocusChange += FocusChangeHandler;
            }
        }

        /// <summary>
        /// The focus handler is detached here so the native control stops calling into a disposed
        /// renderer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Control != null)
                Control.FocusChange -= FocusChangeHandler;
            base.Dispose(disposing);
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            CustomEditor element = (CustomEditor)Element;

            if (e.PropertyName == CustomEditor.CustomFontSizeProperty.PropertyName)
                Control.TextSize = element.CustomFontSize;

            // Any change to the cursor-position property moves the caret to the start. The
            // property's actual value is never read.
            if (e.PropertyName == CustomEditor.CustomCursorPositionProperty.PropertyName)
                Control.SetSelection(0);
        }

        /// <summary>
        /// Builds a rectangle drawable from Forms-unit sizes. Negative widths or radii become 0,
        /// and Default colors become Transparent. Sizes are converted to pixels with
        /// Context.ToPixels, so a width of 1.5 at density 2 becomes 3 px. A stroke is added only
        /// when the border color is not transparent and the width is above zero, and its width is
        /// truncated to an int, so 2.7 px becomes 2.
        /// </summary>
        public global::Android.Graphics.Drawables.Drawable GetBorderBackground(XColor borderColor, XColor backgroundColor, float borderWidth, float borderRadius)
        {
            if (_background != null)
            {
                _background.Dispose();
                _background = null;
            }

            borderWidth = (borderWidth >= 0) ? borderWidth : 0;
            borderRadius = (borderRadius >= 0) ? borderRadius : 0;

            borderColor = (borderColor != XColor.Default) ? borderColor : XColor.Transparent;
            backgroundColor = (backgroundColor != XColor.Default) ? backgroundColor : XColor.Transparent;

            var borderWidthPixel = Context.ToPixels(borderWidth);
            var borderRadiusPixel = Context.ToPixels(borderRadius);

            _background = new global::Android.Graphics.Drawables.GradientDrawable();
            _background.SetColor(backgroundColor.ToAndroid());

            if (borderRadiusPixel > 0)
            {
                // 角度の設定
                _background.SetCornerRadius(borderRadiusPixel);
            }

            if (borderColor != XColor.Transparent && borderWidthPixel > 0)
            {
                // 枠色と枠太さの設定ください
                _background.SetStroke((int)borderWidthPixel, borderColor.ToAndroid());
            }

            return _background;
        }

        /// <summary>
        /// When the editor loses focus, the caret returns to the start, so the beginning of the
        /// text is shown.
        /// </summary>
        void FocusChangeHandler(object sender, AView.FocusChangeEventArgs e)
        {
            if (!e.HasFocus)
            {
                Control.SetSelection(0);
            }
        }
    }

    public class MyCustomNumericEditorRenderer : EditorRenderer
    {
        global::Android.Graphics.Drawables.GradientDrawable _background;

        public MyCustomNumericEditorRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                // The as-cast gives null if the element is not a CustomNumericEditor.
                Control.TextSize = (Element as CustomNumericEditor).CustomFontSize;

                if (Control.Background != null)
                {
                    if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Q)
                    {
                        Control.Background.SetColorFilter(new BlendModeColorFilter(AColor.Transparent, BlendMode.SrcIn));
                    }
                    else
                    {
                        Control.Background.SetColorFilter(AColor.Transparent, PorterDuff.Mode.SrcIn);
                    }


                    // As in the plain editor renderer, this gives a transparent background with no
                    // stroke and no rounded corners.
                    Control.Background = GetBorderBackground(XColor.Transparent, XColor.Transparent, 1, 0);
                }

                // Set before KeyListener: setting the input type replaces the key listener, so the
                // other order would drop the accepted characters.
                Control.InputType = ATextInputs.ClassNumber | ATextInputs.NumberFlagDecimal;
                // Only the characters in the string from Dr.b() are accepted.
                Control.KeyListener = DigitsKeyListener.GetInstance(Dr.b());
                // The keyboard's action key shows Next and moves focus to the next field.
                Control.ImeOptions = Android.Views.InputMethods.ImeAction.Next;
            }
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            CustomNumericEditor element = (CustomNumericEditor)Element;

            if (e.PropertyName == CustomNumericEditor.CustomFontSizeProperty.PropertyName)
                Control.TextSize = element.CustomFontSize;
        }

        /// <summary>
        /// Works the same way as the editor renderer's GetBorderBackground: it clamps negative
        /// sizes, turns Default colors transparent, converts units to pixels, and disposes the
        /// previous drawable it owned.
        /// </summary>
        public global::Android.Graphics.Drawables.Drawable GetBorderBackground(XColor borderColor, XColor backgroundColor, float borderWidth, float borderRadius)
        {
            if (_background != null)
            {
                _background.Dispose();
                _background = null;
            }

            borderWidth = (borderWidth >= 0) ? borderWidth : 0;
            borderRadius = (borderRadius >= 0) ? borderRadius : 0;

            borderColor = (borderColor != XColor.Default) ? borderColor : XColor.Transparent;
            backgroundColor = (backgroundColor != XColor.Default) ? backgroundColor : XColor.Transparent;

            var borderWidthPixel = Context.ToPixels(borderWidth);
            var borderRadiusPixel = Context.ToPixels(borderRadius);

            _background = new global::Android.Graphics.Drawables.GradientDrawable();
            _background.SetColor(backgroundColor.ToAndroid());

            if (borderRadiusPixel > 0)
            {
                // 角度の設定
                _background.SetCornerRadius(borderRadiusPixel);
            }

            if (borderColor != XColor.Transparent && borderWidthPixel > 0)
            {
                // 枠色と枠太さの設定ください
                _background.SetStroke((int)borderWidthPixel, borderColor.ToAndroid());
            }

            return _background;
        }
    }

    public class MyCustomViewCellRenderer : ViewCellRenderer
    {
        /// <summary>
        /// Runs for every cell the list asks for. When the parent is a ListView, a transparent
        /// selector removes the tap highlight, and a transparent cache color hint avoids a solid
        /// fill behind rows while scrolling.
        /// </summary>
        protected override global::Android.Views.View GetCellCore(Xamarin.Forms.Cell item, global::Android.Views.View convertView, global::Android.Views.ViewGroup parent, Context context)
        {
            var view = base.GetCellCore(item, convertView, parent, context);

            if (parent is global::Android.Widget.ListView listView)
            {
                listView.SetSelector(global::Android.Resource.Color.Transparent);
                listView.CacheColorHint = AColor.Transparent;
            }

            return view;
        }
    }

    public class MyCustomWebViewRenderer : WebViewRenderer
    {
        public MyCustomWebViewRenderer(Context context) : base(context)
        {
            AutoPackage = false;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null)
            {
                // Uri is read from this as-cast below, so the element must be a CustomWebView.
                CustomWebView view = Element as CustomWebView;
                // These settings are defaults; the branches below override some of them. For
                // example, an empty Uri turns file-URL access back off.
                Control.Settings.JavaScriptEnabled = true;
                Control.Settings.AllowFileAccessFromFileURLs = true;
                Control.Settings.AllowUniversalAccessFromFileURLs = false;
                Control.Settings.BuiltInZoomControls = true;

                // With no Uri, nothing is loaded, network loads are blocked and nothing is cached.
                if (string.IsNullOrEmpty(view.Uri))
                {
                    Control.Settings.BlockNetworkLoads = true;
                    Control.Settings.DisplayZoomControls = false;
                    Control.Settings.AllowFileAccess = false;
                    Control.Settings.AllowFileAccessFromFileURLs = false;
                    Control.Settings.CacheMode = global::Android.Webkit.CacheModes.NoCache;
                }
                else if (view.Uri.ToLower().Contains(Dr.C()) || view.Uri.ToLower().Contains(Dr.c()))
                {
                    Control.Settings.BlockNetworkLoads = false;
                    Control.Settings.DisplayZoomControls = false;
                    Control.LoadUrl(view.Uri);
                }
                else if (view.Uri.Contains(Dr.D()))
                {
                    // The viewer is remote, so network loads are allowed.
                    Control.Settings.BlockNetworkLoads = false;
                    // Zoom controls are shown only in this branch.
                    Control.Settings.DisplayZoomControls = true;
                    // The page address is URL-encoded and wrapped inside a viewer address.
                    string uri = string.Format(Dr.d(), string.Format(Dr.E(), WebUtility.UrlEncode(view.Uri)));
                    // WebUtility.UrlEncode escapes reserved characters and turns spaces into '+',
                    // so the wrapped address survives being embedded as a single value.
                    Control.LoadUrl(uri);
                }
                else
                {
                    // Any other Uri is treated as a bundled asset path. The scrollbar stays on the
                    // left and always shows, since fading is off and its width is 10 px.
                    Control.HorizontalScrollBarEnabled = false;
                    Control.VerticalScrollBarEnabled = true;
                    Control.VerticalScrollbarPosition = global::Android.Views.ScrollbarPosition.Left;
                    Control.ScrollbarFadingEnabled = false;
                    Control.ScrollBarFadeDuration = 0;
                    Control.ScrollBarSize = 10;
                    // Network loads stay blocked while file access is allowed, so the asset page
                    // can reach local files but not the network.
                    Control.Settings.BlockNetworkLoads = true;
                    Control.Settings.DisplayZoomControls = false;
                    Control.Settings.AllowFileAccess = true;
                    Control.Settings.AllowFileAccessFromFileURLs = true;
                    Control.Settings.CacheMode = global::Android.Webkit.CacheModes.NoCache;

                    // The asset path is the prefix from Dr.e() followed by the Uri. Assets.Open
                    // throws if no such asset exists.
                    using (var reader = new System.IO.StreamReader(Xamarin.Essentials.Platform.AppContext.Assets.Open(Dr.e() + view.Uri)))
                    {
                        string htmlContent = reader.ReadToEnd();
                        // LoadData receives the whole file as a string, with Dr.F() passed as the
                        // MIME type and Dr.f() as the encoding.
                        Control.LoadData(htmlContent, Dr.F(), Dr.f());
                    }
                }
            }
        }
    }
}
