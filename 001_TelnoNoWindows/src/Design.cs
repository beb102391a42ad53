/*
 * Holds the app's shared colors and builds the small UI pieces the views are made from, such as
 * text, buttons, icons, cards, images and the logo. Each themed brush is a mutable SolidColorBrush
 * whose Color is bound one-way to a private ThemeColor holder at the same index in Colors.
 * ApplyAppearance recolors every brush at once by setting the holders' values, and it also
 * publishes each brush in the application resources under its palette key. The factories read
 * these shared brushes, so elements built earlier follow later theme switches.
 */
namespace TelnoNo.Windows;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

internal static class Design
{
    public static readonly Brush Primary = Color("#992FD0");
    /// <summary>
    /// These brushes are deliberately not frozen, because their Color is driven by a binding and
    /// changes at runtime.
    /// </summary>
    public static readonly SolidColorBrush PrimaryText = new(), Ink = new(), Secondary = new(), Outline = new(), Canvas = new(), Soft = new();
    public static readonly SolidColorBrush Surface = new(), Error = new(), Success = new(), Warning = new(), Dashboard = new();
    public static readonly SolidColorBrush SelectionBorder = new(), Neutral = new(), NeutralText = new(), FieldBorder = new(), FieldHover = new();
    public static readonly SolidColorBrush Hover = new(), ScrollThumb = new(), ScrollHover = new(), ScrollPressed = new();
    /// <summary>
    /// Each entry lists a resource key, the brush it drives, a light color and a dark color. Static
    /// initializers run in textual order, so this array must stay below the brush fields it
    /// references, and Colors must stay below it.
    /// </summary>
    private static readonly (string Key, SolidColorBrush Brush, string Hex, string DarkHex)[] Palette =
    [
        ("PrimaryText", PrimaryText, "#9023C9", "#E1A7FF"),
        ("Ink", Ink, "#211B28", "#F6EFF8"), ("Secondary", Secondary, "#77707F", "#C6B9CC"),
        ("Outline", Outline, "#EAE5EF", "#493B52"), ("Canvas", Canvas, "#FFFBFF", "#17141C"),
        ("Soft", Soft, "#F5EFFA", "#392446"), ("Surface", Surface, "#FFFFFF", "#241E2B"),
        ("Error", Error, "#B3261E", "#FFA9A2"), ("Success", Success, "#228940", "#78DDA0"),
        ("Warning", Warning, "#8A6100", "#FFCD74"), ("Dashboard", Dashboard, "#F7F3FA", "#21172B"),
        ("SelectionBorder", SelectionBorder, "#D9B7EC", "#86519C"), ("Neutral", Neutral, "#EDE6F2", "#393140"),
        ("NeutralText", NeutralText, "#706478", "#DDD0E4"), ("FieldBorder", FieldBorder, "#C7BDCE", "#896F98"),
        ("FieldHover", FieldHover, "#A99AB5", "#B597C4"), ("Hover", Hover, "#233F2155", "#3CC99BE1"), ("ScrollThumb", ScrollThumb, "#B5A7BF", "#6D587A"),
        ("ScrollHover", ScrollHover, "#92819F", "#9B80A9"), ("ScrollPressed", ScrollPressed, "#766386", "#BA99CE")
    ];
    /// <summary>
    /// Index i here pairs with Palette[i]. ApplyAppearance relies on that pairing, so both arrays
    /// must keep the same order and length.
    /// </summary>
    private static readonly ThemeColor[] Colors = Palette.Select(entry =>
    {
        var item = new ThemeColor();
        BindingOperations.SetBinding(entry.Brush, SolidColorBrush.ColorProperty, new Binding(nameof(ThemeColor.Value)) { Source = item, Mode = BindingMode.OneWay });
        return item;
    }).ToArray();
    public const double UiScale = 0.88;
    public const double WindowScale = 0.80;
    public const double FieldHeight = 44,
        ActionHeight = 44,
        IconTarget = 40,
        SidebarWidth = 316;

