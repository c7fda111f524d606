/*
 * Supplies theme-aware brushes, spacing, radii and a shadow for Avalonia UI built in code, plus
 * factories for cards, pills and text blocks. Every property looks up a named application resource
 * on each access. It falls back to a hard-coded value when the resource is missing, is of the
 * wrong type, or no Application exists. Brush fallbacks follow the application's current theme
 * variant, so reading a property again after a theme switch can return a different brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Layout;

namespace Quavimex.UI;

internal static class UiPalette
{
    public static IBrush WindowBackground => Brush("Quavimex.Brush.Window", Avalonia.Media.Brushes.WhiteSmoke, Avalonia.Media.Brushes.Black);
    public static IBrush Sidebar => Brush("Quavimex.Brush.Sidebar", Avalonia.Media.Brushes.White, Avalonia.Media.Brushes.Black);
    public static IBrush Surface => Brush("Quavimex.Brush.Layer1", Avalonia.Media.Brushes.White, Avalonia.Media.Brushes.Black);
    public static IBrush SurfaceAlt => Brush("Quavimex.Brush.Layer2", Avalonia.Media.Brushes.WhiteSmoke, Avalonia.Media.Brushes.DarkSlateGray);
    public static IBrush SurfaceRaised => Brush("Quavimex.Brush.LayerRaised", Avalonia.Media.Brushes.White, Avalonia.Media.Brushes.DarkSlateGray);
    public static IBrush Border => Brush("Quavimex.Brush.Stroke", Avalonia.Media.Brushes.LightGray, Avalonia.Media.Brushes.DimGray);
    public static IBrush Hairline => Brush("Quavimex.Brush.Stroke.Subtle", Avalonia.Media.Brushes.Gainsboro, Avalonia.Media.Brushes.DarkSlateGray);
    public static IBrush Text => Brush("Quavimex.Brush.Text.Primary", Avalonia.Media.Brushes.Black, Avalonia.Media.Brushes.WhiteSmoke);
    public static IBrush MutedText => Brush("Quavimex.Brush.Text.Secondary", Avalonia.Media.Brushes.DimGray, Avalonia.Media.Brushes.LightGray);
    /// <summary>
    /// Accent and AccentText use the same fallback in both themes, so only defined resources can
    /// make them differ per theme.
    /// </summary>
    public static IBrush Accent => Brush("Quavimex.Brush.Brand", Avalonia.Media.Brushes.YellowGreen, Avalonia.Media.Brushes.YellowGreen);
    public static IBrush AccentSoft => Brush("Quavimex.Brush.Brand.Subtle", Avalonia.Media.Brushes.Honeydew, Avalonia.Media.Brushes.DarkOliveGreen);
    public static IBrush AccentText => Brush("Quavimex.Brush.Text.OnBrand", Avalonia.Media.Brushes.Black, Avalonia.Media.Brushes.Black);
    public static IBrush Success => Brush("Quavimex.Brush.Success", Avalonia.Media.Brushes.SeaGreen, Avalonia.Media.Brushes.LightGreen);
    public static IBrush SuccessSoft => Brush("Quavimex.Brush.Success.Subtle", Avalonia.Media.Brushes.Honeydew, Avalonia.Media.Brushes.DarkGreen);
    public static IBrush Warning => Brush("Quavimex.Brush.Warning", Avalonia.Media.Brushes.DarkGoldenrod, Avalonia.Media.Brushes.Gold);
    public static IBrush Danger => Brush("Quavimex.Brush.Danger", Avalonia.Media.Brushes.Firebrick, Avalonia.Media.Brushes.LightCoral);
    public static IBrush DangerSoft => Brush("Quavimex.Brush.Danger.Subtle", Avalonia.Media.Brushes.MistyRose, Avalonia.Media.Brushes.DarkRed);
    public static Thickness PagePadding => Resource("Quavimex.Thickness.Page", new Thickness(32));
    public static CornerRadius CardRadius => Resource("Radius.8", new CornerRadius(8));
    public static CornerRadius ControlRadius => Resource("Radius.4", new CornerRadius(4));
    /// <summary>
    /// The default BoxShadows fallback means cards get no shadow unless the resource is defined.
    /// </summary>
    public static BoxShadows SubtleShadow => Resource("Quavimex.Shadow.Subtle", default(BoxShadows));

    /// <summary>
    /// Each call builds a new bordered Border. Padding falls back to the card-padding resource (20
    /// on every side) and background to Surface. Radius, border brush and shadow always come from
    /// the palette.
    /// </summary>
    public static Border Card(Control? child = null, Thickness? padding = null, IBrush? background = null) => new()
    {
        Padding = padding ?? Resource("Quavimex.Thickness.CardPadding", new Thickness(20)),
        CornerRadius = CardRadius,
        Background = background ?? Surface,
        BorderBrush = Border,
        BorderThickness = new Thickness(1),
        BoxShadow = SubtleShadow,
        Child = child,
    };

    /// <summary>
    /// The 999 fallback radius exceeds half the height of ordinary content, so the ends render
    /// fully rounded. Padding falls back to 10 horizontal and 5 vertical.
    /// </summary>
    public static Border Pill(Control? child = null, IBrush? background = null) => new()
    {
        Padding = Resource("Quavimex.Thickness.PillPadding", new Thickness(10, 5)),
        CornerRadius = Resource("Radius.Pill", new CornerRadius(999)),
        Background = background ?? AccentSoft,
        Child = child,
    };

    /// <summary>
    /// default(FontWeight) is 0, not Normal, so the default argument is mapped to Normal; a caller
    /// cannot pass weight 0 through. Text always wraps.
    /// </summary>
    public static TextBlock TextBlock(string text, double size = 14, FontWeight weight = default, IBrush? foreground = null) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight == default ? FontWeight.Normal : weight,
        Foreground = foreground ?? Text,
        TextWrapping = TextWrapping.Wrap,
    };

    private static IBrush Brush(string key, IBrush lightFallback, IBrush darkFallback)
    {
        // A null Application, or any variant other than Dark, including Light and Default, selects
        // the light fallback.
        var fallback = Application.Current?.ActualThemeVariant == ThemeVariant.Dark ? darkFallback : lightFallback;
        return Resource<IBrush>(key, fallback);
    }

    private static T Resource<T>(string key, T fallback)
    {
        var app = Application.Current;
        // The lookup passes the app's actual variant so theme dictionaries resolve. A found value
        // of another type, such as a Color where a brush is expected, is ignored and the fallback
        // is returned.
        if (app?.TryGetResource(key, app.ActualThemeVariant, out var value) == true && value is T typed) return typed;
        return fallback;
    }
}
