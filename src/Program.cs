using Avalonia;
using Quavimex.Utilities;
using Velopack;

namespace Quavimex;

/// <summary>
/// Process entry point: Velopack install hooks, crash capture, then the Avalonia tray app.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack must run first: install/update/uninstall hooks may exit the process here.
        VelopackApp.Build().Run();

        CrashReporter.Install();
        App.SetStartupArgs(args);

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    // Also used by the Avalonia designer.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect();
}
