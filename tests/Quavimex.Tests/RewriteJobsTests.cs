/*
 * End-to-end tests of the three hotkey rewrite jobs and of ApiService's error mapping, run in the
 * headless app from AppSession. Ctrl+Shift+P opens the review dialog, Ctrl+Shift+O rewrites in
 * place behind a status HUD, and Ctrl+Shift+K opens the canvas. The selection is written to
 * WindowFile first, and the delivered text is read back from it. After each job, LastRewriteAsync
 * fetches the server's record of the last rewrite, and Feedback turns its events into
 * "event:source" strings for comparison.
 */
using System.Net;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Quavimex.Exceptions;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.UI;
using Xunit;
using static Quavimex.Tests.AppSession;
using Clipboard = System.Windows.Forms.Clipboard;
using StandInShell = System.Windows.Forms.StandInShell;

namespace Quavimex.Tests;

[Collection("App")]
public class RewriteJobsTests
{
    /// <summary>
    /// Modifier mask for StandInShell.PressKeys, where the letter picks the job.
    /// </summary>
    private const uint CtrlShift = 0x2 | 0x4;

    [AvaloniaFact]
    public async Task ReviewRewriteFromHotkeyReplacesSelectionRestoresClipboardAndRecordsFeedback()
    {
        await StartedAsync();
        await SignInAsync();
        // The double space and the missing capital and period are what the rewrite fixes, and the
        // request must still carry the text exactly as selected.
        File.WriteAllText(WindowFile, "i think  we should meet tomorrow");
        // Set beforehand so the test can show the paste restored it afterwards.
        await Get<IClipboardService>().SetTextAsync("copied before");

        Assert.True(StandInShell.PressKeys(CtrlShift, 'P'));
        var dialog = await WindowAsync("Review rewrite");
        var improved = Named<TextBox>(dialog, "Editable rewrite result");
        await WaitUntilAsync(() => improved.Text == "I think we should meet tomorrow.");
        Click(Named<Button>(dialog, "Replace selected text"));

        await WaitUntilAsync(() => File.ReadAllText(WindowFile) == "I think we should meet tomorrow." && Clipboard.GetText() == "copied before" && Idle());
        // feedback: 1 makes LastRewriteAsync wait until the server holds the accept event.
        var rewrite = await LastRewriteAsync(feedback: 1);
        Assert.Equal("i think  we should meet tomorrow", rewrite.GetProperty("request").GetProperty("text_to_improve").GetString());
        Assert.Equal(["accepted:review"], Feedback(rewrite));
    }

    [AvaloniaFact]
    public async Task NothingSelectedShowsTheSelectTextFirstHint()
    {
        await StartedAsync();
        await SignInAsync();
        // An empty selection ends in the status HUD's hint rather than a rewrite.
        File.WriteAllText(WindowFile, "");

        Assert.True(StandInShell.PressKeys(CtrlShift, 'P'));
        var hud = await WindowAsync("Instant rewrite status");
        await WaitUntilAsync(() => Texts(hud).Contains("Select text first") && Idle());
        Assert.Contains("Highlight text, then press Ctrl+Shift+P again.", Texts(hud));
    }

