/*
 * End-to-end tests of onboarding, correction learning and rewrite coaching, driven through the
 * shared AppSession helpers in a headless Avalonia session. A selection is given by writing
 * WindowFile and pressing a key chord through StandInShell. Delivered text is read back from
 * WindowFile, and server-side results come from the JSON that ServerState and ServerStateAsync
 * return. Each test snapshots the local settings and server memory settings it changes and puts
 * them back in finally, because the tests share one app and one server.
 */
using System.Text.Json;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Quavimex.Models;
using Quavimex.Services;
using Xunit;
using static Quavimex.Tests.AppSession;
using StandInShell = System.Windows.Forms.StandInShell;

namespace Quavimex.Tests;

[Collection("App")]
public class OnboardingAndLearningTests
{
    /// <summary>
    /// Modifier mask handed to StandInShell.PressKeys with a letter: 'O' runs an instant rewrite
    /// and 'P' opens the review dialog.
    /// </summary>
    private const uint CtrlShift = 0x2 | 0x4;

    [AvaloniaFact]
    public async Task OnboardingSavesStyleAddsStarterRulePracticesShortcutAndFinishesWithBalloonOrSkips()
    {
        await StartedAsync();
        await SignInAsync();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        // GettingStarted is kept as JSON rather than by reference, so finally restores its state
        // as it was before the flow changed anything.
        var before = (settings.WritingStyle, settings.SelectedWorkflowId, settings.ShowOnboarding, JsonSerializer.Serialize(settings.GettingStarted));
        // Balloons raised before this point are skipped in the checks below.
        var balloons = StandInShell.Balloons.Count;
        // Stays empty unless a starter rule is found on the server, so finally deletes only a rule
        // this test made.
        var rule = "";
        var memory = await Get<IApiService>().GetMemorySettingsAsync();
        var memoryBefore = (memory.MemoryMode, memory.MemoryActivationMode, settings.MemoryLearningMode, settings.MemoryLearningActivationMode);
        try
        {
            // The task finishes only when the window closes, so it is awaited after Skip is
            // clicked.
            var skipped = Get<IOnboardingService>().ShowOnboardingAsync();
            Click(Named<Button>(await WindowAsync("Welcome to Quavimex"), "Skip for now"));
            await skipped;
            // Skipping neither changes ShowOnboarding nor raises the completion balloon.
            Assert.Equal(before.ShowOnboarding, settings.ShowOnboarding);
            Assert.DoesNotContain(StandInShell.Balloons.Skip(balloons), b => b.Title == "Now try it in Slack or Mail");

            // A fresh GettingStartedState clears progress flags such as AddedStarterRule, which
            // the steps below wait on.
            settings.GettingStarted = new GettingStartedState();
            // On-device memory, here and on the server: a starter rule switches it to cloud suggestions.
            (memory.MemoryMode, memory.MemoryActivationMode, settings.MemoryLearningMode) = (MemoryMode.OnDevice, MemoryActivationMode.Automatic, MemoryMode.OnDevice);
            await Get<IApiService>().UpdateMemorySettingsAsync(memory);
            var shown = Get<IOnboardingService>().ShowOnboardingAsync();
            var window = await WindowAsync("Welcome to Quavimex");
            Button chip = null!;
            // The chip appears only after the window loads its content, so the predicate assigns
            // it in order to click the button it found.
            await WaitUntilAsync(() => (chip = Named<Button>(window, "Lead with the answer, then the reasons.")) != null);
            Click(chip);
            await WaitUntilAsync(() => settings.GettingStarted.AddedStarterRule);
            Assert.Equal((MemoryMode.Cloud, MemoryActivationMode.Suggest), (settings.MemoryLearningMode, settings.MemoryLearningActivationMode));
            // The rule id is taken as text from the server's rule list by matching the
            // instruction, and parsed in finally for deletion.
            rule = (await ServerStateAsync()).GetProperty("memory").GetProperty("rules").EnumerateArray()
                .Single(item => item.GetProperty("instruction").GetString() == "Lead with the answer, then the reasons.").GetProperty("id").ToString();
            Button formal = null!;
            await WaitUntilAsync(() => (formal = ButtonWithText(window, "Formal")) != null);
            Click(formal);
            await WaitUntilAsync(() => settings.WritingStyle == "formal");

            Click(Named<Button>(window, "Next"));
            await WaitUntilAsync(() => Named<Button>(window, "Select sample text") != null);
            // The stand-in's foreground window is the other app, so the selected sample text is put there.
            Click(Named<Button>(window, "Select sample text"));
            var sample = window.GetVisualDescendants().OfType<TextBox>().Single();
            Assert.Equal(sample.Text, sample.SelectedText);
            File.WriteAllText(WindowFile, sample.SelectedText);
            // The step cannot be passed before the shortcut is practised: Next is disabled, and
            // Continue becomes enabled only after the instant rewrite writes its result into
            // WindowFile.
            Assert.False(Named<Button>(window, "Next").IsEnabled);
            Assert.True(StandInShell.PressKeys(CtrlShift, 'O'));
            await WaitUntilAsync(() => Named<Button>(window, "Continue").IsEnabled);
            Assert.StartsWith("Hello team, quick update:", File.ReadAllText(WindowFile));
            Assert.True(settings.GettingStarted.AcceptedRewrite);

            Click(Named<Button>(window, "Continue"));
            Click(Named<Button>(window, "Finish"));
            // Finishing, unlike skipping, clears ShowOnboarding, arms GettingStarted and shows the
            // follow-up balloon.
            await shown;
            Assert.False(settings.ShowOnboarding);
            Assert.True(settings.GettingStarted.Armed);
            Assert.Contains(StandInShell.Balloons.Skip(balloons), b => b.Title == "Now try it in Slack or Mail");
        }
        finally
        {
            await WaitUntilAsync(() => !Get<ITextRewriteService>().IsProcessing); // the last rewrite restores the clipboard
            // Closes any onboarding window still open after an assertion failed midway.
            foreach (var open in OpenWindows.Where(w => w.Title == "Welcome to Quavimex"))
                open.Close();
            if (rule.Length > 0)
                await Get<IApiService>().DeleteMemoryRuleAsync(int.Parse(rule));
            (settings.WritingStyle, settings.SelectedWorkflowId, settings.ShowOnboarding) = (before.WritingStyle, before.SelectedWorkflowId, before.ShowOnboarding);
            settings.GettingStarted = JsonSerializer.Deserialize<GettingStartedState>(before.Item4)!;
            (memory.MemoryMode, memory.MemoryActivationMode, settings.MemoryLearningMode, settings.MemoryLearningActivationMode) = memoryBefore;
            // The server gets back its memory settings, and the local learning modes are reset,
            // before the local settings are saved.
            await Get<IApiService>().UpdateMemorySettingsAsync(memory);
            await Get<ISettingsService>().SaveSettingsAsync(settings);
        }
    }

