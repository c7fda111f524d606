/*
 * Tests the tray icon and its menus in the running app. StandInShell supplies the icon clicks,
 * global key presses, balloons and clicks elsewhere on screen. The menu is an Avalonia window held
 * in NotifyIconService's _trayMenuWindow field, which is null whenever no menu is open.
 * OpenMenuAsync closes any open menu, clicks the icon and waits for the menu's inner window to
 * show, and Row, Texts and Has find and check rows by their text. Tests that change settings, plan
 * or server state put them back in finally blocks. The last test instead starts separate app
 * processes, each with its own home folder, and drives their tray through xdotool.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.UI;
using Xunit;
using static Quavimex.Tests.AppSession;
using MouseButtons = System.Windows.Forms.MouseButtons;
using StandInShell = System.Windows.Forms.StandInShell;

namespace Quavimex.Tests;

[Collection("App")]
public class TrayMenuTests
{
    /// <summary>
    /// Null whenever no menu is open, so tests use it to confirm that a menu has closed.
    /// </summary>
    private static object? Menu => Field<object>(Get<NotifyIconService>(), "_trayMenuWindow");

    [AvaloniaFact]
    public async Task TrayIconClicksOpenTheMenusTheirRowsWorkAndEscOrAClickElsewhereClosesThem()
    {
        await StartedAsync();
        await SignInAsync();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        // The three values the menu can change are saved here, so the finally block can restore
        // them.
        var (style, workflow, effort) = (settings.WritingStyle, settings.SelectedWorkflowId, settings.RewriteReasoningEffort);
        try
        {
            var menu = await OpenMenuAsync(MouseButtons.Left);
            Has(["Review rewrite", "Instant rewrite", "Canvas rewrite", "Voice dictation", "Style", "Speed", "Open Settings"], Texts(menu));

            // The speed presets and the style picker save at once and leave the menu open.
            var preset = effort == RewriteReasoningEffort.LunaMedium ? RewriteReasoningEffort.LunaLow : RewriteReasoningEffort.LunaMedium;
            Click(Named<Button>(menu, RewriteSpeedPresets.DisplayName(preset)));
            // The save is confirmed by the preset's API value appearing in settings.json.
            await WaitUntilAsync(() => SavedSettings().Contains(RewriteSpeedPresets.ApiValue(preset)));
            var picker = menu.GetLogicalDescendants().OfType<ComboBox>().Single();
            // An unchecked "Formal" item is chosen, so the selection is a real change of style.
            picker.SelectedItem = picker.Items.OfType<ComboBoxItem>().First(i => i.Tag is TrayMenuAction { IsChecked: false, Text: "Formal" });
            // The new style value must appear in quotes in the saved file, not only in memory.
            await WaitUntilAsync(() => settings.WritingStyle != style && SavedSettings().Contains($"\"{settings.WritingStyle}\""));
            Assert.Equal("Formal", Get<IPromptService>().GetSelectedRewriteOption(settings.WritingStyle, settings.SelectedWorkflowId)?.Title);
            Assert.True(menu.IsVisible);

            // Escape raised on the menu window closes it at once; no wait comes before the null
            // check.
            menu.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            Assert.Null(Menu);

            // A rewrite row starts its job on the other app's text, and the menu closes.
            File.WriteAllText(WindowFile, "we should  meet tomorrow");
            menu = await OpenMenuAsync(MouseButtons.Left);
            Click(Row(menu, "Instant rewrite"));
            await WaitUntilAsync(() => File.ReadAllText(WindowFile) == "We should meet tomorrow." && !Get<ITextRewriteService>().IsProcessing && Menu is null);

            menu = await OpenMenuAsync(MouseButtons.Right);
            // Header texts and one-character texts are filtered out, leaving the rows and the
            // version line.
            Assert.Equal(["Open Settings", "Show welcome guide", "Check for updates", "About Quavimex", $"Version {Version()}", "Quit Quavimex"],
                Texts(menu).Where(t => t is not ("Quavimex" or "Running in the background") && t!.Length > 1));
            await Task.Delay(300);
            Assert.NotNull(Menu); // it stays open until then
            // Clicks on the side of the screen away from the menu (x 10 when the menu sits past x
            // 600, otherwise 1270), so the click lands outside it.
            StandInShell.ClickAt(new System.Drawing.Point(menu.Position.X > 600 ? 10 : 1270, 10), MouseButtons.Left);
            await WaitUntilAsync(() => Menu is null);

            // A double click opens Settings, not the menu.
            StandInShell.Click(Icon, MouseButtons.Left);
            // A single click is followed by a double click; once the settings window shows and 500
            // ms have passed, no menu may be open.
            StandInShell.DoubleClick(Icon);
            await WaitUntilAsync(() => Settings() is { IsVisible: true });
            await Task.Delay(500);
            Assert.Null(Menu);
        }
        finally
        {
            // Closes the settings window that the double click opened, then saves the three
            // original values back.
            SettingsWindowTests.Close();
            (settings.WritingStyle, settings.SelectedWorkflowId, settings.RewriteReasoningEffort) = (style, workflow, effort);
            await Get<ISettingsService>().SaveSettingsAsync(settings);
        }
    }

    [AvaloniaFact]
    public async Task SignedOutAndDuringAVoiceCaptureTheMenuOffersWhatFits()
    {
        await StartedAsync();
        await Get<IAuthenticationService>().SignOutAsync();
        try
        {
            var menu = await OpenMenuAsync(MouseButtons.Left);
            // A signed-out left-click menu offers only these rows besides the header.
            Assert.Equal(["Not signed in", "Sign in", "Open Quavimex"], Texts(menu).Where(t => t is not "Quavimex" && t!.Length > 1));
            Click(Row(menu, "Open Quavimex"));
            // The "Open Quavimex" row opens settings on the Account page.
            await WaitUntilAsync(() => Settings() is { IsVisible: true } window && Field<string>(window, "_currentPageKey") == "Account");
            SettingsWindowTests.Close();
            menu = await OpenMenuAsync(MouseButtons.Right);
            // In the signed-out right-click menu, "Sign in" is the third text longer than one
            // character.
            Assert.Equal("Sign in", Texts(menu).Where(t => t!.Length > 1).ElementAt(2));
            menu.Close();
        }
        finally
        {
            // Signs in again before the voice part, which records while signed in.
            await SignInAsync();
        }

        var voice = Get<IVoiceRewriteService>();
        Assert.True(StandInShell.PressKeys(2 | 4, 0x20)); // Ctrl+Shift+Space
        await WaitUntilAsync(() => voice.IsRecording);
        var capture = await OpenMenuAsync(MouseButtons.Left);
        // During a capture the menu shows recording controls instead of the dictation row, and no
        // style picker.
        Has(["Voice recording", "Pause recording", "Stop recording", "Record again", "Cancel recording"], Texts(capture));
        Assert.DoesNotContain("Voice dictation", Texts(capture));
        Assert.Empty(capture.GetLogicalDescendants().OfType<ComboBox>());
        Click(Row(capture, "Cancel recording"));
        await WaitUntilAsync(() => !voice.IsVoiceCaptureActive && Menu is null);
    }

    [AvaloniaFact]
    public async Task PlanRowAndSeePlansOpenThePlansPageAndEachPlanNoticeShowsOnce()
    {
        await StartedAsync();
        await SignInAsync();
        var plan = Get<IPlanStateService>();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        var notices = settings.PlanNotices;
        // The notice flags are saved so the finally block can put them back after the test clears
        // them.
        var saved = (notices.TrialSeen, notices.TrialEndingNotified, notices.TrialEndedNotified, notices.PreWallNotifiedMonth);
        var credentials = Get<ICredentialService>();
        // The current account's credentials, for switching back after using the second account.
        var (token, email) = (await credentials.GetTokenAsync(), await credentials.GetUserEmailAsync());
        try
        {
            await plan.RefreshAsync();
            var menu = await OpenMenuAsync(MouseButtons.Left);
            // The free plan row shows the server's monthly usage out of 30.
            Assert.Contains($"Free · {plan.Current!.Usage!.Used} of 30 rewrites this month", Texts(menu));
            var clicks = UpgradeClicks();
            Click(Row(menu, "See plans"));
            // "See plans" records an upgrade_clicked event and opens PlansUrl, which the browser
            // log records.
            await WaitUntilAsync(() => UpgradeClicks() > clicks
                && File.ReadAllText(Path.Combine(Root, "browser.log")).Contains(PlanStateService.PlansUrl));

            // A member with 5 rewrites left, then a Pro trial ending in 2 days, then its end: each notice once.
            (notices.TrialSeen, notices.TrialEndingNotified, notices.TrialEndedNotified, notices.PreWallNotifiedMonth) = (false, false, false, null);
            // PairAsync returns JSON carrying a token for a second account, used both for direct
            // API calls and to sign the app in.
            var member = await PairAsync("quota@quavimex.example");
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new("Bearer", member.GetProperty("token").GetString());
            // Twenty-five rewrites out of 30 leave 5, matching the "5 rewrites left this month"
            // notice.
            for (var i = 0; i < 25; i++)
                (await http.PostAsJsonAsync($"{ServerUrl}/api/v2/enhance", new { text_to_improve = $"note {i}", prompt_id = "polish" })).EnsureSuccessStatusCode();
            // Switches the app to the second account by writing its credentials directly.
            await SignInAsAsync(member.GetProperty("token").GetString()!, "quota@quavimex.example");
            var balloons = StandInShell.Balloons.Count;
            await NoticesAsync(plan, 25, "5 rewrites left this month");
            await SignInAsAsync(token!, email!);
            // Back on the original account, the plan becomes a trial with 2 days left, then 0.
            await PlanAsync(2);
            await NoticesAsync(plan, null, "Your Pro trial ends in 2 days");
            await PlanAsync(0);
            await NoticesAsync(plan, null, "Your trial ended");
            // Exactly three balloons appeared in total, one per notice.
            Assert.Equal(3, StandInShell.Balloons.Count - balloons);
        }
        finally
        {
            // The trial is ended and the original account restored before the settings and plan
            // are refreshed.
            await PlanAsync(0);
            await SignInAsAsync(token!, email!);
            await Get<IPromptService>().RefreshPromptsAsync(force: true);
            (notices.TrialSeen, notices.TrialEndingNotified, notices.TrialEndedNotified, notices.PreWallNotifiedMonth) = saved;
            await Get<ISettingsService>().SaveSettingsAsync(settings);
            await plan.RefreshAsync();
        }
    }

    [AvaloniaFact]
    public async Task GettingStartedRowsTickAsTheUserGoesAndHideThisListHidesIt()
    {
        await StartedAsync();
        await SignInAsync();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        var (saved, api, added) = (settings.GettingStarted, Get<IApiService>(), new List<int>());
        // A fresh armed state shows the checklist with no steps ticked.
        settings.GettingStarted = new GettingStartedState { Armed = true };
        await Get<ISettingsService>().SaveSettingsAsync(settings);
        try
        {
            Assert.Equal(new[] { false, false, false }, await ChecklistAsync());

            // The welcome guide's starter rule, as its "Add" button adds it.
            var onboarding = Get<IOnboardingService>();
            var before = (await api.GetPersonalMemoryRulesAsync()).Select(r => r.Id).ToList();
            // Calls the onboarding service's private AddStarterRuleAsync by reflection with the
            // first starter rule, as the welcome guide does.
            var add = onboarding.GetType().GetMethod("AddStarterRuleAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            Assert.True(await (Task<bool>)add.Invoke(onboarding, [(await api.GetStarterRulesAsync())[0]])!);
            // Only rules that did not exist before are recorded, so the finally block deletes just
            // those.
            added = (await api.GetPersonalMemoryRulesAsync()).Where(r => !before.Contains(r.Id)).Select(r => r.Id).ToList();
            Assert.Equal(new[] { false, false, true }, await ChecklistAsync());

            var menu = await OpenMenuAsync(MouseButtons.Left);
            Click(Row(menu, "Hide this list"));
            // "Hide this list" saves Dismissed as true, after which the menu shows no checklist.
            await WaitUntilAsync(() => SavedSettings().Contains("\"Dismissed\": true"));
            Assert.Null(await ChecklistAsync());
            // Dismissed is cleared in memory only, so the remaining steps can still be seen to
            // tick.
            settings.GettingStarted.Dismissed = false;

            // An instant rewrite in the other app is a rewrite in a real app, accepted: every step is done.
            File.WriteAllText(WindowFile, "lets go");
            Assert.True(StandInShell.PressKeys(2 | 4, 'O')); // Ctrl+Shift+O
            await WaitUntilAsync(() => settings.GettingStarted is { RewroteInRealApp: true, AcceptedRewrite: true } && !Get<ITextRewriteService>().IsProcessing);
            // With all three steps done, the menu shows no checklist even though it was not
            // dismissed.
            Assert.Null(await ChecklistAsync());
        }
        finally
        {
            foreach (var id in added)
                await api.DeleteMemoryRuleAsync(id);
            settings.GettingStarted = saved;
            await Get<ISettingsService>().SaveSettingsAsync(settings);
        }
    }

    [AvaloniaFact]
    public async Task AboutShowsVersionStyleAndShortcutAndItsLinksOpenInTheBrowser()
    {
        await StartedAsync();
        await SignInAsync();
        var menu = await OpenMenuAsync(MouseButtons.Right);
        Click(Row(menu, "About Quavimex"));
        var about = await WindowAsync("About Quavimex");
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        // Falls back to "Auto" when no rewrite option is selected.
        var style = Get<IPromptService>().GetSelectedRewriteOption(settings.WritingStyle, settings.SelectedWorkflowId)?.Title ?? "Auto";
        Has([Version(), style, settings.Hotkey.ToString()], Texts(about));
        // Each link must append its exact URL as a line in the browser log.
        foreach (var (link, url) in new[] { ("Website", AboutWindow.WebsiteUrl), ("Privacy", AboutWindow.PrivacyPolicyUrl) })
        {
            Click(Row(about, link));
            await WaitUntilAsync(() => File.ReadAllLines(Path.Combine(Root, "browser.log")).Contains(url));
        }
        Click(Named<Button>(about, "Close About Quavimex"));
        // Closing removes the About window from OpenWindows.
        Assert.DoesNotContain(about, OpenWindows);
    }

    [AvaloniaFact]
    public async Task QuitFromTheTrayEndsTheAppAndTheNextStartIsAFirstInstance()
    {
        // A second app with its own profile, stand-in state and temporary folder (its mutex and pipe live there),
        // on the test run's display, where a person right-clicks its icon and chooses Quit.
        var home = Directory.CreateTempSubdirectory("quavimex-quit-").FullName;
        Directory.CreateDirectory(Path.Combine(home, ".config", "Quavimex"));
        // The second app starts with ShowOnboarding set to false in its own settings file.
        File.WriteAllText(Path.Combine(home, ".config", "Quavimex", "settings.json"), "{\"ShowOnboarding\": false}");
        var first = StartApp(home);
        try
        {
            // Four lines in its hotkey table show that the app has registered its hotkeys; startup
            // gets up to 90 seconds.
            await WaitUntilAsync(() => HotkeyRows(home, first) == 4, 90);
            var area = await XdotoolAsync("search", "--sync", "--onlyvisible", "--pid", $"{first.Id}", "--name", "Notification area");
            // Right-clicks (button 3) at 22,22 inside the notification area window that the search
            // found.
            await XdotoolAsync("mousemove", "--window", area, "22", "22", "click", "3");
            // Waits for a visible window of that process whose title is exactly "Quavimex", the
            // opened menu.
            await XdotoolAsync("search", "--sync", "--onlyvisible", "--pid", $"{first.Id}", "--name", "^Quavimex$");
            await Task.Delay(1000);
            await XdotoolAsync("key", "shift+Tab", "Return"); // the menu has the focus; Quit is its last row
            // Quit must end the process with exit code 0.
            Assert.True(first.WaitForExit(30_000));
            Assert.Equal(0, first.ExitCode);
            // 0 rather than -1 means the table file still exists but holds no registrations.
            Assert.Equal(0, HotkeyRows(home, first));
            // No pipe files are left in the app's temporary folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(home, "tmp"), "CoreFxPipe_*"));

            // A second start with the same home registers its four hotkeys and keeps running.
            var next = StartApp(home);
            try
            {
                await WaitUntilAsync(() => HotkeyRows(home, next) == 4, 90);
                Assert.False(next.HasExited);
            }
            finally
            {
                next.Kill();
            }
        }
        finally
        {
            if (!first.HasExited)
                first.Kill();
        }
    }

    /// <summary>
    /// Single throws unless exactly one icon is visible.
    /// </summary>
    private static System.Windows.Forms.NotifyIcon Icon => StandInShell.VisibleIcons.Single();

    private static async Task<Window> OpenMenuAsync(MouseButtons button)
    {
        // Closing an open menu first makes the click open a fresh one rather than toggle it.
        if (Menu is TrayMenuWindow open)
            open.Close();
        StandInShell.Click(Icon, button);
        Window? window = null;
        // Polls until the service holds a menu whose inner _window is visible, and returns that
        // window.
        await WaitUntilAsync(() => Menu is { } menu && (window = Field<Window>(menu, "_window")) is { IsVisible: true });
        return window!;
    }

    /// <summary>
    /// Matches the first button holding a text block with exactly this text, however deeply nested.
    /// </summary>
    private static Button Row(Window window, string text) => window.GetLogicalDescendants().OfType<Button>()
        .First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>
    /// Each expected string only has to occur as a substring of some text.
    /// </summary>
    private static void Has(string[] expected, List<string?> texts) => Assert.All(expected, text => Assert.Contains(texts, t => t?.Contains(text) == true));

    private static List<string?> Texts(Window window) =>
        window.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();

    // Each checklist row's tick, or null when the menu shows no checklist.
    private static async Task<bool[]?> ChecklistAsync()
    {
        var menu = await OpenMenuAsync(MouseButtons.Left);
        // The checklist exists only when "Getting started" shows; each row's tick is its first
        // text block compared to one fixed glyph string.
        var ticks = Texts(menu).Contains("Getting started")
            ? new[] { "Rewrite text in a real app", "Accept a rewrite", "Add a starter rule" }
                .Select(row => Row(menu, row).GetLogicalDescendants().OfType<TextBlock>().First().Text == "\uE73A").ToArray()
            : null;
        ((TrayMenuWindow)Menu!).Close();
        return ticks;
    }

    private static async Task NoticesAsync(IPlanStateService plan, int? used, string title)
    {
        // The first refresh may raise the notice; the second must not raise it again.
        await plan.RefreshAsync();
        if (used is { } count)
            Assert.Equal(count, plan.Current!.Usage!.Used);
        await plan.RefreshAsync();
        // Waits for exactly one matching balloon, then checks again after 300 ms to catch a late
        // duplicate.
        await WaitUntilAsync(() => StandInShell.Balloons.Count(b => b.Title == title) == 1);
        await Task.Delay(300);
        Assert.Equal(1, StandInShell.Balloons.Count(b => b.Title == title));
    }

    private static async Task SignInAsAsync(string token, string email)
    {
        // Signs out, then writes the token and email directly, bypassing the browser flow.
        await Get<IAuthenticationService>().SignOutAsync();
        await Get<ICredentialService>().SaveTokenAsync(token);
        await Get<ICredentialService>().SaveUserEmailAsync(email);
    }

    private static async Task PlanAsync(int trialDaysLeft)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"{ServerUrl}/_stand-in/plan", new { trial_days_left = trialDaysLeft })).EnsureSuccessStatusCode();
    }

    private static int UpgradeClicks() => ServerState().GetProperty("rewrites").GetProperty("client_events").EnumerateArray()
        .Count(e => e.GetProperty("event").GetString() == "upgrade_clicked");

    /// <summary>
    /// Reads the settings file on disk, which shows what was actually saved.
    /// </summary>
    private static string SavedSettings() => File.ReadAllText(Path.Combine(Root, ".config", "Quavimex", "settings.json"));

    /// <summary>
    /// Only the first three version parts, matching the menu and About texts.
    /// </summary>
    private static string Version() => typeof(App).Assembly.GetName().Version!.ToString(3);

    private static MainWindow? Settings() => Field<MainWindow>(Application.Current!, "_mainWindow");

    private static Process StartApp(string home)
    {
        // In a session of its own: named mutexes on Linux are per session.
        var start = new ProcessStartInfo("setsid", ["dotnet", Path.Combine(AppContext.BaseDirectory, "Quavimex.dll")]) { UseShellExecute = false };
        // Each variable points at a folder under the home folder, created if missing; HOME is the
        // home folder itself.
        foreach (var (name, folder) in new[] { ("HOME", ""), ("XDG_CONFIG_HOME", ".config"), ("XDG_DATA_HOME", ".local/share"), ("QUAVIMEX_STANDIN_DIR", "standin"), ("TMPDIR", "tmp") })
            start.Environment[name] = Directory.CreateDirectory(Path.Combine(home, folder)).FullName;
        return Process.Start(start)!;
    }

    private static int HotkeyRows(string home, Process app)
    {
        var table = Path.Combine(home, "standin", $"hotkeys-{app.Id}.txt");
        return File.Exists(table) ? File.ReadAllLines(table).Count(line => line.Trim().Length > 0) : -1;
    }

    private static async Task<string> XdotoolAsync(params string[] args)
    {
        using var xdotool = Process.Start(new ProcessStartInfo("xdotool", args) { RedirectStandardOutput = true })!;
        var output = await xdotool.StandardOutput.ReadToEndAsync();
        await xdotool.WaitForExitAsync();
        // A non-zero xdotool exit fails the test; the first non-empty output line, such as a
        // window id from search, is returned, or an empty string if there is none.
        Assert.Equal(0, xdotool.ExitCode);
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
    }
}