    [AvaloniaFact]
    public async Task InstantRewriteReplacesSelectionWithProgressAndUndoHintAndOffersSignInOnUnauthorized()
    {
        await StartedAsync();
        await SignInAsync();
        File.WriteAllText(WindowFile, "we should  meet tomorrow");
        await Get<IClipboardService>().SetTextAsync("copied before");
        var shown = new List<string?>();
        // Records every TextBlock text change, so the short-lived progress message can be asserted
        // after the HUD has moved on. Disposing the handle stops the recording.
        using var watch = TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>((block, _) => shown.Add(block.Text));

        Assert.True(StandInShell.PressKeys(CtrlShift, 'O'));
        await WaitUntilAsync(() => File.ReadAllText(WindowFile) == "We should meet tomorrow." && Clipboard.GetText() == "copied before" && Idle());
        var hud = await WindowAsync("Instant rewrite status");
        // The HUD's final message names the chosen style and the undo key.
        await WaitUntilAsync(() => Texts(hud).Contains("Auto: Polish - Press Ctrl+Z to undo"));
        Assert.Contains("Choosing the best style...", shown);
        Assert.Equal(["accepted:instant"], Feedback(await LastRewriteAsync(feedback: 1)));

        // A token the server does not know: the HUD's error and the error dialog that offers to sign in.
        var auth = Get<IAuthenticationService>();
        await auth.SignOutAsync();
        // Saved right after signing out, so the next job sends it as the session token.
        await Get<ICredentialService>().SaveTokenAsync(new string('x', 43));
        try
        {
            Assert.True(StandInShell.PressKeys(CtrlShift, 'O'));
            var error = await WindowAsync("Quavimex needs attention");
            // The failure shows both in the HUD and in an error window offering Sign in, and the
            // window text keeps the first rewrite's result.
            Assert.Contains("Could not complete the rewrite.", Texts(hud));
            Assert.True(Named<Button>(error, "Sign in").IsVisible);
            Click(Named<Button>(error, "Close"));
            await WaitUntilAsync(Idle);
            Assert.Equal("We should meet tomorrow.", File.ReadAllText(WindowFile));
        }
        finally
        {
            // Replaces the unknown token with a real sign-in and reloads prompts for that session.
            await auth.SignOutAsync();
            await SignInAsync();
            await Get<IPromptService>().RefreshPromptsAsync(force: true);
        }
    }

    [AvaloniaFact]
    public async Task CanvasRewriteOfTypedTextInsertsTheResultIntoTheWindow()
    {
        await StartedAsync();
        await SignInAsync();
        File.WriteAllText(WindowFile, "the other app's text");

        Assert.True(StandInShell.PressKeys(CtrlShift, 'K'));
        var canvas = await WindowAsync("Canvas rewrite");
        var source = Named<TextBox>(canvas, "Source");
        // The canvas starts empty even though WindowFile holds text: it works on typed text, not
        // on the selection.
        Assert.True(string.IsNullOrEmpty(source.Text));
        source.Text = "lets try  friday";
        source.Focus();
        // Ctrl+Enter in the focused source runs the rewrite, and the source text stays as typed.
        canvas.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Control);
        var result = Named<TextBox>(canvas, "Editable rewrite result");
        await WaitUntilAsync(() => result.Text == "Lets try friday.");
        Assert.Equal("lets try  friday", source.Text);