    private sealed class ThemeColor : DependencyObject
    {
        /// <summary>
        /// Registered with no metadata, so a holder's Value is the default Color until
        /// ApplyAppearance first sets it.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(System.Windows.Media.Color), typeof(ThemeColor));
        public System.Windows.Media.Color Value { get => (System.Windows.Media.Color)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    }

    /// <summary>
    /// Runs after all static field initializers, so both arrays already exist when it fills in the
    /// light colors. If no Application exists yet at that point, nothing is published to resources.
    /// </summary>
    static Design() => ApplyAppearance(false);
    public static void ApplyAppearance(bool dark)
    {
        for (var index = 0; index < Palette.Length; index++)
        {
            var (key, brush, pale, night) = Palette[index];
            // Picks the dark or light hex for the entry and parses it. Setting the holder's Value
            // pushes the color through the binding into the shared brush.
            Colors[index].Value = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? night : pale);
            // Skips the write when the resource slot already holds this exact brush, so the
            // resource dictionary is written only on the first call that finds an Application.
            if (Application.Current?.Resources is { } resources && resources[key] != brush) resources[key] = brush;
        }
    }

    /// <summary>
    /// Returns a frozen brush: it cannot be recolored or bound, and it can be shared freely.
    /// Primary is built this way, so it stays the same in light and dark mode.
    /// </summary>
    public static Brush Color(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Text wraps by default. Color and weight fall back to Ink and Normal.
    /// </summary>
    public static TextBlock Text(string value, double size = 14, Brush? color = null, FontWeight? weight = null, TextAlignment alignment = TextAlignment.Left) => new()
    {
        Text = value,
        FontSize = size,
        Foreground = color ?? Ink,
        FontWeight = weight ?? FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = alignment,
    };

    /// <summary>
    /// The click delegate gets no sender or event arguments. Secondary buttons get Surface, Ink and
    /// a 1-pixel Outline border in place of the default button look.
    /// </summary>
    public static Button Action(object content, Action click, bool secondary = false)
    {
        var button = new Button { Content = content };
        if (secondary) { button.Background = Surface; button.Foreground = Ink; button.BorderBrush = Outline; button.BorderThickness = new(1); }
        button.Click += (_, _) => click();
        return button;
    }

    public static Button IconButton(string glyph, string name, Action click, double size = 40)
    {
        // Always uses the secondary style with a 20-unit icon. The name is used both as the
        // accessible name and as the tooltip.
        var button = Action(Icon(glyph, 20), click, true);
        button.Width = size;
        button.Height = size;
        button.MinHeight = size;
        // Centers a roughly 22-unit glyph inside the square, for example size 40 gives (40 − 22) /
        // 2 = 9 of padding on each side. Any size below 22 is clamped to 0.
        button.Padding = new(Math.Max(0, (size - 22) / 2));
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        button.ToolTip = name;
        return button;
    }

    public static FrameworkElement Icon(string name, double size = 22, Brush? color = null)
    {
        // Any unrecognized name falls through to the default shape, so a misspelled icon name
        // still renders something instead of failing.
        var data = name switch
        {
            "user" => "M20 21V19A4 4 0 0 0 16 15H8A4 4 0 0 0 4 19V21 M16 7A4 4 0 1 1 8 7A4 4 0 1 1 16 7",
            "back" => "M19 12H5 M12 19L5 12L12 5",
            "chevron" => "M9 5L16 12L9 19",
            "search" => "M21 21L16.5 16.5 M18 10.5A7.5 7.5 0 1 1 3 10.5A7.5 7.5 0 1 1 18 10.5",
            "refresh" => "M20 3V9H14 M4 21V15H10 M4.8 9A7.5 7.5 0 0 1 17.2 5.2L20 9 M4 15L6.8 18.8A7.5 7.5 0 0 0 19.2 15",
            "bolt" => "M13 2L4 14H11L10 22L20 9H13Z",
            "check" => "M5 12L10 17L20 7",
            "shield" => "M12 3L21 7V12C21 18 12 22 12 22C12 22 3 18 3 12V7Z M8 12L11 15L16 10",
            "pin" => "M19 10C19 16 12 22 12 22C12 22 5 16 5 10A7 7 0 1 1 19 10 M15 10A3 3 0 1 1 9 10A3 3 0 1 1 15 10",
            "settings" => "M12 8A4 4 0 1 1 12 16A4 4 0 1 1 12 8 M10 2H14L15 5L18 6L21 5L23 9L21 12L23 15L21 19L18 18L15 19L14 22H10L9 19L6 18L3 19L1 15L3 12L1 9L3 5L6 6L9 5Z",
            "info" => "M12 2A10 10 0 1 1 12 22A10 10 0 1 1 12 2 M12 11V17 M12 7V7.1",
            "logout" => "M9 3H4V21H9 M14 8L19 12L14 16 M8 12H19",
            "close" => "M6 6L18 18 M18 6L6 18",
            "globe" => "M12 2A10 10 0 1 1 12 22A10 10 0 1 1 12 2 M2 12H22 M12 2C5 8 5 16 12 22C19 16 19 8 12 2",
            "lock" => "M6 10V7A6 6 0 0 1 18 7V10 M4 10H20V22H4Z M12 15V18",
            "arrow-down" => "M12 3V21 M5 14L12 21L19 14",
            "bell" => "M18 8C18 0 6 0 6 8C6 14 3 15 3 17H21C21 15 18 14 18 8 M10 21C11 22.4 13 22.4 14 21",
            "arrow-up" => "M12 21V3 M5 10L12 3L19 10",
            _ => "M12 2A10 10 0 1 1 12 22A10 10 0 1 1 12 2",
        };
        var icon = Geometry.Parse(data);
        // Freezing the parsed geometry lets it be shared and keeps it from being changed
        // afterwards.
        icon.Freeze();
        // The 24×24 canvas matches the coordinate space of the path data, and the Viewbox scales
        // it to the requested size. LeftToRight stops the icon from being mirrored inside
        // right-to-left layouts.
        return new Viewbox { Width = size, Height = size, FlowDirection = FlowDirection.LeftToRight, Child = new Canvas { Width = 24, Height = 24, Children = { new Path { Data = icon, Stroke = color ?? Secondary, StrokeThickness = 1.8, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round } } } };
    }

    public static Border Card(UIElement content, double padding = 20) => new()
    {
        Background = Surface,
        CornerRadius = new(18),
        BorderBrush = Outline,
        BorderThickness = new(1),
        Padding = new(padding),
        Child = content,
    };

    /// <summary>
    /// Loads from the RenlaZo assembly's Assets folder through a pack URI; the name is inserted
    /// as-is.
    /// </summary>
    public static Image Picture(string name, double height) => new()
    {
        Source = new BitmapImage(new($"pack://application:,,,/RenlaZo;component/Assets/{name}")),
        Height = height,
        Stretch = Stretch.Uniform,
    };

    /// <summary>
    /// The 600×600 canvas is the logo's own coordinate space, and the Viewbox scales it down to
    /// size. Both paths use the same brush, which defaults to the frozen Primary.
    /// </summary>
    public static Viewbox Logo(double size, Brush? color = null)
    {
        var canvas = new Canvas { Width = 600, Height = 600 };
        canvas.Children.Add(new Path { Data = Geometry.Parse("M305.6 319L70 268.903V69L305.6 319ZM305.6 319L100.6 531H449.1L529.6 464L305.6 319Z"), Stroke = color ?? Primary, StrokeThickness = 36.8, StrokeMiterLimit = 10 });
        canvas.Children.Add(new Path { Data = Geometry.Parse("M378.311 419.234C386.76 417.309 395.161 422.643 397.017 431.111C398.878 439.579 393.477 447.931 384.991 449.719C376.608 451.482 368.367 446.161 366.536 437.791C364.699 429.421 369.959 421.136 378.311 419.234Z"), Fill = color ?? Primary });
        return new() { Width = size, Height = size, Child = canvas, HorizontalAlignment = HorizontalAlignment.Center, FlowDirection = FlowDirection.LeftToRight };
    }
}
