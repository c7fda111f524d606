/*
 * Covers signing in, signing out and the prompt cache against the test server at
 * AppSession.ServerUrl. That server's recorded state (client events, pairing confirmations, token
 * exchanges and its prompt catalog) is read as JSON through AppSession.ServerState. Checks compare
 * counts taken before and after an action rather than absolute numbers, so entries left by earlier
 * tests in the collection do not matter. UI steps reuse SettingsWindowTests.OpenAsync and Close,
 * while service-level steps call the registered services directly.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Quavimex.Models;
using Quavimex.Services;
using System.Windows.Forms;
using Xunit;

namespace Quavimex.Tests;

[Collection("App")]
public class SignInTests
{
    /// <summary>
    /// The account the server signs in; the account box, credential store, balloon and pairing
    /// count are all checked against it.
    /// </summary>
    private const string Email = "member@quavimex.example";

    [AvaloniaFact]
    public async Task SignInFromSettingsGoesThroughBrowserAndPipeThenSavesTokenAndLoadsStyles()
    {
        await AppSession.StartedAsync();
        var auth = AppSession.Get<IAuthenticationService>();
        var credentials = AppSession.Get<ICredentialService>();
        var prompts = AppSession.Get<IPromptService>();
        // Signing out first makes the Account page show the sign-in button, so the flow runs from
        // the start.
        await auth.SignOutAsync();
        var (started, completed, pairings) = (Events("sign_in_started"), Events("sign_in_completed"), Pairings());
        // Only balloons after this index count, since Skip(balloons) is used when checking for the
        // welcome balloon.
        var balloons = StandInShell.Balloons.Count;
        var window = await SettingsWindowTests.OpenAsync("Account");

        // The browser stand-in opens the sign-in page; its quavimex:// answer starts a second app, which
        // hands the callback to this one over the pipe.
        AppSession.Click(AppSession.Field<Button>(window, "_signInButton")!);
        // The longer 90-second limit covers the browser round trip and the start of the second
        // app.
        await AppSession.WaitUntilAsync(() => Text(window, "_accountTextBox") == Email, 90);

        var token = await credentials.GetTokenAsync();
        // The stored token must be exactly 43 characters long.
        Assert.Equal(43, token?.Length);
        Assert.Equal(Email, await credentials.GetUserEmailAsync());
        Assert.True(AppSession.Field<Button>(window, "_signOutButton")!.IsVisible);
        // The welcome balloon, the completed event and a windows pairing for this email may land
        // after the account text changes, so they are awaited rather than asserted.
        await AppSession.WaitUntilAsync(() => StandInShell.Balloons.Skip(balloons).Contains(("Successfully Signed In", $"Welcome, {Email}!"))
            && Events("sign_in_completed") > completed && Pairings() > pairings);
        Assert.True(Events("sign_in_started") > started);
        // Waits, for up to 45 seconds, until workflows and prompt options are loaded and the style
        // combo holds one item per rewrite option.
        await AppSession.WaitUntilAsync(() => prompts.GetAllWorkflows().Count > 0
            && prompts.GetAllRewriteOptions().Count(o => o.Kind == RewriteOptionKind.Prompt) > 0
            && AppSession.Field<ComboBox>(window, "_promptComboBox")!.ItemCount == prompts.GetAllRewriteOptions().Count, 45);

        // After a restart the saved token is used as it is.
        Assert.Equal(token, await new AuthenticationService(new CredentialService()).GetAccessTokenAsync());
        SettingsWindowTests.Close();
    }

    [AvaloniaFact]
    public async Task CallbackWithWrongStateOrCodeLengthIsRefusedAndNothingIsSaved()
    {
        await AppSession.StartedAsync();
        var auth = AppSession.Get<IAuthenticationService>();
        var credentials = AppSession.Get<ICredentialService>();
        await auth.SignOutAsync();
        // Baseline for the server's token exchange count; refused callbacks must leave it
        // unchanged.
        var exchanges = Exchanges();

        // The task is deliberately not awaited: the login stays pending with _pendingState set, so
        // callbacks can be tested against it.
        var login = auth.InitiateLoginAsync("login"); // the browser stand-in brings the real callback seconds later
        var state = AppSession.Field<string>(auth, "_pendingState")!;
        // A 43-character code, so the first callback fails on the state alone.
        var code = new string('c', 43);
        // Prefixing "x" makes the state differ from the pending one, so the callback returns null.
        Assert.Null(await auth.HandleCallbackAsync($"quavimex://auth/callback?code={code}&state=x{state}"));
        // Dropping one character leaves a 42-character code with the right state, so the length
        // check alone refuses it.
        Assert.Null(await auth.HandleCallbackAsync($"quavimex://auth/callback?code={code[1..]}&state={state}"));
        Assert.Null(await credentials.GetTokenAsync());
        Assert.Null(await credentials.GetUserEmailAsync());
        // Neither refusal reached the server, because the exchange count is still the baseline.
        Assert.Equal(exchanges, Exchanges());

        // The refused callbacks leave the sign-in open for the real one.
        Assert.True(await login.WaitAsync(TimeSpan.FromSeconds(90)));
        // Exactly one exchange followed: the real callback that completed the pending login.
        Assert.Equal(exchanges + 1, Exchanges());
    }

    [AvaloniaFact]
    public async Task SignOutFromSettingsDeletesCredentialsAndClearsThePromptCache()
    {
        await AppSession.StartedAsync();
        await AppSession.SignInAsync();
        var credentials = AppSession.Get<ICredentialService>();
        var prompts = AppSession.Get<IPromptService>();
        // A forced refresh writes the cache file, so its deletion on sign-out can be checked.
        await prompts.RefreshPromptsAsync(force: true);
        var cache = AppSession.Field<string>(prompts, "_cacheFilePath")!;
        Assert.True(File.Exists(cache));
        var window = await SettingsWindowTests.OpenAsync("Account");

        AppSession.Click(AppSession.Field<Button>(window, "_signOutButton")!);
        await AppSession.WaitUntilAsync(() => Text(window, "_accountTextBox") == "Not signed in");

        Assert.Null(await credentials.GetTokenAsync());
        Assert.Null(await credentials.GetUserEmailAsync());
        Assert.False(File.Exists(cache));
        // After sign-out the option list falls back to the single Auto entry.
        Assert.Equal([RewriteOption.Auto], prompts.GetAllRewriteOptions());
        Assert.True(AppSession.Field<Button>(window, "_signInButton")!.IsVisible);
        Assert.False(AppSession.Field<Button>(window, "_signOutButton")!.IsVisible);
        Assert.Equal("Signed out", Text(window, "_statusTitleText"));
        SettingsWindowTests.Close();
    }

    [AvaloniaFact]
    public async Task RefreshWritesThePromptCacheAndA402FromWorkflowsKeepsThePrompts()
    {
        await AppSession.StartedAsync();
        await AppSession.SignInAsync();
        var prompts = AppSession.Get<IPromptService>();
        var cache = AppSession.Field<string>(prompts, "_cacheFilePath")!;
        // Starts from a fresh cache that holds both prompts and workflows.
        await prompts.RefreshPromptsAsync(force: true);
        Assert.True(CachedCount(cache, "prompts") > 0);
        Assert.True(CachedCount(cache, "workflows") > 0);
        var window = await SettingsWindowTests.OpenAsync("Rewrite");
        try
        {
            // Tells the server's plan to exclude workflows before the window's Refresh runs.
            await SetPlanWorkflowsAsync(false);
            // This finds the first button anywhere in the window whose content includes a
            // "Refresh" text block, whatever its tag.
            AppSession.Click(window.GetLogicalDescendants().OfType<Button>().First(b =>
                b.Content is StackPanel stack && stack.Children.OfType<TextBlock>().Any(t => t.Text == "Refresh")));
            await AppSession.WaitUntilAsync(() => Text(window, "_statusTitleText") == "Refreshed");

            // Workflows are emptied both in memory and in the cache file, while prompts remain in
            // both.
            Assert.Empty(prompts.GetAllWorkflows());
            Assert.Contains(prompts.GetAllRewriteOptions(), o => o.Kind == RewriteOptionKind.Prompt);
            Assert.Equal(0, CachedCount(cache, "workflows"));
            Assert.True(CachedCount(cache, "prompts") > 0);
        }
        finally
        {
            // Workflows are switched back on and refreshed before closing, so the check after the
            // finally block can see them again.
            await SetPlanWorkflowsAsync(true);
            await prompts.RefreshPromptsAsync(force: true);
            SettingsWindowTests.Close();
        }
        Assert.NotEmpty(prompts.GetAllWorkflows());
    }

    [AvaloniaFact]
    public async Task PromptServiceCreatesEditsAndDeletesACustomPrompt()
    {
        await AppSession.StartedAsync();
        await AppSession.SignInAsync();
        var prompts = AppSession.Get<IPromptService>();

        // Creating a prompt adds it to GetCustomPrompts straight away, with no separate refresh.
        var created = (await prompts.CreatePromptAsync("Team notes", "Keep it short."))!;
        Assert.Contains(prompts.GetCustomPrompts(), p => p.Id == created.Id && p.Title == "Team notes");

        // An update keeps the prompt's id and changes its title and text.
        var edited = (await prompts.UpdatePromptAsync(created, "Team updates", "Keep it short and friendly."))!;
        Assert.Equal(created.Id, edited.Id);
        Assert.Equal("Keep it short and friendly.", prompts.GetCustomPrompts().Single(p => p.Id == created.Id).PromptText);
        // The edited prompt also appears among the rewrite options, in the custom prompts section.
        Assert.Contains(prompts.GetAllRewriteOptions(), o =>
            o.Id == created.Id && o.Title == "Team updates" && o.SectionTitle == RewriteOption.CustomPromptsSection);

        await prompts.DeletePromptAsync(edited);
        Assert.DoesNotContain(prompts.GetCustomPrompts(), p => p.Id == created.Id);
        // Deletion removes the prompt from the server catalog as well as from the local list.
        Assert.DoesNotContain(AppSession.ServerState().GetProperty("catalog").GetProperty("prompts").EnumerateArray(),
            p => p.GetProperty("id").GetString() == created.Id);
    }


    /// <summary>
    /// The account field is a TextBox and the status field a TextBlock, so both kinds are read; any
    /// other type gives null.
    /// </summary>
    private static string? Text(MainWindow window, string field) => AppSession.Field<object>(window, field) switch
    {
        TextBox box => box.Text,
        TextBlock block => block.Text,
        _ => null,
    };

    /// <summary>
    /// Counts the server's client events with this name; the tests compare it before and after an
    /// action.
    /// </summary>
    private static int Events(string name) => AppSession.ServerState().GetProperty("rewrites").GetProperty("client_events")
        .EnumerateArray().Count(e => e.GetProperty("event").GetString() == name);

    /// <summary>
    /// Counts only pairing confirmations for the windows platform and this test's email.
    /// </summary>
    private static int Pairings() => AppSession.ServerState().GetProperty("rewrites").GetProperty("pairing_confirmations")
        .EnumerateArray().Count(p => p.GetProperty("platform").GetString() == "windows" && p.GetProperty("email").GetString() == Email);

    private static int Exchanges() => AppSession.ServerState().GetProperty("auth").GetProperty("exchanges").GetInt32();

    /// <summary>
    /// Parses the whole cache file on each call; GetProperty throws when the list is absent.
    /// </summary>
    private static int CachedCount(string cache, string list) =>
        JsonDocument.Parse(File.ReadAllText(cache)).RootElement.GetProperty(list).GetArrayLength();

    /// <summary>
    /// Posts to the server's plan endpoint; EnsureSuccessStatusCode makes any non-success reply
    /// fail the test.
    /// </summary>
    private static async Task SetPlanWorkflowsAsync(bool included)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync($"{AppSession.ServerUrl}/_stand-in/plan", new { workflows = included })).EnsureSuccessStatusCode();
    }
}