        // Insert delivers the result into WindowFile, replacing its earlier contents.
        Click(Named<Button>(canvas, "Insert canvas rewrite"));
        await WaitUntilAsync(() => File.ReadAllText(WindowFile) == "Lets try friday." && Idle());
        Assert.Equal(["accepted:canvas"], Feedback(await LastRewriteAsync(feedback: 1)));
    }

    [AvaloniaFact]
    public async Task ReviewDialogActionsChangesThumbsVariantsPromptSwitchEditCancelAndCopy()
    {
        await StartedAsync();
        await SignInAsync();
        const string selected = "we can't go. i'm sorry";
        File.WriteAllText(WindowFile, selected);

        Assert.True(StandInShell.PressKeys(CtrlShift, 'P'));
        var dialog = await WindowAsync("Review rewrite");
        var improved = Named<TextBox>(dialog, "Editable rewrite result");
        await WaitUntilAsync(() => improved.Text == "We can't go. I'm sorry.");
        // The first rewrite's id is kept because the style switch below makes a new last rewrite,
        // while the thumbs and retry events stay with the first.
        var first = (await LastRewriteAsync()).GetProperty("rewrite_id").GetString();

        // Changes shows the diff view in place of the editable box, and Result switches back.
        Click(Named<Button>(dialog, "Changes"));
        Assert.True(Named<Control>(dialog, "Rewritten text with added words underlined").IsVisible);
        Assert.False(improved.IsVisible);
        Click(Named<Button>(dialog, "Result"));
        // Like and dislike each add an event, so the count goes from 1 to 2, and both stay in the
        // record.
        Click(Named<Button>(dialog, "Like rewrite"));
        await LastRewriteAsync(feedback: 1);
        Click(Named<Button>(dialog, "Dislike rewrite"));
        await LastRewriteAsync(feedback: 2);

        // Generate another result asks for a variant, and Previous result returns to the first
        // text.
        Click(Named<Button>(dialog, "Generate another result"));
        await WaitUntilAsync(() => improved.Text == "We cannot go. I am sorry.");
        Click(Named<Button>(dialog, "Previous result"));
        Assert.Equal("We can't go. I'm sorry.", improved.Text);

        // The style picker is found by the type of its items rather than by name.
        var prompts = dialog.GetVisualDescendants().OfType<ComboBox>().First(box => box.ItemsSource is IEnumerable<TextImprovementPromptOption>);
        prompts.SelectedItem = prompts.Items.OfType<TextImprovementPromptOption>().First(option => option.Title == "Formal");
        // Choosing Formal regenerates the text as a new rewrite under target prompt:formal, as
        // checked below.
        await WaitUntilAsync(() => improved.Text == "We cannot go. I am sorry.");
        // Editing before Cancel makes the cancel event carry result_edited "true".
        improved.Text += " Thanks.";
        Click(Named<Button>(dialog, "Cancel"));

        var regenerated = await LastRewriteAsync(feedback: 1);
        Assert.Equal("prompt:formal", regenerated.GetProperty("target").GetString());
        Assert.Equal(["cancelled:review"], Feedback(regenerated));
        Assert.Equal("true", regenerated.GetProperty("feedback")[0].GetProperty("metadata").GetProperty("result_edited").GetString());
        var original = (await ServerStateAsync()).GetProperty("rewrites").GetProperty("rewrites").EnumerateArray()
            .Single(rewrite => rewrite.GetProperty("rewrite_id").GetString() == first);
        // The first rewrite keeps both thumbs events, then one retry for the variant and one for
        // the style switch, and stores the variant text.
        Assert.Equal(["liked:thumbs", "disliked:thumbs", "retried:variant", "retried:style"], Feedback(original));
        Assert.Equal("We cannot go. I am sorry.", original.GetProperty("variants")[0].GetString());
        // Cancel leaves the selection in the window untouched.
        Assert.Equal(selected, File.ReadAllText(WindowFile));

        await WaitUntilAsync(Idle);
        Assert.True(StandInShell.PressKeys(CtrlShift, 'P'));
        dialog = await WindowAsync("Review rewrite");
        improved = Named<TextBox>(dialog, "Editable rewrite result");
        await WaitUntilAsync(() => improved.Text == "We can't go. I'm sorry.");
        // Copy puts the edited result on the clipboard and records copied:review without touching
        // the window text.
        Click(Named<Button>(dialog, "Copy edited result"));
        await WaitUntilAsync(() => Clipboard.GetText() == "We can't go. I'm sorry." && Idle());
        Assert.Equal(["copied:review"], Feedback(await LastRewriteAsync(feedback: 1)));
        Assert.Equal(selected, File.ReadAllText(WindowFile));
    }

    [AvaloniaFact]
    public async Task ServerFailureOfTheReviewRewriteOffersARetryThatAsksTheServerAgain()
    {
        await StartedAsync();
        await SignInAsync();
        // The server cannot carry out this custom prompt and answers 501 (see the ApiService test
        // below), so the review rewrite with it fails.
        var prompt = await Get<IApiService>().CreatePromptAsync("Pirate", "Talk like a pirate, arr.");
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        try
        {
            await Get<IPromptService>().RefreshPromptsAsync(force: true);
            settings.WritingStyle = prompt.Id;
            await Get<ISettingsService>().SaveSettingsAsync(settings);
            File.WriteAllText(WindowFile, "hello there");

            Assert.True(StandInShell.PressKeys(CtrlShift, 'P'));
            var error = await WindowAsync("Quavimex needs attention");
            Assert.Contains("The server may be temporarily unavailable.", string.Join("\n", Texts(error)));
            Click(Named<Button>(error, "Retry"));
            Window? again = null;
            // Retry must send a new request: the test waits for a second error window, a different
            // instance from the first.
            await WaitUntilAsync(() => (again = OpenWindows.LastOrDefault(w => w.Title == "Quavimex needs attention")) is { } shown && shown != error);
            Click(Named<Button>(again!, "Close"));

            var dialog = await WindowAsync("Review rewrite");
            // After the error is closed, the dialog stays open with no result and copying is
            // disabled.
            await WaitUntilAsync(() => Texts(dialog).Contains("No result"));
            Assert.False(Named<Button>(dialog, "Copy edited result").IsEnabled);
            Click(Named<Button>(dialog, "Cancel"));
            await WaitUntilAsync(Idle);
        }
        finally
        {
            // Resets the style to "auto" and deletes the prompt whatever happened above.
            settings.WritingStyle = "auto";
            await Get<ISettingsService>().SaveSettingsAsync(settings);
            await Get<IApiService>().DeletePromptAsync(prompt.Id);
        }
    }

    [AvaloniaFact]
    public async Task ReplaceThatCannotWriteTheClipboardReportsTheErrorInsteadOfPasting()
    {
        await StartedAsync();
        await SignInAsync();
        File.WriteAllText(WindowFile, "we should  meet");
        Assert.True(StandInShell.PressKeys(CtrlShift, 'P'));
        var dialog = await WindowAsync("Review rewrite");
        var improved = Named<TextBox>(dialog, "Editable rewrite result");
        await WaitUntilAsync(() => improved.Text == "We should meet.");
        // Baseline count, so only an error balloon raised by this Replace counts.
        var errors = StandInShell.Balloons.Count(balloon => balloon.Title == "Rewrite Error");

        // Another app holds the clipboard: the stand-in clipboard's file can't be written.
        var held = Directory.CreateDirectory(Path.Combine(Root, "standin", $"clipboard.txt.{Environment.ProcessId}.tmp"));
        // The directory sits at the per-process temporary path of the clipboard file and so blocks
        // that write. It is removed in finally even if the wait fails.
        try
        {
            Click(Named<Button>(dialog, "Replace selected text"));
            await WaitUntilAsync(() => StandInShell.Balloons.Count(balloon => balloon.Title == "Rewrite Error") > errors && Idle());
        }
        finally
        {
            held.Delete();
        }
        // The failed clipboard write stops the paste: the window keeps the original text and no
        // feedback is recorded.
        Assert.Equal("we should  meet", File.ReadAllText(WindowFile));
        Assert.Empty(Feedback(await LastRewriteAsync()));
    }

    [AvaloniaFact]
    public async Task CustomInstructionsStyleAndSpeedSavedInSettingsReachTheRewriteRequest()
    {
        await StartedAsync();
        await SignInAsync();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        // Opens the settings window on its Rewrite page and reaches the window and its controls by
        // field name through the Field helper.
        App.ShowSettingsWindow("Rewrite");
        var window = Field<MainWindow>(Avalonia.Application.Current!, "_mainWindow")!;
        // Waits for the window's _loaded flag before changing its controls.
        await WaitUntilAsync(() => Field<bool>(window, "_loaded"));
        try
        {
            // Fastest maps to RewriteReasoningEffort.LunaLow, which is sent as "luna_low" below.
            Click(Named<Button>(window, "Fastest"));
            await WaitUntilAsync(() => settings.RewriteReasoningEffort == RewriteReasoningEffort.LunaLow);
            Field<TextBox>(window, "_customInstructionsTextBox")!.Text = "Sign off with: Best, Ana";
            var styles = Field<ComboBox>(window, "_promptComboBox")!;
            styles.SelectedItem = styles.Items.First(item => item?.ToString() == "Formal");
            // Save stores the typed instructions and the Formal style in the shared settings
            // object.
            Click(Field<Button>(window, "_saveButton")!);
            await WaitUntilAsync(() => settings.WritingStyle == "formal" && settings.CustomInstructions == "Sign off with: Best, Ana");
            window.Close();

            File.WriteAllText(WindowFile, "we can't go");
            Assert.True(StandInShell.PressKeys(CtrlShift, 'O'));
            await WaitUntilAsync(() => File.ReadAllText(WindowFile) == "We cannot go." && Idle());
            // The request must carry the saved custom instructions, the formal prompt id and the
            // reasoning effort.
            var request = (await LastRewriteAsync()).GetProperty("request");
            Assert.Equal("Sign off with: Best, Ana", request.GetProperty("custom_instructions").GetString());
            Assert.Equal("formal", request.GetProperty("prompt_id").GetString());
            Assert.Equal("luna_low", request.GetProperty("reasoning_effort").GetString());
        }
        finally
        {
            window.Close();
            (settings.WritingStyle, settings.CustomInstructions, settings.RewriteReasoningEffort) = ("auto", null, null);
            // Saves the defaults ("auto", no custom instructions, no effort) rather than the
            // values from before the test.
            await Get<ISettingsService>().SaveSettingsAsync(settings);
        }
    }

    [AvaloniaFact]
    public async Task ApiServiceRewriteMapsUnknownTokenUsedUpPlanAndServerFailureToApiException()
    {
        await StartedAsync();
        await SignInAsync();
        var credentials = Get<ICredentialService>();
        var signedIn = (await credentials.GetTokenAsync())!;
        var prompt = await Get<IApiService>().CreatePromptAsync("Pirate", "Talk like a pirate, arr.");

        // Saves the token, then calls a new ApiService built over the same credentials until an
        // ApiException comes back. A success is allowed only while attempt is below attempts, so
        // attempts: 1 needs the first call to fail, and attempts: 100 lets up to 99 calls succeed
        // first.
        async Task<ApiException> FailureAsync(string token, RewriteTarget target, int attempts = 1)
        {
            await credentials.SaveTokenAsync(token);
            var api = new ApiService(new HttpClient(), new AuthenticationService(credentials), Get<ISettingsService>());
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    await api.RewriteTextWithMetadataAsync(RewriteInput.Plain("hello there"), target);
                    Assert.True(attempt < attempts, "The rewrite did not fail");
                }
                catch (ApiException error)
                {
                    return error;
                }
            }
        }

        try
        {
            // An unknown token gives 401 with a sign-in-again message.
            var unknownToken = await FailureAsync(new string('x', 43), RewriteTarget.Auto);
            Assert.Equal(HttpStatusCode.Unauthorized, unknownToken.StatusCode);
            Assert.Equal("Your Quavimex session has expired. Sign in again.", unknownToken.Message);

            // A freshly paired account may succeed up to 99 times before failing; the failure must
            // be 402 Payment Required, naming the Free plan's 30 rewrites.
            var usedUpMember = (await PairAsync("used-up@quavimex.example")).GetProperty("token").GetString()!;
            var usedUp = await FailureAsync(usedUpMember, RewriteTarget.Auto, attempts: 100);
            Assert.Equal(HttpStatusCode.PaymentRequired, usedUp.StatusCode);
            Assert.StartsWith("You've used all 30 rewrites included in the Free plan", usedUp.Message);

            // The real token with the unsupported custom prompt gives 501: the plain message names
            // the prompt, and the detailed one adds the HTTP status.
            var serverFailure = await FailureAsync(signedIn, RewriteTarget.Prompt(prompt.Id));
            Assert.Equal(HttpStatusCode.NotImplemented, serverFailure.StatusCode);
            Assert.StartsWith("This server can't carry out the prompt \"Pirate\"", serverFailure.Message);
            Assert.Contains("(HTTP 501", serverFailure.GetDetailedMessage());
        }
        finally
        {
            // Puts back the signed-in token and deletes the prompt.
            await credentials.SaveTokenAsync(signedIn);
            await Get<IApiService>().DeletePromptAsync(prompt.Id);
        }
    }

    /// <summary>
    /// True when no rewrite job is in progress; most waits combine it with their own condition.
    /// </summary>
    private static bool Idle() => !Get<ITextRewriteService>().IsProcessing;

    /// <summary>
    /// Each feedback item as "event:source", in the order the server holds them.
    /// </summary>
    private static string[] Feedback(JsonElement rewrite) => rewrite.GetProperty("feedback").EnumerateArray()
        .Select(item => item.GetProperty("event").GetString() + ":" + item.GetProperty("metadata").GetProperty("source").GetString())
        .ToArray();

    /// <summary>The stand-in server's last rewrite, once it has kept at least this much feedback for it.</summary>
    private static async Task<JsonElement> LastRewriteAsync(int feedback = 0)
    {
        // Reads the server state up to 101 times, 100 ms apart, until the last rewrite has at
        // least the requested number of feedback events. On the final try it returns whatever it
        // has, so the caller's assertion reports the mismatch.
        for (var attempt = 0; ; attempt++)
        {
            var last = (await ServerStateAsync()).GetProperty("rewrites").GetProperty("rewrites").EnumerateArray().Last();
            if (last.GetProperty("feedback").GetArrayLength() >= feedback || attempt == 100)
                return last;
            await Task.Delay(100);
        }
    }
}
