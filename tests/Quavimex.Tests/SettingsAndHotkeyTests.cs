/*
 * Tests the settings file service, hotkey text and per-app rewrite target preferences. Each test
 * class instance gets its own temporary config folder, removed by Dispose. Tests create a fresh
 * service for each read that must come from disk, because the same service hands back its cached
 * instance after a save. The hotkey and preference tests are pure and need no files.
 */
using System.Text.Json;
using Quavimex.Models;
using Quavimex.Services;
using Xunit;

namespace Quavimex.Tests;

public sealed class SettingsServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own empty folder.
    /// </summary>
    private readonly string _configHome = Directory.CreateTempSubdirectory("quavimex-settings-").FullName;

    public void Dispose()
    {
        // An IOException during cleanup is swallowed, so a folder still in use does not fail a
        // test that already passed.
        try { Directory.Delete(_configHome, recursive: true); } catch (IOException) { }
    }

    /// <summary>
    /// The file sits in a subfolder that no test creates beforehand, so on a fresh install the
    /// service must create the subfolder too.
    /// </summary>
    private string SettingsFile => Path.Combine(_configHome, "Quavimex", "settings.json");

    // The file path is passed in rather than set through HOME/XDG_CONFIG_HOME: the App tests run
    // the real app in this process, and it must keep its own profile.
    private SettingsService NewService() => new(SettingsFile);

    [Fact]
    public async Task AFreshInstallWritesDefaultsThatShowOnboarding()
    {
        // The first read on an empty folder writes the defaults to disk. The second, fresh service
        // must then read the same values back from that file.
        var first = await NewService().GetSettingsAsync();
        Assert.True(File.Exists(SettingsFile));

        var reread = await NewService().GetSettingsAsync();
        foreach (var settings in new[] { first, reread })
        {
            // A fresh install shows onboarding. The corrupt-file test below expects null here
            // instead.
            Assert.True(settings.ShowOnboarding);
            Assert.Equal("Ctrl+Shift+P", settings.Hotkey.ToString());
            Assert.Equal("Ctrl+Shift+O", settings.InstantRewriteHotkey.ToString());
            Assert.Equal("Ctrl+Shift+K", settings.CanvasRewriteHotkey.ToString());
            Assert.Equal("Ctrl+Shift+Space", settings.VoiceHotkey.ToString());
            Assert.Equal(RewriteOption.AutoWritingStyle, settings.WritingStyle);
            Assert.True(settings.LaunchAtStartup);
        }
    }

    [Fact]
    public async Task ASavedFileIsReadBackWithEverySettingAndRaisesSettingsChanged()
    {
        // Every writable AppSettings property is set below to a value other than its default. The
        // loop at the end enforces this, so a newly added setting must also be set here, or the
        // test fails.
        var service = NewService();
        var settings = await service.GetSettingsAsync();
        var preference = AppRewriteTargetPreference.Create(RewriteOptionKind.Workflow, "wf-1", "Release notes");
        var coaching = new RewriteCoachingState();
        // Coaching state gains a recorded preview acceptance and a presented hint, so it
        // serializes differently from a new instance.
        coaching.RecordPreviewAcceptance("slack.exe", preference);
        coaching.MarkHintPresented("instant:slack.exe");

        settings.WritingStyle = RewriteOption.WorkflowWritingStyle;
        settings.SelectedWorkflowId = "wf-1";
        settings.Hotkey = new HotkeyConfig { Key = Keys.F5, Modifiers = ModifierKeys.Alt };
        settings.InstantRewriteHotkey = new HotkeyConfig { Key = Keys.D1, Modifiers = ModifierKeys.Windows };
        settings.CanvasRewriteHotkey = new HotkeyConfig { Key = Keys.OemComma, Modifiers = ModifierKeys.Control };
        // An empty hotkey still differs from the default, which is Ctrl+Shift+Space.
        settings.VoiceHotkey = new HotkeyConfig();
        settings.LaunchAtStartup = false;
        settings.ShowOnboarding = false;
        settings.GettingStarted = new GettingStartedState { Armed = true, AcceptedRewrite = true, RewroteInRealApp = true, AddedStarterRule = true, Dismissed = true };
        settings.RewriteReasoningEffort = RewriteReasoningEffort.LunaMedium;
        settings.CustomInstructions = "Keep it short.";
        settings.SendAppContext = true;
        settings.RememberRewriteTargetsPerApp = true;
        settings.AppRewriteTargets = new() { ["slack.exe"] = preference };
        settings.RewriteCoaching = coaching;
        settings.PlanNotices = new PlanNoticeState { TrialSeen = true, TrialEndingNotified = true, TrialEndedNotified = true, PreWallNotifiedMonth = "2026-12" };
        settings.MemoryLearningMode = MemoryMode.OnDevice;
        settings.MemoryLearningActivationMode = MemoryActivationMode.Automatic;
        settings.MemoryLearningDisclosureDismissed = true;
        settings.SuppressedMemoryCandidateKeys = ["key-a", "key-b"];
        settings.VoiceResultMode = VoiceResultMode.TranscriptOnly;
        settings.SelectedAudioInputDeviceId = "mic-2";
        settings.TelemetryDeviceId = "0d1f6c2e-5f0a-4a39-9d0b-0a3d2b8f6a11";
        settings.LastLaunchedAppVersion = "1.122.16";
        settings.LastUpdateInstallAttemptVersion = "1.122.17";
        settings.LastUpdateInstallAttemptAt = new DateTimeOffset(2026, 12, 10, 8, 30, 0, TimeSpan.FromHours(1));

        var raised = new List<SettingsChangedEventArgs>();
        // The handler is attached after the first read, so it only sees the save.
        service.SettingsChanged += (_, e) => raised.Add(e);
        await service.SaveSettingsAsync(settings);

        // Exactly one event is raised, and it carries the same object that was saved.
        Assert.Same(settings, Assert.Single(raised).Settings);
        // The same service returns the saved instance itself, not a re-read copy.
        Assert.Same(settings, await service.GetSettingsAsync());

        // A new service has no cache, so this value comes from the file just written.
        var reloaded = await NewService().GetSettingsAsync();
        Assert.NotSame(settings, reloaded);
        var defaults = new AppSettings();
        foreach (var property in typeof(AppSettings).GetProperties().Where(p => p.CanWrite))
        {
            // Values are compared as JSON, so nested objects, lists and dictionaries compare by
            // content rather than by reference.
            var saved = JsonSerializer.Serialize(property.GetValue(settings));
            Assert.True(saved != JsonSerializer.Serialize(property.GetValue(defaults)), $"{property.Name} is left at its default here");
            Assert.True(saved == JsonSerializer.Serialize(property.GetValue(reloaded)), $"{property.Name} was not kept");
        }
    }

    [Fact]
    public async Task AnUnreadableFileFallsBackToDefaultsWithoutOnboarding()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        // A file that is not valid JSON stands in for a damaged settings file.
        await File.WriteAllTextAsync(SettingsFile, "{ not json", TestContext.Current.CancellationToken);

        var settings = await NewService().GetSettingsAsync();

        // Defaults are used, but ShowOnboarding is null rather than true, unlike a fresh install.
        Assert.Null(settings.ShowOnboarding);
        Assert.Equal("Ctrl+Shift+P", settings.Hotkey.ToString());
        Assert.True(settings.LaunchAtStartup);
    }
}

