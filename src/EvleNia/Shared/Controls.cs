/*
 * Subclasses Xamarin.Forms controls so that each has a type of its own. Five of them add nothing,
 * and the other five add bindable properties. Each added property is a CLR wrapper over GetValue
 * and SetValue, so bindings, styles and direct sets all go through one BindableProperty and its
 * default: 2 lines, a font size of 14, the caret at 0, no Uri.
 */
using Xamarin.Forms;

namespace EvleNia
{
    // The app's own Forms controls, with the properties their Android renderers read.
    public class CustomLabel : Label
    {
    }

    public class CustomButton : Button
    {
    }

    public class CustomNumericEntry : Entry
    {
    }

    // Label and Button in the FontAwesome font; plain ones take the Raltarex font renderers.
    public class FontAwesomeLabel : Label
    {
    }

    public class FontAwesomeButton : Button
    {
    }

    public class CustomMultiLineLabel : Label
    {
        /// <summary>
        /// Registered with int as its type and 2 as its default, so the getter's cast holds and a
        /// label that never sets Lines reports 2.
        /// </summary>
        public static readonly BindableProperty LinesProperty =
            BindableProperty.Create(nameof(Lines), typeof(int), typeof(CustomMultiLineLabel), 2);

        public int Lines
        {
            get => (int)GetValue(LinesProperty);
            set => SetValue(LinesProperty, value);
        }
    }

    public class CustomPicker : Picker
    {
        /// <summary>
        /// The default is written 14f, not 14, so that it matches the declared float type; the two
        /// editors below do the same.
        /// </summary>
        public static readonly BindableProperty CustomFontSizeProperty =
            BindableProperty.Create(nameof(CustomFontSize), typeof(float), typeof(CustomPicker), 14f);

        public float CustomFontSize
        {
            get => (float)GetValue(CustomFontSizeProperty);
            set => SetValue(CustomFontSizeProperty, value);
        }
    }

    public class CustomEditor : Editor
    {
        public static readonly BindableProperty CustomFontSizeProperty =
            BindableProperty.Create(nameof(CustomFontSize), typeof(float), typeof(CustomEditor), 14f);

        // Any change moves the caret back to the start.
        public static readonly BindableProperty CustomCursorPositionProperty =
            BindableProperty.Create(nameof(CustomCursorPosition), typeof(int), typeof(CustomEditor), 0);

        public float CustomFontSize
        {
            get => (float)GetValue(CustomFontSizeProperty);
            set => SetValue(CustomFontSizeProperty, value);
        }

        public int CustomCursorPosition
        {
            get => (int)GetValue(CustomCursorPositionProperty);
            set => SetValue(CustomCursorPositionProperty, value);
        }
    }

    /// <summary>
    /// Has the same font size property as CustomEditor but no cursor property.
    /// </summary>
    public class CustomNumericEditor : Editor
    {
        public static readonly BindableProperty CustomFontSizeProperty =
            BindableProperty.Create(nameof(CustomFontSize), typeof(float), typeof(CustomNumericEditor), 14f);

        public float CustomFontSize
        {
            get => (float)GetValue(CustomFontSizeProperty);
            set => SetValue(CustomFontSizeProperty, value);
        }
    }

    // Uri is a web address, a document shown through a viewer, or a page among the app's assets.
    public class CustomWebView : WebView
    {
        /// <summary>
        /// The default is null, so a new view has no Uri until one is set or bound.
        /// </summary>
        public static readonly BindableProperty UriProperty =
            BindableProperty.Create(nameof(Uri), typeof(string), typeof(CustomWebView), default(string));

        public string Uri
        {
            get => (string)GetValue(UriProperty);
            set => SetValue(UriProperty, value);
        }
    }
}