    [AvaloniaFact]
    public async Task OnboardingRefreshShowsTheStylesOfAnAccountSignedInMeanwhile()
    {
        await StartedAsync();
        // Starting signed out makes the window show its sign-in step ("Load your prompts and
        // workflows") instead of styles.
        await Get<IAuthenticationService>().SignOutAsync();
        try
        {
            var shown = Get<IOnboardingService>().ShowOnboardingAsync();
            var window = await WindowAsync("Welcome to Quavimex");
            await WaitUntilAsync(() => Texts(window).Contains("Load your prompts and workflows"));
            await SignInAsync();
            // Refresh must reload the window for the account that signed in meanwhile, replacing
            // the sign-in step with style buttons.
            Click(Named<Button>(window, "Refresh"));
            await WaitUntilAsync(() => ButtonWithText(window, "Formal") != null);
            Assert.DoesNotContain("Load your prompts and workflows", Texts(window));
            Click(Named<Button>(window, "Skip for now"));
            await shown;
        }
        finally
        {
            foreach (var open in OpenWindows.Where(w => w.Title == "Welcome to Quavimex"))
                open.Close();
            await SignInAsync();
        }
    }

    [AvaloniaFact]
    public async Task EditedResultLearnsAfterDisclosureFromCloudAndOnDeviceDeclineSuppressesAutomaticSendsEvidence()
    {
        await StartedAsync();
        await SignInAsync();
        var api = Get<IApiService>();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        var remote = await api.GetMemorySettingsAsync();
        // Suppressed keys are copied with ToList because declining below adds a key to the live
        // set.
        var before = (remote.MemoryMode, remote.MemoryActivationMode, settings.MemoryLearningDisclosureDismissed, settings.SuppressedMemoryCandidateKeys.ToList());
        // Ids of the rules found by RuleAsync, deleted in finally.
        var rules = new List<int>();
        try
        {
            // With server memory off and the disclosure not dismissed, the first edited delivery
            // shows the disclosure before any suggestion.
            remote.MemoryMode = MemoryMode.Off;
            await api.UpdateMemorySettingsAsync(remote);
            settings.MemoryLearningDisclosureDismissed = false;

            // Off: the disclosure, then the server's suggestion, kept and proposed to the workspace.
            await EditAndDeliverAsync("i will feed the cat", "I will feed the dog.");
            // Enabling learning from the disclosure turns server memory to Cloud (checked below)
            // and lets the server's suggestion appear.
            Click(Named<Button>(await WindowAsync("Correction learning"), "Enable learning"));
            var candidate = await WindowAsync("Remember this correction?");
            Assert.Contains("Your edit replaced ‘cat’ with ‘dog’.", Texts(candidate));
            Pick(candidate, "Propose to workspace");
            Click(Named<Button>(candidate, "Remember"));
            // proposed: true makes RuleAsync also wait for workspace_status "proposed", not just
            // for the rule to exist.
            var cloud = await RuleAsync("Use ‘dog’ instead of ‘cat’.", rules, proposed: true);
            // Proposing to the workspace still stores the rule with everywhere scope, and
            // extraction_path shows the server found it.
            Assert.Equal(("everywhere", "cloud"), (Scope(cloud), cloud.GetProperty("extraction_path").GetString()));
            Assert.Equal(MemoryMode.Cloud, (await api.GetMemorySettingsAsync()).MemoryMode);

            // On device: the rule found here, kept for this app.
            remote.MemoryMode = MemoryMode.OnDevice;
            remote.MemoryActivationMode = MemoryActivationMode.Suggest;
            await api.UpdateMemorySettingsAsync(remote);
            // In on-device Suggest mode the candidate is found locally, so its window shows the
            // generic local text, and the app choice stores scope "app".
            await EditAndDeliverAsync("we meet at the office", "We meet at the studio.");
            candidate = await WindowAsync("Remember this correction?");
            Assert.Contains("A local word-choice correction was detected.", Texts(candidate));
            Pick(candidate, "For me, in this app");
            Click(Named<Button>(candidate, "Remember"));
            var local = await RuleAsync("Use ‘studio’ instead of ‘office’.", rules);
            Assert.Equal(("app", "on_device"), (Scope(local), local.GetProperty("extraction_path").GetString()));

            // Declined: not asked again.
            await EditAndDeliverAsync("please call the bank", "Please call the shop.");
            // Declining adds to SuppressedMemoryCandidateKeys the key that
            // OnDeviceMemoryExtractor.CanonicalKey gives for this terminology rule.
            Click(Named<Button>(await WindowAsync("Remember this correction?"), "Do not remember this correction"));
            await WaitUntilAsync(() => settings.SuppressedMemoryCandidateKeys.Contains(OnDeviceMemoryExtractor.CanonicalKey("terminology", "Use ‘shop’ instead of ‘bank’.")));

            // Automatic: evidence instead of a question.
            remote.MemoryActivationMode = MemoryActivationMode.Automatic;
            await api.UpdateMemorySettingsAsync(remote);
            // With Automatic activation, the local extraction reaches the server as evidence with
            // extraction_path on_device, and neither the disclosure nor the question window opens.
            await EditAndDeliverAsync("bring the laptop", "Bring the tablet.");
            await WaitUntilAsync(() => ServerState().GetProperty("memory").GetProperty("evidence").EnumerateArray()
                .Any(item => item.GetProperty("instruction").GetString() == "Use ‘tablet’ instead of ‘laptop’." && item.GetProperty("extraction_path").GetString() == "on_device"));
            Assert.DoesNotContain(OpenWindows, w => w.Title is "Remember this correction?" or "Correction learning");
        }
        finally
        {
            await WaitUntilAsync(() => !Get<ITextRewriteService>().IsProcessing); // the last rewrite restores the clipboard
            // Deletes the rules this test created, then restores the server modes, the disclosure
            // flag and the suppressed keys, which are rebuilt as a new set with an ordinal
            // comparer.
            foreach (var id in rules)
                await api.DeleteMemoryRuleAsync(id);
            (remote.MemoryMode, remote.MemoryActivationMode) = (before.MemoryMode, before.MemoryActivationMode);
            await api.UpdateMemorySettingsAsync(remote);
            settings.MemoryLearningDisclosureDismissed = before.MemoryLearningDisclosureDismissed;
            settings.SuppressedMemoryCandidateKeys = new HashSet<string>(before.Item4, StringComparer.Ordinal);
            (settings.MemoryLearningMode, settings.MemoryLearningActivationMode) = (before.MemoryMode, before.MemoryActivationMode);
            await Get<ISettingsService>().SaveSettingsAsync(settings);
        }
    }