public class HotkeyAndTargetPreferenceTests
{
    /// <summary>
    /// Modifiers are always written as Ctrl, Alt, Shift, Win, whatever order the flags are combined
    /// in, and then comes the keycap. D5 prints as "5", Escape as "Esc" and OemPlus as "=". A
    /// missing key or missing modifiers gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(Keys.P, ModifierKeys.Control | ModifierKeys.Shift, "Ctrl+Shift+P")]
    [InlineData(Keys.D5, ModifierKeys.Windows | ModifierKeys.Shift | ModifierKeys.Alt | ModifierKeys.Control, "Ctrl+Alt+Shift+Win+5")]
    [InlineData(Keys.Escape, ModifierKeys.Alt, "Alt+Esc")]
    [InlineData(Keys.OemPlus, ModifierKeys.Control, "Ctrl+=")]
    [InlineData(Keys.None, ModifierKeys.Control, "")]
    [InlineData(Keys.K, ModifierKeys.None, "")]
    public void HotkeyTextListsModifiersInOrderThenTheKeycap(Keys key, ModifierKeys modifiers, string expected)
    {
        Assert.Equal(expected, new HotkeyConfig { Key = key, Modifiers = modifiers }.ToString());
    }

    [Fact]
    public void OnlyPromptsAndWorkflowsAreRememberedAndMatchedByKindAndId()
    {
        var formal = AppRewriteTargetPreference.Create(RewriteOptionKind.Prompt, "formal", "Formal");
        Assert.True(formal.IsUsable);
        // Auto cannot be remembered, and neither can a prompt with a blank id.
        Assert.False(AppRewriteTargetPreference.FromOption(RewriteOption.Auto).IsUsable);
        Assert.False(AppRewriteTargetPreference.Create(RewriteOptionKind.Prompt, " ", "Blank").IsUsable);

        // Matching uses kind and id only, so a renamed title still matches. Id comparison is
        // case-sensitive, and null never matches.
        Assert.True(formal.Matches(AppRewriteTargetPreference.Create(RewriteOptionKind.Prompt, "formal", "Renamed")));
        Assert.False(formal.Matches(AppRewriteTargetPreference.Create(RewriteOptionKind.Workflow, "formal", "Formal")));
        Assert.False(formal.Matches(AppRewriteTargetPreference.Create(RewriteOptionKind.Prompt, "Formal", "Formal")));
        Assert.False(formal.Matches(null));

        // A blank title falls back to the id.
        Assert.Equal("wf-9", AppRewriteTargetPreference.Create(RewriteOptionKind.Workflow, "wf-9", "  ").Title);
        // App ids are trimmed and lower-cased. Null or blank input gives an empty string.
        Assert.Equal("slack.exe", AppRewriteTargetPreference.NormalizeAppId("  Slack.EXE "));
        Assert.Equal("", AppRewriteTargetPreference.NormalizeAppId("   "));
        Assert.Equal("", AppRewriteTargetPreference.NormalizeAppId(null));
    }
}
