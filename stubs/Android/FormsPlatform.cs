// Stand-in for Xamarin.Forms.Platform.Android (Forms.Init, FormsAppCompatActivity, ExportRendererAttribute, Platform,
// the legacy renderers, image source handlers, ResourceManager, Color/Context extensions) over the real
// Xamarin.Forms 5 Core: Forms.Init sets Device.PlatformServices and registers ExportRenderer/Dependency attributes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AView = Android.Views.View;
using AViewGroup = Android.Views.ViewGroup;
using AColor = Android.Graphics.Color;
using AWebView = Android.Webkit.WebView;
using HostDevice = Android.Host.Device;
using Color = Xamarin.Forms.Color;

// The platform's own renderers; the app's ExportRenderer attributes replace them (this assembly registers first).
[assembly: ExportRenderer(typeof(Label), typeof(LabelRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.Button), typeof(ButtonRenderer))]
[assembly: ExportRenderer(typeof(Entry), typeof(EntryRenderer))]
[assembly: ExportRenderer(typeof(Editor), typeof(EditorRenderer))]
[assembly: ExportRenderer(typeof(Picker), typeof(PickerRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.Switch), typeof(SwitchRenderer))]
[assembly: ExportRenderer(typeof(SearchBar), typeof(SearchBarRenderer))]
[assembly: ExportRenderer(typeof(Slider), typeof(SliderRenderer))]
[assembly: ExportRenderer(typeof(Frame), typeof(FrameRenderer))]
[assembly: ExportRenderer(typeof(Xamarin.Forms.WebView), typeof(WebViewRenderer))]
[assembly: ExportRenderer(typeof(Page), typeof(PageRenderer))]
[assembly: ExportRenderer(typeof(ViewCell), typeof(ViewCellRenderer))]
// Application's constructor asks DependencyService for the platform's system resources.
[assembly: Xamarin.Forms.Dependency(typeof(ResourcesProvider))]

namespace Xamarin.Forms
{
    public static partial class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo(activity);
            var metrics = activity.Resources.DisplayMetrics;
            // Only Phone or Tablet is chosen here, from the smaller screen side in dp (for
            // example, 1200 px at density 2 gives 600, so Tablet). Xamarin.Forms on Android also
            // reports TV and Watch from the UI mode.
            Device.SetIdiom(Math.Min(metrics.WidthPixels, metrics.HeightPixels) / metrics.Density >= 600 ? TargetIdiom.Tablet : TargetIdiom.Phone);
            ResourceManager.Init(activity.GetType().Assembly);
            // Scans Device.GetAssemblies() for ExportRenderer and (through DependencyService) Dependency attributes.
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            IsInitialized = true;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed partial class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    // Main-thread work runs at once on the calling thread, as the device's RunOnMainThread does, so an awaited
    // InvokeOnMainThreadAsync completes without a dispatcher and cannot deadlock.
    public partial class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();

        public bool IsInvokeRequired => false;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// With this stub's Resources this is always Light, as the configuration's night bits
        /// always include NightNo. Xamarin.Forms follows the system's night setting.
        /// </summary>
        public OSAppTheme RequestedTheme =>
            (HostDevice.Current.Resources.Configuration.UiMode & global::Android.Content.Res.UiMode.NightMask) == global::Android.Content.Res.UiMode.NightYes ? OSAppTheme.Dark : OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => HostDevice.Current.RunOnMainThread(action);

        public Ticker CreateTicker() => new AndroidTicker();

        public Assembly[] GetAssemblies()
        {
            // Loaded assemblies plus the app assemblies they reference, so attributes of a library not yet touched count too.
            var result = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();
            for (int i = 0; i < result.Count; i++)
            {
                if (IsFrameworkAssembly(result[i].GetName().Name)) continue;
                foreach (var name in result[i].GetReferencedAssemblies())
                {
                    if (IsFrameworkAssembly(name.Name) || result.Any(a => a.GetName().Name == name.Name)) continue;
                    try { result.Add(Assembly.Load(name)); } catch { }
                }
            }
            return result.ToArray();
        }