    [AvaloniaFact]
    public async Task CoachingOffersToRememberTheStyleAfterTwoAcceptedPreviewsThenTheInstantShortcutAfterThree()
    {
        await StartedAsync();
        await SignInAsync();
        var settings = await Get<ISettingsService>().GetSettingsAsync();
        // Holds the previous objects. The test sets these fields to null rather than editing them,
        // so assigning the tuple back restores them.
        var before = (settings.WritingStyle, settings.RememberRewriteTargetsPerApp, settings.AppRewriteTargets, settings.RewriteCoaching);
        var coaching = Get<IRewriteCoachingService>();
        try
        {
            (settings.WritingStyle, settings.RewriteCoaching, settings.AppRewriteTargets) = ("formal", null, null);
            // Starts from the formal style, no coaching record and no remembered app targets, with
            // the coaching service reset.
            await coaching.ResetAsync();
            // The first two accepted reviews show no banner.
            Assert.Null(await ReviewAsync());
            Assert.Null(await ReviewAsync());

            // The third review shows the offer to remember Formal for this app, and the dialog is
            // left open (accept: false) so the banner can be used.
            var hint = (await ReviewAsync(expectHint: true, accept: false))!;
            Assert.StartsWith("Remember Formal for ", AutomationProperties.GetName(hint));
            // Remember turns on per-app targets and stores exactly one app target, "formal".
            Click(Named<Button>(hint, "Remember"));
            await WaitUntilAsync(() => settings.RememberRewriteTargetsPerApp && settings.AppRewriteTargets?.Values.Single().TargetId == "formal");
            // The dialog is reached through the banner's top level, because ReviewAsync did not
            // press Replace this time.
            Click(Named<Button>(TopLevel.GetTopLevel(hint)!, "Replace selected text"));
            Assert.Null(await ReviewAsync());

            await coaching.ResetAsync();
            // After a second reset, with the app target still remembered, the very next review
            // already shows the shortcut hint naming Ctrl+Shift+O.
            hint = (await ReviewAsync(expectHint: true))!;
            Assert.StartsWith("Rewrite faster in ", AutomationProperties.GetName(hint));
            Assert.Contains("Press Ctrl+Shift+O to replace selected text", AutomationProperties.GetName(hint));
        }
        finally
        {
            await WaitUntilAsync(() => !Get<ITextRewriteService>().IsProcessing); // the last rewrite restores the clipboard
            (settings.WritingStyle, settings.RememberRewriteTargetsPerApp, settings.AppRewriteTargets, settings.RewriteCoaching) = before;
            await Get<ISettingsService>().SaveSettingsAsync(settings);
            await coaching.ResetAsync();
        }
    }

