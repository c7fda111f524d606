using Avalonia;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using Quavimex.Utilities;

namespace Quavimex.UI;

/// <summary>
/// Follows the system's light, dark and high-contrast preference (Windows app mode and
/// contrast themes, reported through Avalonia's platform settings) and applies it as the
/// application's <see cref="Application.RequestedThemeVariant"/>.
/// </summary>
public sealed class WindowsThemeVariantService : IDisposable
{
    /// <summary>
    /// Theme variant for a system high-contrast theme. Keys the HighContrast theme
    /// dictionary in App.axaml; anything it lacks falls back to the Dark resources.
    /// </summary>
    public static ThemeVariant HighContrast { get; } = new("HighContrast", ThemeVariant.Dark);

    private readonly Application _application;
    private readonly IPlatformSettings? _platformSettings;

    public WindowsThemeVariantService(Application application)
    {
        _application = application;
        _platformSettings = application.PlatformSettings;
        if (_platformSettings is null)
            return;

        _platformSettings.ColorValuesChanged += OnColorValuesChanged;
        Apply(_platformSettings.GetColorValues());
    }

    public void Dispose()
    {
        if (_platformSettings is not null)
            _platformSettings.ColorValuesChanged -= OnColorValuesChanged;
    }

    private void OnColorValuesChanged(object? sender, PlatformColorValues values)
        => Dispatcher.UIThread.Post(() => Apply(values));

    private void Apply(PlatformColorValues values)
    {
        var variant = values.ContrastPreference == ColorContrastPreference.High
            ? HighContrast
            : values.ThemeVariant == PlatformThemeVariant.Dark
                ? ThemeVariant.Dark
                : ThemeVariant.Light;

        if (!Equals(_application.RequestedThemeVariant, variant))
        {
            _application.RequestedThemeVariant = variant;
            AppLogger.Info($"Theme variant set to {variant}", "Theme");
        }
    }
}
