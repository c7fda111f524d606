using Avalonia.Headless.XUnit;
using Quavimex.Services;
using System.Windows.Forms;
using Xunit;

namespace Quavimex.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, so these never touch the shared app at the
/// same time.
/// </summary>
[Collection("App")]
public class AppStartTests
{
    [AvaloniaFact]
    public async Task RunningAppShowsTrayIconDefaultHotkeysAndBackgroundBalloon()
    {
        await AppSession.StartedAsync();
        var hotkeys = AppSession.Get<IHotkeyService>();
        // Every AppHotkeyAction value must be registered, so an action added without a registered
        // hotkey fails here.
        Assert.All(Enum.GetValues<AppHotkeyAction>(), action => Assert.True(hotkeys.IsRegisteredFor(action)));
        Assert.Equal("Quavimex", StandInShell.VisibleIcons.Single().Text);
        // Waited for, not asserted at once, as the balloon may come after the running state is
        // reached.
        await AppSession.WaitUntilAsync(() => StandInShell.Balloons.Any(b => b.Title == "Quavimex is running in the background"));
    }

    [AvaloniaFact]
    public async Task ForwardedSettingsUrlOpensThatPageThroughThePipe()
    {
        await AppSession.StartedAsync();
        Assert.True(await IPCService.SendMessageAsync("quavimex://settings?page=Memory"));
        // Reads the private fields _mainWindow and _currentPageKey by reflection, so renaming
        // either breaks this test.
        await AppSession.WaitUntilAsync(() =>
            AppSession.Field<MainWindow>(Avalonia.Application.Current!, "_mainWindow") is { IsVisible: true } window
            && AppSession.Field<string>(window, "_currentPageKey") == "Memory");
        AppSession.Field<MainWindow>(Avalonia.Application.Current!, "_mainWindow")!.Close();
    }

    [AvaloniaFact]
    public async Task PressedHotkeyReachesHotkeyServiceWithItsAction()
    {
        await AppSession.StartedAsync();
        await AppSession.SignInAsync(); // signed out, the rewrite would start a sign-in that lands during a later test
        var pressed = new List<AppHotkeyAction>();
        EventHandler handler = (_, e) => pressed.Add(((HotkeyPressedEventArgs)e).Action);
        var hotkeys = AppSession.Get<IHotkeyService>();
        hotkeys.HotkeyPressed += handler;
        File.WriteAllText(AppSession.WindowFile, ""); // the review rewrite it starts then ends at "Select text first"
        try
        {
            // 0x2 | 0x4 is Ctrl+Shift; PressKeys is true only when a hotkey row matched and its
            // window took the message.
            Assert.True(StandInShell.PressKeys(0x2 | 0x4, 'P')); // Ctrl+Shift+P, the review rewrite's default
            // The same key with Ctrl alone matches no row, so nothing is delivered.
            Assert.False(StandInShell.PressKeys(0x2, 'P'));
            await AppSession.WaitUntilAsync(() => pressed.Count > 0);
            // A single entry shows that the unmatched press raised no event.
            Assert.Equal([AppHotkeyAction.RewriteSelection], pressed);
            // Lets the started rewrite finish before the next test runs.
            await AppSession.WaitUntilAsync(() => !AppSession.Get<ITextRewriteService>().IsProcessing);
        }
        finally
        {
            hotkeys.HotkeyPressed -= handler;
        }
    }

    [AvaloniaFact]
    public async Task ClipboardServiceCapturesAndReplacesTheOtherAppsSelection()
    {
        await AppSession.StartedAsync();
        File.WriteAllText(AppSession.WindowFile, "Selected words");
        var clipboard = AppSession.Get<IClipboardService>();
        // With other text already copied, the captured text can only come from the window file.
        await clipboard.SetTextAsync("what the user had copied");

        var captured = await clipboard.CaptureSelectedContentAsync(0x00010010);
        Assert.Equal("Selected words", captured!.Text);

        await clipboard.ReplaceSelectedContentAsync(new ClipboardReplacement("Replaced words."), 0x00010010);
        Assert.Equal("Replaced words.", File.ReadAllText(AppSession.WindowFile));
    }

    [AvaloniaFact]
    public async Task CredentialServiceSavesReadsAndDeletesTokenAndEmail()
    {
        await AppSession.StartedAsync();
        await AppSession.Get<IAuthenticationService>().SignOutAsync(); // the app then holds no token, as the store won't
        var credentials = AppSession.Get<ICredentialService>();
        await credentials.SaveTokenAsync("token-123");
        await credentials.SaveUserEmailAsync("user@example.com");
        Assert.Equal("token-123", await credentials.GetTokenAsync());
        Assert.Equal("user@example.com", await credentials.GetUserEmailAsync());

        // Both reads must then give null, which also leaves the store empty for later tests.
        await credentials.DeleteTokenAsync();
        await credentials.DeleteUserEmailAsync();
        Assert.Null(await credentials.GetTokenAsync());
        Assert.Null(await credentials.GetUserEmailAsync());
    }
}
