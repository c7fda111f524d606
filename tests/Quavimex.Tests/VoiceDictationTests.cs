/*
 * Headless end-to-end tests of voice dictation. The hotkey starts and stops recording, the HUD
 * shows the live transcript, and a review dialog shows the transcript and, in Rewrite mode, the
 * server's rewrite. A tone written to the microphone file is what the app hears. The server's
 * recorded state, with its transcription sessions and commits and its rewrites and feedback, is
 * fetched over HTTP and compared with what the HUD and dialog show. PrepareAsync takes a snapshot
 * before each dictation so NewSessions picks out only the sessions that test created, and tests
 * that change settings restore them in finally.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using NAudio.Wave;
using Quavimex.Models;
using Quavimex.Services;
using Quavimex.UI;
using System.Windows.Forms;
using Xunit;

namespace Quavimex.Tests;

[Collection("App")]
public class VoiceDictationTests
{
    /// <summary>
    /// The cast to the concrete service gives access to IsPaused, IsRecording and the private HUD
    /// and dialog fields.
    /// </summary>
    private static VoiceRewriteService Voice => (VoiceRewriteService)AppSession.Get<IVoiceRewriteService>();
    /// <summary>
    /// Hud and Dialog are read again on every access and are null once their window is gone, which
    /// the waits use to check that windows closed.
    /// </summary>
    private static VoiceDictationHud? Hud => AppSession.Field<VoiceDictationHud>(Voice, "_voiceHud");
    private static TextImprovementDialog? Dialog => AppSession.Field<TextImprovementDialog>(Voice, "_voiceDialog");
    /// <summary>
    /// Asserting the result makes a press that fails stop the test at once, instead of at a later
    /// timeout.
    /// </summary>
    private static void PressVoiceHotkey() => Assert.True(StandInShell.PressKeys(2 | 4, 0x20)); // Ctrl+Shift+Space

    // What a HUD line shows: its runs when it has them, else its text.
    private static string HudText(string name)
    {
        var text = AppSession.Field<TextBlock>(Hud!, name)!;
        // A null Text with no runs gives "". For example, runs "Hel" and "lo" give "Hello".
        return text.Inlines is { Count: > 0 } runs ? string.Concat(runs.OfType<Run>().Select(r => r.Text)) : text.Text ?? "";
    }

    [AvaloniaFact]
    public async Task RewriteModeShowsLiveTranscriptThenReviewsTheRewriteAndInsertsIt()
    {
        var (_, state) = await PrepareAsync(VoiceResultMode.Rewrite, toneSeconds: 1.0);
        File.WriteAllText(AppSession.WindowFile, "Text before dictation");

        PressVoiceHotkey();
        // The subtitle is taken while still recording, once it ends with the tone's final word
        // "percent.", before the second press stops recording.
        await AppSession.WaitUntilAsync(() => HudText("_statusText") == "Recording" && HudText("_subtitleText").EndsWith("percent."));
        var subtitle = HudText("_subtitleText");
        PressVoiceHotkey();
        // A RewriteId on the current candidate shows that the server's rewrite has reached the
        // dialog.
        await AppSession.WaitUntilAsync(() => Dialog?.CurrentCandidate?.RewriteId is not null);

        var transcript = Transcript(NewSessions(state), 0);
        // The subtitle shows only the last 21 characters of the transcript after an ellipsis. For
        // example, a 50-character transcript shows "…" followed by characters 29 to 49.
        Assert.Equal("…" + transcript[^21..], subtitle);
        // The last rewrite on the server belongs to this dictation, so its request text must be
        // the joined transcript.
        var rewrite = State().GetProperty("rewrites").GetProperty("rewrites").EnumerateArray().Last();
        Assert.Equal(transcript, rewrite.GetProperty("request").GetProperty("text_to_improve").GetString());
        Assert.Equal(transcript, Dialog!.OriginalText);
        Assert.Equal(rewrite.GetProperty("enhanced_text").GetString(), Dialog.ImprovedText);

        var improved = Dialog.ImprovedText;
        // The primary button inserts the improved text. Waiting for WindowFile to hold exactly
        // that text checks that it replaced "Text before dictation".
        Click(AppSession.Field<Button>(Dialog, "_primaryButton")!);
        await AppSession.WaitUntilAsync(() => File.ReadAllText(AppSession.WindowFile) == improved);
        Assert.Null(Hud);
    }

    [AvaloniaFact]
    public async Task TranscriptOnlyModeShowsTheTranscriptWithoutARewriteRequest()
    {
        var (settings, state) = await PrepareAsync(VoiceResultMode.TranscriptOnly, toneSeconds: 1.0);
        try
        {
            PressVoiceHotkey();
            await AppSession.WaitUntilAsync(() => HudText("_subtitleText").EndsWith("percent."));
            PressVoiceHotkey();
            // In transcript-only mode the dialog fills ImprovedText with the transcript itself, so
            // the wait ends once that text appears.
            await AppSession.WaitUntilAsync(() => Dialog?.ImprovedText.Length > 0);

            var transcript = Transcript(NewSessions(state), 0);
            Assert.Equal(transcript, Dialog!.OriginalText);
            Assert.Equal(transcript, Dialog.ImprovedText);
            Assert.Equal(Rewrites(state), Rewrites(State())); // no enhance request
            Click(ButtonIn(Dialog, "_window", b => b.Content as string == "Cancel"));
            // Cancel closes the dialog straight away, so no wait is needed before checking it is
            // gone.
            Assert.Null(Dialog);
        }
        finally
        {
            // Rewrite mode and the default microphone are restored even if the test fails, because
            // later tests share these settings.
            await SaveAsync(settings, VoiceResultMode.Rewrite, null);
        }
    }

    [AvaloniaFact]
    public async Task PauseResumeCancelAndRecordAgainWithModeAndMicrophoneSavedFromTheDialog()
    {
        var (settings, state) = await PrepareAsync(VoiceResultMode.Rewrite, toneSeconds: 0.6);
        try
        {
            // Pause, then resume: a new session whose transcript continues the first one.
            PressVoiceHotkey();
            await AppSession.WaitUntilAsync(() => HudText("_subtitleText").EndsWith("percent."));
            Click(AppSession.Field<Button>(Hud!, "_pauseButton")!);
            await AppSession.WaitUntilAsync(() => Voice.IsPaused && HudText("_statusText") == "Paused");
            Click(AppSession.Field<Button>(Hud!, "_resumeButton")!);
            await AppSession.WaitUntilAsync(() => Voice.IsRecording);
            // Waiting until the second session has transcribed text makes sure the resumed
            // recording heard audio before Stop is pressed.
            await AppSession.WaitUntilAsync(() => Transcript(NewSessions(state), 1).Length > 0);
            Click(AppSession.Field<Button>(Hud!, "_stopButton")!);
            await AppSession.WaitUntilAsync(() => Dialog?.CurrentCandidate?.RewriteId is not null);
            var sessions = NewSessions(state);
            // The dialog joins the sessions' transcripts with SegmentSeparator. For example, "A"
            // and "B" give "A", then the separator, then "B".
            Assert.Equal(Transcript(sessions, 0) + VoiceTranscriptHighlight.SegmentSeparator + Transcript(sessions, 1), Dialog!.OriginalText);

            // Cancel in the review dialog: nothing inserted, the rewrite's feedback says so.
            var rewriteId = Dialog.CurrentCandidate!.RewriteId;
            Click(ButtonIn(Dialog, "_window", b => b.Content as string == "Cancel"));
            // Feedback lists the event names recorded for the rewrite. It is polled because the
            // cancel reaches the server only after the click.
            await AppSession.WaitUntilAsync(() => Feedback(State(), rewriteId!).Contains("cancelled"));

            // Mode and microphone changed in the dialog are saved; transcript-only shows the transcript.
            PressVoiceHotkey();
            await AppSession.WaitUntilAsync(() => HudText("_subtitleText").EndsWith("percent."));
            PressVoiceHotkey();
            await AppSession.WaitUntilAsync(() => Dialog?.CurrentCandidate?.RewriteId is not null);
            var mode = AppSession.Field<ComboBox>(Dialog!, "_voiceModeComboBox")!;
            // Index 1 is TranscriptOnly, as the saved integer checked below shows.
            mode.SelectedIndex = 1;
            var microphone = AppSession.Field<ComboBox>(Dialog!, "_audioInputComboBox")!;
            // The list holds the default entry first and the microphone device second; choosing
            // index 1 saves the id "standin-microphone".
            Assert.Equal(["System default", "Stand-in microphone (microphone.wav)"], microphone.Items.Select(i => i!.ToString()));
            microphone.SelectedIndex = 1;
            // The settings file is checked as text, and the enum is expected to be saved as its
            // integer value.
            await AppSession.WaitUntilAsync(() => File.ReadAllText(SettingsFile).Contains("\"SelectedAudioInputDeviceId\": \"standin-microphone\""));
            Assert.Contains($"\"VoiceResultMode\": {(int)VoiceResultMode.TranscriptOnly}", File.ReadAllText(SettingsFile));
            // After switching to transcript-only, the current candidate loses its RewriteId and
            // shows the original text unchanged.
            await AppSession.WaitUntilAsync(() => Dialog!.CurrentCandidate!.RewriteId is null);
            Assert.Equal(Dialog!.OriginalText, Dialog.ImprovedText);

            // Record again opens a new session; cancel in the HUD ends it with no window left.
            var before = NewSessions(state).Count;
            Click(AppSession.Field<Button>(Dialog, "_recordAgainButton")!);
            await AppSession.WaitUntilAsync(() => Voice.IsRecording && Hud is not null && Dialog is null);
            // The HUD's cancel button is found by its tooltip. The wait then checks that capture
            // stopped and that both windows are gone.
            Click(ButtonIn(Hud!, "_window", b => ToolTip.GetTip(b) as string == "Cancel dictation"));
            await AppSession.WaitUntilAsync(() => !Voice.IsVoiceCaptureActive && Hud is null && Dialog is null);
            Assert.Equal(before + 1, NewSessions(state).Count);
        }
        finally
        {
            await SaveAsync(settings, VoiceResultMode.Rewrite, null);
        }
    }

    [AvaloniaFact]
    public async Task SilenceGivesNoSpeechAndARefusedSocketGivesTheConnectionErrorAfterRetries()
    {
        // A tone length of 0 leaves no microphone file, so the app records only silence.
        await PrepareAsync(VoiceResultMode.Rewrite, toneSeconds: 0);
        PressVoiceHotkey();
        await AppSession.WaitUntilAsync(() => Voice.IsRecording);
        // Half a second of recording makes the stop send a session in which no speech was heard.
        await Task.Delay(500);
        PressVoiceHotkey();
        await AssertVoiceErrorAsync("No Speech Detected", "Quavimex did not detect any spoken text. Please try again.");

        // A saved token the server no longer accepts: the socket is refused on every attempt, as by an
        // unreachable server, and the same retries run out.
        var auth = AppSession.Get<IAuthenticationService>();
        await auth.SignOutAsync();
        await AppSession.Get<ICredentialService>().SaveTokenAsync(new string('x', 43));
        try
        {
            WriteTone(1.0);
            PressVoiceHotkey();
            // The HUD shows "Reconnecting" between attempts, and the error follows only once the
            // retries run out.
            await AppSession.WaitUntilAsync(() => HudText("_statusText") == "Reconnecting");
            await AssertVoiceErrorAsync("Voice Transcription Failed", "Realtime transcription connection was interrupted. Please try again.");
        }
        finally
        {
            await auth.SignOutAsync();
            // Signing out and in again gives later tests a valid token.
            await AppSession.SignInAsync();
        }
    }

    [AvaloniaFact]
    public async Task VoiceTranscriptionServiceFinishesASessionWithTheMicrophoneStandInsAudio()
    {
        var (_, state) = await PrepareAsync(VoiceResultMode.Rewrite, toneSeconds: 1.0);
        // A fresh VoiceTranscriptionService is used on its own, without the HUD or dialog, with
        // the signed-in token.
        var service = new VoiceTranscriptionService();
        var partials = new List<string>();
        string? finished = null;
        service.PartialTranscriptUpdated += (_, e) => partials.Add(e.Transcript);
        service.Finished += (_, e) => finished = e.Transcript;

        await service.StartListeningAsync((await AppSession.Get<IAuthenticationService>().GetAccessTokenAsync())!);
        await AppSession.WaitUntilAsync(() => partials.LastOrDefault()?.EndsWith("percent.") == true);
        service.StopListening();
        await AppSession.WaitUntilAsync(() => finished is not null);

        var session = Assert.Single(NewSessions(state));
        Assert.Equal(Transcript([session], 0), finished);
        // The first partial update is expected to be "Heard".
        Assert.Equal("Heard", partials[0]);
        // The commits' sound_seconds should add up to the one-second tone within 0.05 s, showing
        // the audio reached the server without loss or repetition.
        var heard = session.GetProperty("commits").EnumerateArray().Sum(c => c.GetProperty("sound_seconds").GetDouble());
        Assert.InRange(heard, 0.95, 1.05);
    }

    private static string SettingsFile => Path.Combine(AppSession.Root, ".config", "Quavimex", "settings.json");

    // Signed in, the mode saved, and the microphone hearing a tone (or nothing): returns the settings and the
    // server's state before the dictation.
    private static async Task<(AppSettings, JsonElement)> PrepareAsync(VoiceResultMode mode, double toneSeconds)
    {
        await AppSession.StartedAsync();
        await AppSession.SignInAsync();
        var settings = await AppSession.Get<ISettingsService>().GetSettingsAsync();
        await SaveAsync(settings, mode, null);
        WriteTone(toneSeconds);
        return (settings, State());
    }

    private static Task SaveAsync(AppSettings settings, VoiceResultMode mode, string? microphone)
    {
        settings.VoiceResultMode = mode;
        // null clears the chosen microphone.
        settings.SelectedAudioInputDeviceId = microphone;
        return AppSession.Get<ISettingsService>().SaveSettingsAsync(settings);
    }

    // A 440 Hz tone at half scale, then the stand-in microphone's silence; no file at all for 0 seconds.
    private static void WriteTone(double seconds)
    {
        // The old file is deleted first, so a 0-second call leaves no earlier tone behind.
        File.Delete(AppSession.MicrophoneFile);
        if (seconds <= 0)
            return;
        // The tone is 16 kHz, 16-bit mono, so 1.0 s writes 16000 samples, each a sine at half
        // amplitude.
        using var writer = new WaveFileWriter(AppSession.MicrophoneFile, new WaveFormat(16000, 16, 1));
        for (var i = 0; i < seconds * 16000; i++)
            writer.WriteSample(0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 16000));
    }

    private static async Task AssertVoiceErrorAsync(string title, string message)
    {
        // The test checks the error title and message, and that Record again is offered. It then
        // cancels and waits until capture stops, so the next test starts with no dialog.
        await AppSession.WaitUntilAsync(() => AppSession.Field<TextBlock>(Dialog!, "_statusTitleText")!.Text == title);
        Assert.Equal(message, AppSession.Field<TextBlock>(Dialog!, "_statusMessageText")!.Text);
        Assert.True(AppSession.Field<Button>(Dialog!, "_recordAgainButton")!.IsVisible);
        Click(ButtonIn(Dialog!, "_window", b => b.Content as string == "Cancel"));
        await AppSession.WaitUntilAsync(() => Dialog is null && !Voice.IsVoiceCaptureActive);
    }

    /// <summary>
    /// The click is raised as a routed ClickEvent directly, not through pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The window is reached through the owner's private field. Single requires exactly one
    /// matching button and throws otherwise.
    /// </summary>
    private static Button ButtonIn(object owner, string window, Func<Button, bool> match) =>
        AppSession.Field<Window>(owner, window)!.GetLogicalDescendants().OfType<Button>().Single(match);

    // What the stand-in server kept (fetched off the UI thread, so conditions polled on it may read it).
    private static JsonElement State() => JsonDocument.Parse(Task.Run(async () =>
    {
        using var http = new HttpClient();
        return await http.GetStringAsync($"{AppSession.ServerUrl}/_stand-in/state");
    }).Result).RootElement;

    /// <summary>
    /// Skips as many sessions as the earlier snapshot held. For example, 3 then and 5 now returns
    /// the last 2.
    /// </summary>
    private static List<JsonElement> NewSessions(JsonElement before) =>
        State().GetProperty("transcription").EnumerateArray().Skip(before.GetProperty("transcription").GetArrayLength()).ToList();

    // The transcript of one session as the app joins it: its non-blank completed items, in order.
    private static string Transcript(List<JsonElement> sessions, int index) => sessions.Count <= index ? "" : string.Join(" ",
        sessions[index].GetProperty("commits").EnumerateArray().Select(c => c.GetProperty("transcript").GetString()).Where(t => t != ""));

    private static int Rewrites(JsonElement state) => state.GetProperty("rewrites").GetProperty("rewrites").GetArrayLength();

    /// <summary>
    /// Single throws unless exactly one rewrite has this id. The result lists the event names of
    /// its feedback in the order they were recorded.
    /// </summary>
    private static List<string?> Feedback(JsonElement state, string rewriteId) => state.GetProperty("rewrites").GetProperty("rewrites")
        .EnumerateArray().Single(r => r.GetProperty("rewrite_id").GetString() == rewriteId)
        .GetProperty("feedback").EnumerateArray().Select(f => f.GetProperty("event").GetString()).ToList();
}