        static bool IsFrameworkAssembly(string name) =>
            name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft", StringComparison.Ordinal) ||
            name == "mscorlib" || name == "netstandard";

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        // Material type scale in sp, as the Android platform sizes named fonts.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return useOldSizes ? 9 : 10;
                case NamedSize.Small: return useOldSizes ? 11 : 14;
                case NamedSize.Medium: return useOldSizes ? 14 : 17;
                case NamedSize.Large: return useOldSizes ? 18 : 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        // The stand-in has no named system colours.
        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            if (uri.IsFile)
                return File.OpenRead(uri.LocalPath);
            var response = await http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync().ConfigureAwait(false) : null;
        }

        /// <summary>
        /// A folder under the temp path named after the current simulated device, so each device
        /// name gets its own store, in place of Xamarin.Forms' isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() =>
            new FolderStorage(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "forms-store", HostDevice.Current.Name));

        public void OpenUriAction(Uri uri)
        {
            var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri.AbsoluteUri));
            intent.AddFlags(ActivityFlags.NewTask);
            global::Android.App.Application.Context.StartActivity(intent);
        }

        /// <summary>
        /// Callbacks run on thread-pool threads here, while Xamarin.Forms on Android runs them on
        /// the main looper. An exception from the callback ends the timer silently.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            // Device.Current flows into the loop with the execution context.
            Task.Run(async () =>
            {
                try
                {
                    do await Task.Delay(interval).ConfigureAwait(false);
                    while (callback());
                }
                catch { }
            });
        }

        public void QuitApplication() => Xamarin.Essentials.Platform.CurrentActivity?.Finish();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var renderer = Platform.GetRenderer(view);
            if (renderer == null) return new SizeRequest();
            var density = renderer.View.Context.Resources.DisplayMetrics.Density;
            int Spec(double c) => double.IsInfinity(c)
                ? AView.MeasureSpec.MakeMeasureSpec(0, global::Android.Views.MeasureSpecMode.Unspecified)
                : AView.MeasureSpec.MakeMeasureSpec((int)(c * density), global::Android.Views.MeasureSpecMode.AtMost);
            renderer.View.Measure(Spec(widthConstraint), Spec(heightConstraint));
            return new SizeRequest(new Size(renderer.View.MeasuredWidth / density, renderer.View.MeasuredHeight / density));
        }

        sealed class AndroidTicker : Ticker
        {
            Timer timer;
            /// <summary>
            /// Signals come from a 16 ms System.Threading.Timer on pool threads, not from display
            /// frame callbacks on the UI thread as in Xamarin.Forms on Android.
            /// </summary>
            protected override void EnableTimer() => timer = new Timer(_ => SendSignals(), null, 0, 16);
            protected override void DisableTimer() { timer?.Dispose(); timer = null; }
        }

        sealed class FolderStorage : IIsolatedStorageFile
        {
            readonly string root;
            public FolderStorage(string root) { this.root = root; Directory.CreateDirectory(root); }
            string Full(string path) => System.IO.Path.Combine(root, path);
            public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
            public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
            public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
                Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }

    // No system styles or colours: an empty dictionary.
    public partial class ResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    public partial class AndroidDeviceInfo : Xamarin.Forms.Internals.DeviceInfo
    {
        readonly Context context;
        public AndroidDeviceInfo(Context context) { this.context = context; }
        global::Android.Util.DisplayMetrics Metrics => context.Resources.DisplayMetrics;
        public override Size PixelScreenSize => new Size(Metrics.WidthPixels, Metrics.HeightPixels);
        public override Size ScaledScreenSize => new Size(Metrics.WidthPixels / Metrics.Density, Metrics.HeightPixels / Metrics.Density);
        public override double ScalingFactor => Metrics.Density;
    }

    public partial class FormsAppCompatActivity : global::Android.App.Activity
    {
        Xamarin.Forms.Application application;
        bool started, stopped;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        // Makes the app current; OnStart then starts it, a later restart resumes it, OnStop puts it to sleep.
        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            // Unlike Xamarin.Forms, no content view is set and MainPage is not rendered here.
            // Renderers exist only where Platform.CreateRendererWithContext is called.
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Xamarin.Forms.Application.SetCurrentApplication(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application == null) return;
            if (!started) { started = true; application.SendStart(); }
            else if (stopped) application.SendResume();
            stopped = false;
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (application == null || stopped) return;
            stopped = true;
            application.SendSleep();
        }

        // The Forms page gets back first; only when it does not handle it does the activity.
        public override void OnBackPressed()
        {
            if (application?.MainPage != null && application.MainPage.SendBackButtonPressed()) return;
            base.OnBackPressed();
        }
    }

    public partial class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IRegisterable, IDisposable
    {
        VisualElement Element { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public partial class Platform
    {
        static readonly ConditionalWeakTable<VisualElement, IVisualElementRenderer> renderers = new ConditionalWeakTable<VisualElement, IVisualElementRenderer>();

        // Creates the registered renderer for the element (the nearest registered base type), hands it the element
        // (OnElementChanged runs) and keeps it as the element's renderer; property changes then reach it.
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context)
                ?? new DefaultRenderer(context);
            renderer.SetElement(element);
            return renderer;
        }

        public static IVisualElementRenderer GetRenderer(VisualElement element) =>
            element != null && renderers.TryGetValue(element, out var r) ? r : null;

        public static void SetRenderer(VisualElement element, IVisualElementRenderer renderer)
        {
            renderers.AddOrUpdate(element, renderer);
            element.IsPlatformEnabled = renderer != null;
        }
    }

    public partial class VisualElementRenderer<TElement> : AViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context) { }

        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        public AView View => this;
        public AViewGroup ViewGroup => this;
        // Kept for the subclasses that turn it off; this stand-in does not package child renderers.
        protected bool AutoPackage { get; set; } = true;

        public event EventHandler<ElementChangedEventArgs<TElement>> ElementChanged;

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        public void SetElement(TElement element)
        {
            var old = Element;
            if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
            Element = element;
            if (element != null)
            {
                Platform.SetRenderer(element, this);
                element.PropertyChanged += OnElementPropertyChanged;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) => ElementChanged?.Invoke(this, e);

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null) Element.PropertyChanged -= OnElementPropertyChanged;
            base.Dispose(disposing);
        }
    }

    public partial class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        public DefaultRenderer(Context context) : base(context) { }
    }

    public partial class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : Xamarin.Forms.View where TNativeView : AView
    {
        protected ViewRenderer(Context context) : base(context) { }

        public TNativeView Control { get; private set; }

        protected virtual TNativeView CreateNativeControl() => default;

        protected void SetNativeControl(TNativeView control)
        {
            if (Control != null) RemoveView(Control);
            Control = control;
            if (control != null) AddView(control);
        }

        // The renderer takes the size its control measures to.
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            if (Control == null) { base.OnMeasure(widthMeasureSpec, heightMeasureSpec); return; }
            Control.Measure(widthMeasureSpec, heightMeasureSpec);
            SetMeasuredDimension(Control.MeasuredWidth, Control.MeasuredHeight);
        }

        // The native control is made when the first element arrives, before the subclass's code after base runs.
        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            if (e.NewElement != null && Control == null)
                SetNativeControl(CreateNativeControl());
            base.OnElementChanged(e);
        }
    }

    public partial class PageRenderer : VisualElementRenderer<Page>
    {
        public PageRenderer(Context context) : base(context) { }
    }

    public partial class FrameRenderer : VisualElementRenderer<Frame>
    {
        public FrameRenderer(Context context) : base(context) { }
    }

    public partial class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(Context context) : base(context) { }

        protected override global::Android.Widget.TextView CreateNativeControl() => new global::Android.Widget.TextView(Context);

        /// <summary>
        /// Only Text reaches the TextView. The colour, font, alignment and formatted text that the
        /// Forms LabelRenderer applies are left alone.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null) Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Label.TextProperty.PropertyName) Control.Text = Element.Text;
        }
    }

    public partial class ButtonRenderer : ViewRenderer<Xamarin.Forms.Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(Context context) : base(context) { }

        protected override global::Android.Widget.Button CreateNativeControl() => new global::Android.Widget.Button(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Button> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null) Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Xamarin.Forms.Button.TextProperty.PropertyName) Control.Text = Element.Text;
        }
    }

    public partial class FormsEditText : global::Android.Widget.EditText
    {
        public FormsEditText(Context context) : base(context) { }
    }

    // Entry and Editor: the element's text goes to the control, and text typed into the control goes back.
    public partial class EntryRenderer : ViewRenderer<Entry, FormsEditText>
    {
        public EntryRenderer(Context context) : base(context) { }

        protected override FormsEditText CreateNativeControl() => new FormsEditText(Context) { InputType = global::Android.Text.InputTypes.ClassText };

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            bool created = Control == null;
            base.OnElementChanged(e);
            if (created && Control != null)
                Control.TextChanged += (s, a) => { if (Element != null && Element.Text != Control.Text) ((IElementController)Element).SetValueFromRenderer(Entry.TextProperty, Control.Text); };
            if (e.NewElement != null) Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Entry.TextProperty.PropertyName && Control.Text != Element.Text) Control.Text = Element.Text;
        }
    }

    public partial class EditorRenderer : ViewRenderer<Editor, FormsEditText>
    {
        public EditorRenderer(Context context) : base(context) { }

        protected override FormsEditText CreateNativeControl() =>
            new FormsEditText(Context) { InputType = global::Android.Text.InputTypes.ClassText | global::Android.Text.InputTypes.TextFlagMultiLine };

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            bool created = Control == null;
            base.OnElementChanged(e);
            if (created && Control != null)
                Control.TextChanged += (s, a) => { if (Element != null && Element.Text != Control.Text) ((IElementController)Element).SetValueFromRenderer(Editor.TextProperty, Control.Text); };
            if (e.NewElement != null) Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Editor.TextProperty.PropertyName && Control.Text != Element.Text) Control.Text = Element.Text;
        }
    }

    // Shows the selected item's text.
    public partial class PickerRenderer : ViewRenderer<Picker, global::Android.Widget.EditText>
    {
        public PickerRenderer(Context context) : base(context) { }

        /// <summary>
        /// This stub only displays the selection. Tapping the control opens no item dialog, as the
        /// Forms PickerRenderer does, and a change to Items alone does not refresh the text.
        /// </summary>
        protected override global::Android.Widget.EditText CreateNativeControl() => new global::Android.Widget.EditText(Context);

        string SelectedText => Element.SelectedIndex >= 0 && Element.SelectedIndex < Element.Items.Count ? Element.Items[Element.SelectedIndex] : null;

        protected override void OnElementChanged(ElementChangedEventArgs<Picker> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null) Control.Text = SelectedText;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Picker.SelectedIndexProperty.PropertyName) Control.Text = SelectedText;
        }
    }

    // IsToggled and the native Checked follow each other.
    public partial class SwitchRenderer : ViewRenderer<Xamarin.Forms.Switch, global::Android.Widget.Switch>
    {
        public SwitchRenderer(Context context) : base(context) { }

        protected override global::Android.Widget.Switch CreateNativeControl()
        {
            var control = new global::Android.Widget.Switch(Context);
            control.CheckedChange += (s, a) => { if (Element != null && Element.IsToggled != a.IsChecked) ((IElementController)Element).SetValueFromRenderer(Xamarin.Forms.Switch.IsToggledProperty, a.IsChecked); };
            return control;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Switch> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null) Control.Checked = e.NewElement.IsToggled;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Xamarin.Forms.Switch.IsToggledProperty.PropertyName) Control.Checked = Element.IsToggled;
        }
    }

    public partial class SearchBarRenderer : ViewRenderer<SearchBar, global::Android.Widget.SearchView>
    {
        public SearchBarRenderer(Context context) : base(context) { }

        protected override global::Android.Widget.SearchView CreateNativeControl() => new global::Android.Widget.SearchView(Context);

        /// <summary>
        /// This stub is one-way: a query typed into the SearchView is not written back to
        /// SearchBar.Text, unlike in the Forms renderer.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null) Control.SetQuery(e.NewElement.Text, false);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == SearchBar.TextProperty.PropertyName) Control.SetQuery(Element.Text, false);
        }
    }

    // The seek bar runs 0..1000 over the slider's Minimum..Maximum.
    public partial class SliderRenderer : ViewRenderer<Slider, global::Android.Widget.SeekBar>
    {
        public SliderRenderer(Context context) : base(context) { }

        protected override global::Android.Widget.SeekBar CreateNativeControl() => new global::Android.Widget.SeekBar(Context) { Max = 1000 };

        /// <summary>
        /// This stub is one-way: moving the seek bar does not set the slider's Value, unlike in the
        /// Forms renderer. For example, Minimum 0, Maximum 10 and Value 2.5 give (2.5 - 0) / 10 *
        /// 1000 = 250.
        /// </summary>
        void UpdateProgress() =>
            Control.Progress = (int)Math.Round((Element.Value - Element.Minimum) / (Element.Maximum - Element.Minimum) * Control.Max);

        protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null) UpdateProgress();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Slider.ValueProperty.PropertyName || e.PropertyName == Slider.MinimumProperty.PropertyName
                || e.PropertyName == Slider.MaximumProperty.PropertyName)
                UpdateProgress();
        }
    }

    public partial class WebViewRenderer : ViewRenderer<Xamarin.Forms.WebView, AWebView>
    {
        public WebViewRenderer(Context context) : base(context) { }

        /// <summary>
        /// No Source is loaded into the web view. The Forms WebViewRenderer loads the element's URL
        /// or HTML and reports navigation events.
        /// </summary>
        protected override AWebView CreateNativeControl() => new AWebView(Context);
    }

    // Cells: GetCell hands out the view that GetCellCore builds; for a ViewCell that is its View's renderer.
    public partial class CellRenderer : IRegisterable
    {
        public AView GetCell(Cell item, AView convertView, AViewGroup parent, Context context) =>
            GetCellCore(item, convertView, parent, context);

        protected virtual AView GetCellCore(Cell item, AView convertView, AViewGroup parent, Context context) =>
            new AView(context);
    }

    public partial class ViewCellRenderer : CellRenderer
    {
        protected override AView GetCellCore(Cell item, AView convertView, AViewGroup parent, Context context)
        {
            var view = (item as ViewCell)?.View;
            return view == null ? base.GetCellCore(item, convertView, parent, context) : Platform.CreateRendererWithContext(view, context).View;
        }
    }

    public static partial class CellFactory
    {
        /// <summary>
        /// The view and convertView arguments are not used for reuse, so each call builds a new
        /// view, where Forms reuses a matching convertView.
        /// </summary>
        public static AView GetCell(Cell item, AView convertView, AViewGroup parent, Context context, Xamarin.Forms.View view) =>
            (Registrar.Registered.GetHandlerForObject<CellRenderer>(item) ?? new CellRenderer()).GetCell(item, convertView, parent, context);
    }

    public interface IImageSourceHandler : IRegisterable
    {
        Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken));
    }

    public sealed partial class StreamImagesourceHandler : IImageSourceHandler
    {
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            if (!(imagesource is IStreamImageSource source)) return null;
            using (var stream = await source.GetStreamAsync(cancelationToken).ConfigureAwait(false))
                return stream == null ? null : BitmapFactory.DecodeStream(stream);
        }
    }

    // Downloads (through Device.PlatformServices.GetStreamAsync, cached by Forms) and decodes.
    public sealed partial class ImageLoaderSourceHandler : IImageSourceHandler
    {
        public async Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            if (!(imagesource is UriImageSource source) || source.Uri == null) return null;
            using (var stream = await source.GetStreamAsync(cancelationToken).ConfigureAwait(false))
                return stream == null ? null : BitmapFactory.DecodeStream(stream);
        }
    }

    // A file on this machine; the stand-in app has no drawables to fall back to.
    public sealed partial class FileImageSourceHandler : IImageSourceHandler
    {
        public Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context, CancellationToken cancelationToken = default(CancellationToken))
        {
            var file = (imagesource as FileImageSource)?.File;
            return !string.IsNullOrEmpty(file) && File.Exists(file) ? Task.Run(() => BitmapFactory.DecodeFile(file), cancelationToken) : Task.FromResult<Bitmap>(null);
        }
    }

    // Drawable ids come from the app's generated Resource.Drawable class (found from the activity's assembly).
    public static partial class ResourceManager
    {
        public static Type DrawableClass { get; set; }

        internal static void Init(Assembly assembly)
        {
            Type[] types;
            try { types = assembly?.GetTypes() ?? Type.EmptyTypes; }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            var drawable = types.FirstOrDefault(t => t.Name == "Drawable" && t.DeclaringType?.Name == "Resource");
            if (drawable != null) DrawableClass = drawable;
        }

        public static int GetDrawableByName(string name) => IdOf(DrawableClass, name);

        public static int GetDrawableId(this Context context, string name) => IdOf(DrawableClass, name);

        static int IdOf(Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name)) return 0;
            var field = type.GetField(System.IO.Path.GetFileNameWithoutExtension(name), BindingFlags.Public | BindingFlags.Static);
            return field?.GetValue(null) is int id ? id : 0;
        }
    }

    public static partial class ColorExtensions
    {
        static int Channel(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);

        public static AColor ToAndroid(this Color self) =>
            new AColor(Channel(self.R), Channel(self.G), Channel(self.B), Channel(self.A));
    }

    public static partial class ContextExtensions
    {
        public static float ToPixels(this Context self, double dp) =>
            (float)Math.Round(dp * self.Resources.DisplayMetrics.Density);
    }
}
