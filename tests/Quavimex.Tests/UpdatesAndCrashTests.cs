/*
 * End-to-end tests on the shared, headless running app. They cover the update check from Settings
 * and from the tray, the upload of a crash recorded in an earlier run, saving launch-at-login, and
 * the hand-off when a second instance starts. The tests drive the real UI through private fields
 * reached by reflection, and use StandInShell for the tray icon and balloons. Results are checked
 * in the UI, on disk, or in the server's recorded events.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Quavimex.Services;
using Quavimex.Utilities;
using System.Windows.Forms;
using Xunit;
using static Quavimex.Tests.AppSession;

namespace Quavimex.Tests;

/// <summary>
/// Being in the "App" collection keeps these tests from running in parallel with other tests that
/// share the same app and server.
/// </summary>
[Collection("App")]
public class UpdatesAndCrashTests
{
    // Velopack answers an app it did not install (this one) with NotInstalledException: Check now and the tray say so.
    [AvaloniaFact]
    public async Task CheckNowAndTheTrayReportVelopacksAnswer()
    {
        await StartedAsync();
        App.ShowSettingsWindow("Account");
        // The settings window is reached through App's private _mainWindow field.
        var settings = Field<MainWindow>(Avalonia.Application.Current!, "_mainWindow")!;
        Click(Named<Button>(settings, "Check for updates"));
        await WaitUntilAsync(() => Field<TextBlock>(settings, "_statusTitleText")!.Text == "Update check failed");
        Assert.Contains("not installed", Field<TextBlock>(settings, "_statusMessageText")!.Text);
        settings.Close();

        // A right-click on the single tray icon opens its menu. The button is found by searching
        // every open window for one with the text "Check for updates", and this is polled until
        // the menu appears.
        StandInShell.Click(StandInShell.VisibleIcons.Single(), MouseButtons.Right);
        Button? check = null;
        await WaitUntilAsync(() => (check = OpenWindows.SelectMany(w => w.GetVisualDescendants().OfType<Button>())
            .FirstOrDefault(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "Check for updates"))) != null);
        Click(check!);
        var message = await WindowAsync("Update Error");
        Assert.Contains("not installed", message.GetVisualDescendants().OfType<TextBlock>().First().Text);
        message.Close();
        // After the failed check, the update service still reports that it is not ready.
        Assert.False(Get<IUpdateService>().IsReady);
    }

    // A crash recorded in one run is sent as desktop_crash_reported when the app next starts, and its file removed.
    [AvaloniaFact]
    public async Task ARecordedCrashIsSentAtTheNextStartAndRemoved()
    {
        await StartedAsync();
        CrashReporter.ResetForTests();
        var path = CrashReporter.Record(new InvalidOperationException("Crashed on purpose"), true, CrashReporter.DefaultDirectory())!;
        CrashReporter.ResetForTests();
        // The file name without its extension is the incident id that the upload must send as
        // crash_incident_id.
        var incident = Path.GetFileNameWithoutExtension(path);

        // UploadCrashReportsAsync is a private instance method of App. Invoking it on the running
        // app runs the startup upload without restarting the app.
        await (Task)typeof(App).GetMethod("UploadCrashReportsAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Avalonia.Application.Current, null)!;
        // The server state is polled until a desktop_crash_reported event carries both this
        // incident id and the exception's full type name. Only after that is the file expected to
        // be gone.
        await WaitUntilAsync(() => ServerState().GetProperty("rewrites").GetProperty("client_events").EnumerateArray().Any(e =>
            e.GetProperty("event").GetString() == "desktop_crash_reported"
            && e.GetProperty("metadata").GetProperty("crash_incident_id").GetString() == incident
            && e.GetProperty("metadata").GetProperty("crash_exception_type").GetString() == "System.InvalidOperationException"));
        Assert.False(File.Exists(path));
    }

    // The Run-key write itself fails on Linux (no registry) and is swallowed; the saved setting is what remains.
    [AvaloniaFact]
    public async Task LaunchAtLoginIsSavedFromSettings()
    {
        await StartedAsync();
        var service = Get<ISettingsService>();
        // The current value is remembered so the test can flip it, then restore it in finally for
        // later tests that share the session.
        var before = (await service.GetSettingsAsync()).LaunchAtStartup;
        App.ShowSettingsWindow("Account");
        var window = Field<MainWindow>(Avalonia.Application.Current!, "_mainWindow")!;
        var box = Field<CheckBox>(window, "_launchAtStartupCheckBox")!;
        try
        {
            // The test waits for the checkbox to show the saved value, so the flip starts from
            // what was loaded.
            await WaitUntilAsync(() => box.IsChecked == before);
            box.IsChecked = !before;
            Click(Named<Button>(window, "Save settings"));
            await WaitUntilAsync(() => Field<TextBlock>(window, "_statusTitleText")!.Text == "Saved");
            // settings.json is read straight from disk to confirm the new value was written, not
            // only held in memory.
            var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, ".config", "Quavimex", "settings.json")));
            Assert.Equal(!before, saved.RootElement.GetProperty("LaunchAtStartup").GetBoolean());
        }
        finally
        {
            var restored = await service.GetSettingsAsync();
            restored.LaunchAtStartup = before;
            await service.SaveSettingsAsync(restored);
            window.Close();
        }
    }

    // A second start with no arguments hands "background-running" to this app, which shows the notice once.
    [AvaloniaFact]
    public async Task ASecondStartWithoutArgumentsShowsTheBackgroundNoticeOnce()
    {
        const string Notice = "Quavimex is running in the background";
        await StartedAsync();
        await WaitUntilAsync(() => StandInShell.Balloons.Any(b => b.Title == Notice));
        // The first start has already shown the notice, so the existing balloons are counted and
        // the test expects exactly one more.
        var before = StandInShell.Balloons.Count(b => b.Title == Notice);

        // The second instance is a separate dotnet process started from the test output folder.
        // The test expects it to exit after handing off, and 60 seconds bounds that wait.
        using var second = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "Quavimex.dll")])!;
        await second.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        await WaitUntilAsync(() => StandInShell.Balloons.Count(b => b.Title == Notice) > before);
        // The half-second pause after the new balloon gives a duplicate balloon time to appear and
        // be counted.
        await Task.Delay(500);
        Assert.Equal(before + 1, StandInShell.Balloons.Count(b => b.Title == Notice));
    }
}
