/*
 * Drives the running app's settings window (MainWindow) under headless Avalonia, reaching its
 * private controls through AppSession's Field helper and checking both the on-screen text and the
 * settings object the services share. Each test opens the window with OpenAsync, which first
 * closes any earlier window and then waits until loading has finished. It then acts on controls
 * and waits for asynchronous effects with WaitUntilAsync. In a finally block it closes the window
 * and writes back the settings it touched, so the next test in the "App" collection starts from
 * the same state. The static helpers are internal because the sign-in and tray tests reuse them.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.UI;
using Xunit;
using static Quavimex.Tests.AppSession;

namespace Quavimex.Tests;

/// <summary>
/// Tests in one xUnit collection never run in parallel, which matters because all of them share one
/// started app, its settings file and its server state.
/// </summary>
[Collection("App")]
public class SettingsWindowTests
{
    [AvaloniaFact]
    public async Task EveryPageOpensSearchRevealsASettingSaveKeepsChangesAndRefreshReloadsStyles()
    {
        await StartedAsync();
        await SignInAsync();
        // Later asserts read this same object straight after Save or after a checkbox change, so
        // it reflects what the window writes.
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        var window = await OpenAsync("Rewrite");
        // The prompt is created on the server behind the window's back, so only the header Refresh
        // near the end can bring it into the style list; the finally block deletes it again.
        var prompt = await Get<IApiService>().CreatePromptAsync("Board memo", "Keep it concise.");
        try
        {
            var titles = new List<string?>();
            foreach (var page in new[] { "Rewrite", "Shortcuts", "Voice", "Memory", "Connections", "Account" })
            {
                Click(Field<Dictionary<string, Button>>(window, "_navButtons")![page]);
                titles.Add(Text(window, "_pageTitleText"));
            }
            // The Account page titles itself "Settings", so only the last expected title differs
            // from the page key that was clicked.
            Assert.Equal(["Rewrite", "Shortcuts", "Voice", "Memory", "Connections", "Settings"], titles);

            // Search results are built asynchronously, so the loop polls for the result button
            // whose automation name joins the setting name and its page name.
            Field<TextBox>(window, "_navSearchBox")!.Text = "microphone";
            Button? hit = null;
            await WaitUntilAsync(() => (hit = Field<StackPanel>(window, "_navResultsPanel")!.Children.OfType<Button>()
                .FirstOrDefault(b => AutomationProperties.GetName(b) == "Voice input device, Voice")) != null);
            Click(hit!);
            // _sectionAnchors maps a section key to its control; the microphone anchor is a Border
            // whose brush turns to UiPalette.Accent once the result has been revealed.
            var anchor = (Border)Field<Dictionary<string, Control>>(window, "_sectionAnchors")!["microphone"];
            await WaitUntilAsync(() => anchor.BorderBrush == UiPalette.Accent);
            Assert.Equal("Voice", Text(window, "_pageTitleText"));
            // Following a result switches to that result's page and empties the search box.
            Assert.Equal("", Field<TextBox>(window, "_navSearchBox")!.Text);

            var save = Field<Button>(window, "_saveButton")!;
            // Save is disabled while nothing has changed and becomes enabled after the first edit.
            Assert.False(save.IsEnabled);
            // The "Insert transcript" entry corresponds to VoiceResultMode.TranscriptOnly, as the
            // tuple checked after saving shows.
            Select(Field<ComboBox>(window, "_voiceResultModeComboBox")!, "Insert transcript");
            Assert.True(save.IsEnabled);
            Field<ComboBox>(window, "_audioInputComboBox")!.SelectedIndex = 1; // the stand-in microphone, after "System default"
            Field<CheckBox>(window, "_launchAtStartupCheckBox")!.IsChecked = false;
            Click(save);
            // A finished save disables the button again and sets the status title to "Saved"; both
            // are awaited together.
            await WaitUntilAsync(() => !save.IsEnabled && Text(window, "_statusTitleText") == "Saved");
            Assert.Equal((VoiceResultMode.TranscriptOnly, "standin-microphone", false),
                (settings.VoiceResultMode, settings.SelectedAudioInputDeviceId, settings.LaunchAtStartup));

            // A prompt added on the web shows after the header Refresh.
            var styles = Field<ComboBox>(window, "_promptComboBox")!;
            // The header Refresh is an icon button with no tag, so IconButton matches it by text
            // alone.
            Click(IconButton(window, "Refresh"));
            await WaitUntilAsync(() => Text(window, "_statusTitleText") == "Refreshed" && styles.Items.Any(item => item?.ToString() == "Board memo"));
        }
        finally
        {
            // Closing comes first; then the prompt is deleted and a forced refresh drops it from
            // the prompt service's list before later tests run.
            Close();
            await Get<IApiService>().DeletePromptAsync(prompt.Id);
            await Get<IPromptService>().RefreshPromptsAsync(force: true);
            (settings.VoiceResultMode, settings.SelectedAudioInputDeviceId, settings.LaunchAtStartup) = (VoiceResultMode.Rewrite, null, true);
            // The restored values are fixed ones (Rewrite mode, a null device id, launch at
            // startup), not values read before the test.
            await Get<ISettingsService>().SaveSettingsAsync(settings);
        }
    }

    [AvaloniaFact]
    public async Task ChangeRecordsTheNextChordWithAModifierRegistersAndSavesItAndClearUnregistersIt()
    {
        await StartedAsync();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        var hotkeys = Get<IHotkeyService>();
        var window = await OpenAsync("Shortcuts");
        // The action id is padded with spaces so a Contains on the table matches it only as a
        // whole field, never inside a longer number.
        var canvas = $" {(int)AppHotkeyAction.CanvasRewrite} ";
        try
        {
            // Every shortcut row has a Change button, so the tag picks the Canvas rewrite row's
            // one.
            Click(IconButton(window, "Change", nameof(AppHotkeyAction.CanvasRewrite)));
            // A chord without a modifier is refused: the status reads "Modifier required" and the
            // saved hotkey stays Ctrl+Shift+K.
            window.KeyPressQwerty(PhysicalKey.J, RawInputModifiers.None);
            Assert.Equal("Modifier required", Text(window, "_statusTitleText"));
            Assert.Equal("Ctrl+Shift+K", settings.CanvasRewriteHotkey.ToString());

            // With Ctrl+Alt the chord is accepted, and the row text, the settings object and the
            // hotkey table all take it.
            window.KeyPressQwerty(PhysicalKey.J, RawInputModifiers.Control | RawInputModifiers.Alt);
            await WaitUntilAsync(() => Text(window, "_canvasShortcutText") == "Ctrl+Alt+J");
            Assert.Equal("Ctrl+Alt+J", settings.CanvasRewriteHotkey.ToString());
            Assert.Contains(canvas + "3 74", HotkeyTable()); // MOD_ALT | MOD_CONTROL, 'J'

            Click(IconButton(window, "Clear", nameof(AppHotkeyAction.CanvasRewrite)));
            await WaitUntilAsync(() => Text(window, "_canvasShortcutText") == "Not assigned");
            // Clearing sets the key to Keys.None and unregisters the action, so its id disappears
            // from the table.
            Assert.Equal(Keys.None, settings.CanvasRewriteHotkey.Key);
            Assert.DoesNotContain(canvas, HotkeyTable());
        }
        finally
        {
            Close();
            // The finally block writes Ctrl+Shift+K back into both the settings object and the
            // hotkey service, because the test leaves the action unregistered.
            settings.CanvasRewriteHotkey = new HotkeyConfig { Key = Keys.K, Modifiers = ModifierKeys.Control | ModifierKeys.Shift };
            hotkeys.RegisterHotkey(AppHotkeyAction.CanvasRewrite, ModifierKeys.Control | ModifierKeys.Shift, Keys.K);
            await Get<ISettingsService>().SaveSettingsAsync(settings);
        }
    }

    [AvaloniaFact]
    public async Task RememberPerAppItsClearSendAppContextAndResetTipsTakeEffectAtOnce()
    {
        await StartedAsync();
        var service = Get<ISettingsService>();
        var settings = await service.GetSettingsAsync();
        var window = await OpenAsync("Rewrite");
        try
        {
            // One remembered app and one presented hint are seeded and saved; after that, both the
            // clear and reset buttons become enabled.
            settings.AppRewriteTargets = new() { ["notes.exe"] = AppRewriteTargetPreference.Create(RewriteOptionKind.Prompt, "formal", "Formal") };
            settings.RewriteCoaching = new RewriteCoachingState();
            settings.RewriteCoaching.MarkHintPresented("instant:notes.exe");
            await service.SaveSettingsAsync(settings);
            var clear = Field<Button>(window, "_clearRememberedAppsButton")!;
            var reset = Field<Button>(window, "_resetCoachingTipsButton")!;
            await WaitUntilAsync(() => clear.IsEnabled && reset.IsEnabled);

            // These checkboxes apply without Save, so the test waits on the settings object
            // itself.
            Field<CheckBox>(window, "_rememberTargetPerAppCheckBox")!.IsChecked = true;
            await WaitUntilAsync(() => settings.RememberRewriteTargetsPerApp);
            Click(clear);
            // Clearing empties the dictionary and disables its button, since nothing is left to
            // clear.
            await WaitUntilAsync(() => settings.AppRewriteTargets!.Count == 0 && !clear.IsEnabled);
            Field<CheckBox>(window, "_autoContextCheckBox")!.IsChecked = true;
            await WaitUntilAsync(() => settings.SendAppContext);
            Click(reset);
            // Resetting brings the presented-hint count to zero and likewise disables its button.
            await WaitUntilAsync(() => settings.RewriteCoaching!.PresentedHintCount == 0 && !reset.IsEnabled);
        }
        finally
        {
            Close();
            (settings.RememberRewriteTargetsPerApp, settings.SendAppContext) = (false, false);
            // Both checkboxes are written back as false, not as the values they held before the
            // test.
            await service.SaveSettingsAsync(settings);
        }
    }

    /// <summary>The settings window opened anew on that page, once it has loaded.</summary>
    internal static async Task<MainWindow> OpenAsync(string page)
    {
        // Closing first means ShowSettingsWindow builds a fresh window, so no state is left over
        // from an earlier test.
        Close();
        App.ShowSettingsWindow(page);
        var window = Field<MainWindow>(Application.Current!, "_mainWindow")!;
        // Waits for _loaded and for the account box to leave its "Checking..." text, so
        // account-dependent controls are settled before a test reads them.
        await WaitUntilAsync(() => Field<bool>(window, "_loaded") && Field<TextBox>(window, "_accountTextBox")!.Text != "Checking...");
        return window;
    }

    /// <summary>
    /// Calls AllowCloseForShutdown before Close; when no window exists, both calls are skipped
    /// through the null-conditional operator.
    /// </summary>
    internal static void Close()
    {
        var window = Field<MainWindow>(Application.Current!, "_mainWindow");
        window?.AllowCloseForShutdown();
        window?.Close();
    }

    /// <summary>A window button with an icon and this text (for Change and Clear, the Canvas rewrite row's).</summary>
    internal static Button IconButton(MainWindow window, string text, string? tag = null) => window.GetLogicalDescendants().OfType<Button>()
        .First(b => b.Tag as string == tag && b.Content is StackPanel stack && stack.Children.OfType<TextBlock>().Any(t => t.Text == text));

    /// <summary>
    /// Throws when no item's text equals the title, since First is used.
    /// </summary>
    internal static void Select(ComboBox box, string title) => box.SelectedItem = box.Items.First(item => item?.ToString() == title);

    /// <summary>
    /// Assumes the field is a TextBlock; the null-forgiving operator gives a NullReferenceException
    /// when it is missing.
    /// </summary>
    private static string? Text(MainWindow window, string field) => Field<TextBlock>(window, field)!.Text;

    /// <summary>
    /// Reads this test process's hotkey table, named by its process id, and returns it as plain
    /// text for substring checks.
    /// </summary>
    private static string HotkeyTable() =>
        File.ReadAllText(Path.Combine(Root, "standin", $"hotkeys-{Environment.ProcessId}.txt"));
}