    /// <summary>A review rewrite; the coaching banner once the result is in (null when none shows), then Replace unless told not to.</summary>
    private static async Task<Border?> ReviewAsync(bool expectHint = false, bool accept = true)
    {
        // A new selection is written only once the previous rewrite, which restores the clipboard,
        // has finished.
        await WaitUntilAsync(() => !Get<ITextRewriteService>().IsProcessing);
        File.WriteAllText(WindowFile, "we can't go");
        Assert.True(StandInShell.PressKeys(CtrlShift, 'P'));
        var dialog = await WindowAsync("Review rewrite");
        // With the formal style set by the caller, "we can't go" comes back as "We cannot go.".
        await WaitUntilAsync(() => Named<TextBox>(dialog, "Editable rewrite result").Text == "We cannot go.");
        var dismiss = Named<Button>(dialog, "Dismiss suggestion");
        // An expected banner is awaited. Otherwise a fixed second passes, so a late banner would
        // still be visible to the check below.
        if (expectHint)
            await WaitUntilAsync(() => dismiss.IsEffectivelyVisible);
        else
            await Task.Delay(1000);
        // The banner is the nearest Border above the Dismiss button that has an automation name,
        // and callers read the hint text from that name.
        var banner = dismiss.IsEffectivelyVisible
            ? dismiss.GetVisualAncestors().OfType<Border>().First(border => !string.IsNullOrEmpty(AutomationProperties.GetName(border)))
            : null;
        if (accept)
            Click(Named<Button>(dialog, "Replace selected text"));
        return banner;
    }

    private static async Task EditAndDeliverAsync(string selection, string edited)
    {
        await WaitUntilAsync(() => !Get<ITextRewriteService>().IsProcessing);
        File.WriteAllText(WindowFile, selection);
        Assert.True(StandInShell.PressKeys(CtrlShift, 'P'));
        var dialog = await WindowAsync("Review rewrite");
        var improved = Named<TextBox>(dialog, "Editable rewrite result");
        // Once any result appears it is overwritten with the edited text before Replace, so the
        // delivered text differs from the generated one, and the learning flows work from that
        // difference.
        await WaitUntilAsync(() => !string.IsNullOrEmpty(improved.Text));
        improved.Text = edited;
        Click(Named<Button>(dialog, "Replace selected text"));
    }

    private static async Task<JsonElement> RuleAsync(string instruction, List<int> created, bool proposed = false)
    {
        JsonElement rule = default;
        // Polls the server's memory rules until the single rule with this instruction is a JSON
        // object and, when proposed is set, has workspace_status "proposed". Its id is added to
        // created for cleanup.
        await WaitUntilAsync(() => (rule = ServerState().GetProperty("memory").GetProperty("rules").EnumerateArray()
            .Single(item => item.GetProperty("instruction").GetString() == instruction)).ValueKind == JsonValueKind.Object
            && (!proposed || rule.GetProperty("workspace_status").GetString() == "proposed"));
        created.Add(rule.GetProperty("id").GetInt32());
        return rule;
    }

    private static string? Scope(JsonElement rule) => rule.GetProperty("scope").GetProperty("type").GetString();

    private static void Pick(Window window, string scope)
    {
        var picker = Named<ComboBox>(window, "Rule scope");
        // Selects the scope item whose ToString matches the label shown.
        picker.SelectedItem = picker.Items.First(item => item?.ToString() == scope);
    }

    /// <summary>
    /// Finds the first button that contains a TextBlock with exactly this text.
    /// </summary>
    private static Button ButtonWithText(Window window, string text) => window.GetVisualDescendants().OfType<Button>()
        .First(button => button.GetVisualDescendants().OfType<TextBlock>().Any(block => block.Text == text));
}
