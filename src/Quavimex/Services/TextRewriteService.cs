/*
 * Rewrites text for the user in three ways: text selected in another window (pasted back instantly
 * or shown in a review dialog first), text typed into an editable canvas dialog, and text handed
 * in by the caller. Each flow checks sign-in, resolves a rewrite option, calls the rewrite API,
 * and then copies the result or pastes it into a target window through the clipboard service. A
 * shared processing flag lets only one of these flows run at a time, and clipboard backups taken
 * before a paste are restored in finally blocks unless the result is meant to stay on the
 * clipboard. Along the way the service records analytics events and candidate feedback, remembers
 * per-app targets, offers coaching hints and memory corrections, and turns API errors into
 * dialogs.
 */
using System.Diagnostics;
using System.Net;
using System.Windows.Forms;
using Quavimex.Exceptions;
using Quavimex.Models;
using Quavimex.UI;
using Quavimex.Utilities;

namespace Quavimex.Services
{
    /// <summary>
    /// Service for handling text rewriting operations
    /// </summary>
    public class TextRewriteService : ITextRewriteService
    {
        private readonly IClipboardService _clipboardService;
        private readonly IApiService _apiService;
        private readonly ISettingsService _settingsService;
        private readonly IAuthenticationService _authService;
        private readonly IPromptService _promptService;
        private readonly NotifyIconService _notifyIconService;
        private readonly IMemoryLearningService _memoryLearningService;
        private readonly IAppRewriteTargetService _appRewriteTargetService;
        private readonly IRewriteCoachingService _coachingService;
        private readonly IAutoContextService _autoContextService;
        private readonly IPlanStateService _planStateService;
        /// <summary>
        /// Re-entry guard shared by the canvas, selected-text and provided-text flows. Each returns
        /// false at once while it is set, sets it on entry to its try block, and clears it in that
        /// block's finally.
        /// </summary>
        private bool _isProcessing = false;

        /// <summary>
        /// VariantFailure returns this text when a variant request gets 402 Payment Required. It is
        /// internal, so it is visible anywhere in the assembly.
        /// </summary>
        internal const string UsageLimitReachedMessage = "You've reached your usage limit. Visit quavimex.example to manage your subscription.";

        /// <summary>
        /// Win32 call that ResolveTargetWindow uses to pick the focused window when the caller
        /// passes IntPtr.Zero.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Win32 check that a handle still names an existing window. The canvas and provided-text
        /// flows use it to decide whether inserting into the source app is offered.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr hWnd);

        /// <summary>
        /// True from the moment a flow passes its guard until that flow's finally block runs.
        /// </summary>
        public bool IsProcessing => _isProcessing;
        /// <summary>
        /// These events are static, so subscribers need no service instance. ReviewDialogOpened
        /// fires just before a review or canvas dialog is presented, and RewriteAccepted fires from
        /// NoteRewriteAccepted when a candidate is copied or accepted.
        /// </summary>
        public static event EventHandler? ReviewDialogOpened;
        public static event EventHandler? RewriteAccepted;

        public TextRewriteService(
            IClipboardService clipboardService,
            IApiService apiService,
            ISettingsService settingsService,
            IAuthenticationService authService,
            IPromptService promptService,
            NotifyIconService notifyIconService,
            IMemoryLearningService memoryLearningService,
            IAppRewriteTargetService appRewriteTargetService,
            IRewriteCoachingService coachingService,
            IAutoContextService autoContextService,
            IPlanStateService planStateService)
        {
            _clipboardService = clipboardService;
            _apiService = apiService;
            _settingsService = settingsService;
            _authService = authService;
            _promptService = promptService;
            _notifyIconService = notifyIconService;
            _memoryLearningService = memoryLearningService;
            _appRewriteTargetService = appRewriteTargetService;
            _coachingService = coachingService;
            _autoContextService = autoContextService;
            _planStateService = planStateService;
        }

        /// <summary>
        /// Rewrites the selected text using the current settings
        /// </summary>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> RewriteSelectedTextAsync()
        {
            // The style is read from saved settings on each call, so a changed style applies to
            // the next request.
            var settings = await _settingsService.GetSettingsAsync();
            return await RewriteSelectedTextAsync(settings.WritingStyle);
        }

        /// <summary>
        /// Rewrites the selected text using a specific writing style
        /// </summary>
        /// <param name="writingStyle">The writing style to use</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> RewriteSelectedTextAsync(string writingStyle)
        {
            // IntPtr.Zero means no explicit target. ResolveTargetWindow later substitutes
            // whichever window has focus.
            return await RewriteSelectedTextAsync(writingStyle, IntPtr.Zero);
        }

        public async Task<bool> RewriteSelectedTextAsync(string writingStyle, IntPtr targetWindow)
        {
            // Preview mode: the result goes through the review dialog before anything is copied or
            // pasted.
            return await RewriteSelectedTextCoreAsync(writingStyle, targetWindow, instant: false);
        }

        public async Task<bool> RewriteSelectedTextInstantlyAsync()
        {
            var settings = await _settingsService.GetSettingsAsync();
            return await RewriteSelectedTextInstantlyAsync(settings.WritingStyle);
        }

        public async Task<bool> RewriteSelectedTextInstantlyAsync(string writingStyle)
        {
            return await RewriteSelectedTextInstantlyAsync(writingStyle, IntPtr.Zero);
        }

        public async Task<bool> RewriteSelectedTextInstantlyAsync(string writingStyle, IntPtr targetWindow)
        {
            // Instant mode pastes the first non-empty result straight over the selection, with no
            // dialog.
            return await RewriteSelectedTextCoreAsync(writingStyle, targetWindow, instant: true);
        }

        public async Task<bool> OpenRewriteCanvasAsync()
        {
            var settings = await _settingsService.GetSettingsAsync();
            // Passing IntPtr.Zero makes applyDirectlyAvailable false, so a canvas opened this way
            // can only copy its result, even for the Replace action.
            return await OpenRewriteCanvasAsync(settings.WritingStyle, IntPtr.Zero);
        }

        public async Task<bool> OpenRewriteCanvasAsync(string writingStyle, IntPtr targetWindow)
        {
            // This return happens before the try block, so the running flow's finally block
            // remains the only place that clears the flag.
            if (_isProcessing)
                return false;

            // This stays null unless the direct Replace path backs up the clipboard, so no other
            // outcome restores anything.
            ClipboardData? originalClipboard = null;
            bool shouldRestoreClipboard = true;
            try
            {
                _isProcessing = true;

                // The source context is taken from the resolved window before the canvas dialog is
                // shown.
                var resolvedTargetWindow = ResolveTargetWindow(targetWindow);
                var sourceContext = await _autoContextService.EnrichAsync(
                    RewriteSourceContext.FromWindow(resolvedTargetWindow), resolvedTargetWindow);
                // When not signed in, a notification is shown, login is started and the method
                // returns false. The user must start the canvas again afterwards.
                if (!await _authService.IsAuthenticatedAsync())
                {
                    ShowNotification("Please sign in to use Quavimex", "Not Authenticated");
                    await _authService.InitiateLoginAsync("login");
                    return false;
                }

                // ResolveRewriteOptionAsync may refresh prompts and may save a fallback option
                // into settings. Null here means no option exists at all.
                var rewriteOption = await ResolveRewriteOptionAsync(writingStyle);
                if (rewriteOption == null)
                {
                    ShowNotification(
                        "No styles or workflows are available. Please refresh your styles or sign in again.",
                        "Style Error");
                    return false;
                }
                // Direct insertion needs a window handle supplied by the caller that still exists;
                // a window picked only as the foreground window doesn't count. Example:
                // OpenRewriteCanvasAsync() passes IntPtr.Zero, so this is false even though
                // resolvedTargetWindow is a real window.
                var applyDirectlyAvailable = targetWindow != IntPtr.Zero && IsWindow(resolvedTargetWindow);
                // The canvas starts empty. The user types or pastes text and triggers generation
                // inside the dialog.
                var dialogResult = await ShowRewriteCanvasDialogAsync(rewriteOption, applyDirectlyAvailable);
                // Cancel is checked before the empty-text test, so a cancelled dialog records
                // Cancelled feedback rather than showing an empty-text notification.
                if (dialogResult.Action == TextImprovementDialogAction.Cancel)
                {
                    await RecordReviewFeedbackAsync(dialogResult, RewriteFeedbackEvent.Cancelled, "canvas");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(dialogResult.ImprovedText))
                {
                    ShowNotification("Improved text cannot be empty", "Nothing to use");
                    return false;
                }

                switch (dialogResult.Action)
                {
                    case TextImprovementDialogAction.Copy:
                        // The result is meant to stay on the clipboard, so no backup is taken and
                        // restoration is turned off.
                        await _clipboardService.SetContentAsync(
                            new ClipboardReplacement(dialogResult.ImprovedText, dialogResult.HtmlFragment));
                        await RecordReviewFeedbackAsync(dialogResult, RewriteFeedbackEvent.Copied, "canvas");
                        OfferMemoryLearningAfterDelivery(dialogResult, sourceContext);
                        shouldRestoreClipboard = false;
                        return true;
                    case TextImprovementDialogAction.Replace:
                        // Without a live target window, Replace falls back to copying, but its
                        // feedback is still recorded as Accepted.
                        if (!applyDirectlyAvailable)
                        {
                            await _clipboardService.SetContentAsync(
                                new ClipboardReplacement(dialogResult.ImprovedText, dialogResult.HtmlFragment));
                            await RecordReviewFeedbackAsync(dialogResult, RewriteFeedbackEvent.Accepted, "canvas");
                            OfferMemoryLearningAfterDelivery(dialogResult, sourceContext);
                            shouldRestoreClipboard = false;
                            return true;
                        }

                        // The backup is taken only here, right before the paste that overwrites
                        // the clipboard. The finally block restores it because
                        // shouldRestoreClipboard is still true.
                        originalClipboard = await _clipboardService.BackupAsync();
                        await _clipboardService.ReplaceSelectedContentAsync(
                            new ClipboardReplacement(dialogResult.ImprovedText, dialogResult.HtmlFragment),
                            resolvedTargetWindow);
                        await RecordReviewFeedbackAsync(dialogResult, RewriteFeedbackEvent.Accepted, "canvas");
                        OfferMemoryLearningAfterDelivery(dialogResult, sourceContext);
                        return true;
                    default:
                        // Any action other than Cancel, Copy or Replace ends without delivering
                        // anything.
                        return false;
                }
            }
            catch (ApiException apiEx)
            {
                // The tray animation is stopped here because this method's finally block doesn't
                // stop it.
                HideProcessingFeedback();
                HandleApiException(apiEx);
                return false;
            }
            catch (Exception ex)
            {
                HideProcessingFeedback();
                AppLogger.Error("Canvas rewrite failed", ex);
                ShowNotification($"An error occurred: {ex.Message}", "Canvas Rewrite Error");
                return false;
            }
            finally
            {
                if (shouldRestoreClipboard && originalClipboard != null)
                    await _clipboardService.RestoreAsync(originalClipboard);

                _isProcessing = false;
            }
        }

        /// <summary>
        /// Shared body of the preview and instant selected-text flows. Once past the guard, it
        /// checks sign-in, captures the selection through the clipboard, and picks a rewrite
        /// option, trying the app's pinned target before the requested style. It then either pastes
        /// the first result directly (instant) or runs the review dialog and acts on the user's
        /// choice. Analytics events are sent at each stage, and the finally block stops the tray
        /// animation, restores the clipboard when flagged and clears the guard.
        /// </summary>
        private async Task<bool> RewriteSelectedTextCoreAsync(string writingStyle, IntPtr targetWindow, bool instant)
        {
            if (_isProcessing)
                return false;

            // This stays null until the backup below. An early return before that point, such as
            // when not signed in, leaves nothing to restore.
            ClipboardData? originalClipboard = null;
            bool shouldRestoreOriginalClipboard = true;

            try
            {
                _isProcessing = true;

                // The window and its context are resolved before capture, so the context describes
                // the window the selection is copied from.
                var sourceTargetWindow = ResolveTargetWindow(targetWindow);
                var sourceContext = await _autoContextService.EnrichAsync(
                    RewriteSourceContext.FromWindow(sourceTargetWindow), sourceTargetWindow);

                if (!await _authService.IsAuthenticatedAsync())
                {
                    ShowNotification("Please sign in to use Quavimex", "Not Authenticated");
                    await _authService.InitiateLoginAsync("login");
                    return false;
                }

                // Wait a bit to ensure modifier keys are released
                await Task.Delay(200);

                // Backup current clipboard content as plain text and optional HTML.
                originalClipboard = await _clipboardService.BackupAsync();
                await TrackSelectedRewriteEventAsync("selected_text_capture_started", instant);

                // Capture reads from the resolved window. A null result or whitespace-only text
                // counts as no selection, and the finally block still restores the backup taken
                // just before.
                var selectedContent = await _clipboardService.CaptureSelectedContentAsync(sourceTargetWindow);
                if (selectedContent == null || string.IsNullOrWhiteSpace(selectedContent.Text))
                {
                    await TrackSelectedRewriteEventAsync("selected_text_capture_failed", instant,
                        extraMetadata: new Dictionary<string, object?> { ["reason"] = "empty_selection" });
                    // The hint names the hotkey of the mode that was used: the instant hotkey for
                    // instant mode and the regular hotkey for preview.
                    await ShowSelectTextFirstHintAsync(instant);
                    return false;
                }
                // Tagging the selection lets SourceContext rebuild the same context later,
                // including for regenerations and variants requested inside the dialog.
                selectedContent.SourceAppId = sourceContext.AppId;
                selectedContent.ContextCategory = sourceContext.ContextCategory;
                selectedContent.AutoContext = sourceContext.AutoContext;
                await TrackSelectedRewriteEventAsync("selected_text_captured", instant, selectedContent);

                // A target pinned for the source app wins over the requested style.
                // ResolvePinnedRewriteOptionAsync returns null when there is no pin or the pinned
                // option has disappeared, and only then is the style resolved.
                var rewriteOption = await ResolvePinnedRewriteOptionAsync(sourceContext.AppId)
                    ?? await ResolveRewriteOptionAsync(writingStyle);
                if (rewriteOption == null)
                {
                    await TrackSelectedRewriteEventAsync("rewrite_target_missing", instant, selectedContent);
                    // Instant mode shows a HUD error in addition to the tray notification.
                    if (instant)
                        ShowInstantRewriteHudError("Choose a style or workflow first.");

                    ShowNotification(
                        "No styles or workflows are available. Please refresh your styles or sign in again.",
                        "Style Error");
                    return false;
                }

                // Instant mode makes a single API call with no retry dialog. An API failure goes
                // to the ApiException handler below, and an empty result only shows a HUD error.
                if (instant)
                {
                    var target = rewriteOption.ToTarget();
                    ShowProcessingFeedback();
                    ShowInstantRewriteHudLoading(
                        rewriteOption.IsAuto ? "Choosing the best style..." : $"Rewriting with {rewriteOption.Title}...");
                    await TrackSelectedRewriteEventAsync("rewrite_submitted", instant, selectedContent, target);
                    // BuildRewriteInput chooses HTML, Markdown or plain input from the captured
                    // content.
                    var result = await _apiService.RewriteTextWithMetadataAsync(BuildRewriteInput(selectedContent), target,
                        sourceContext: sourceContext);
                    // Plan and usage from the response update the plan state without being
                    // awaited.
                    NotePlanState(result);
                    var instantCandidate = CreateImprovementCandidate(selectedContent, result, target);
                    if (instantCandidate == null || string.IsNullOrWhiteSpace(instantCandidate.DisplayText))
                    {
                        await TrackSelectedRewriteEventAsync("rewrite_result_empty", instant, selectedContent, target);
                        ShowInstantRewriteHudError("No improved text was returned.");
                        return false;
                    }

                    // The server may resolve an auto target to a concrete one. The candidate's
                    // target is preferred for analytics, and the requested target is used when
                    // there is none.
                    var instantResultTarget = instantCandidate.RewriteTarget ?? target;
                    await TrackSelectedRewriteEventAsync("rewrite_result_shown", instant, selectedContent, instantResultTarget,
                        new Dictionary<string, object?> { ["output_length"] = instantCandidate.DisplayText.Length });

                    // Pastes over the selection using the Selection details recorded at capture.
                    // Afterwards the finally block restores the user's earlier clipboard, because
                    // the restore flag is still true.
                    await _clipboardService.ReplaceSelectedContentAsync(
                        new ClipboardReplacement(instantCandidate.DisplayText, instantCandidate.HtmlFragment),
                        sourceTargetWindow,
                        selectedContent.Selection);
                    await RecordCandidateFeedbackAsync(instantCandidate, RewriteFeedbackEvent.Accepted,
                        new Dictionary<string, string> { ["source"] = "instant" });
                    await TrackSelectedRewriteEventAsync("rewrite_result_accepted", instant, selectedContent, instantResultTarget,
                        extraMetadata: new Dictionary<string, object?> { ["result_delivery"] = "pasted" });
                    // Stores the option used for this source app through the app target service.
                    await RememberRewriteTargetAsync(
                        sourceContext.AppId,
                        AppRewriteTargetPreference.FromOption(rewriteOption));
                    // Example: if the server resolves an auto target to a title "Concise", the HUD
                    // reads "Auto: Concise - Press Ctrl+Z to undo". Without an auto-selected
                    // title, only the undo hint is shown.
                    ShowInstantRewriteHudSuccess(string.IsNullOrWhiteSpace(instantCandidate.AutoSelectedTargetTitle)
                        ? "Press Ctrl+Z to undo"
                        : $"Auto: {instantCandidate.AutoSelectedTargetTitle} - Press Ctrl+Z to undo");
                    return true;
                }

                // Preview path: both the opened and submitted events are recorded before the
                // dialog opens, because the dialog runs the initial generation itself.
                var requestedTarget = rewriteOption.ToTarget();
                await TrackSelectedRewriteEventAsync("rewrite_preview_opened", instant, selectedContent, requestedTarget);
                await TrackSelectedRewriteEventAsync("rewrite_submitted", instant, selectedContent, requestedTarget);

                // The coaching callback runs only after the first result, and only if the dialog
                // is still open and shows non-empty text.
                var reviewResult = await ShowTextImprovementDialogAsync(selectedContent, rewriteOption,
                    afterInitialResultAsync: dialog => PresentCoachingHintAsync(dialog, sourceContext, rewriteOption));
                // The shown event is recorded after the dialog closes, and only if a non-empty
                // candidate was produced.
                var resultTarget = reviewResult.Candidate?.RewriteTarget ?? requestedTarget;
                if (reviewResult.Candidate != null && !string.IsNullOrWhiteSpace(reviewResult.Candidate.DisplayText))
                {
                    await TrackSelectedRewriteEventAsync("rewrite_result_shown", instant, selectedContent, resultTarget,
                        new Dictionary<string, object?> { ["output_length"] = reviewResult.Candidate.DisplayText.Length });
                }

                // Cancel events pass false for instant, which matches this branch because the
                // instant path returned earlier.
                if (reviewResult.Action == TextImprovementDialogAction.Cancel)
                {
                    await RecordReviewFeedbackAsync(reviewResult, RewriteFeedbackEvent.Cancelled, "review");
                    await TrackSelectedRewriteEventAsync("rewrite_cancelled", false, selectedContent, resultTarget);
                    return false;
                }

                if (string.IsNullOrWhiteSpace(reviewResult.ImprovedText))
                {
                    ShowNotification("Improved text cannot be empty", "Nothing to replace");
                    return false;
                }

                switch (reviewResult.Action)
                {
                    case TextImprovementDialogAction.Copy:
                        await _clipboardService.SetContentAsync(
                            new ClipboardReplacement(reviewResult.ImprovedText, reviewResult.HtmlFragment));
                        await RecordReviewFeedbackAsync(reviewResult, RewriteFeedbackEvent.Copied, "review");
                        OfferMemoryLearningAfterDelivery(reviewResult, sourceContext);
                        await TrackSelectedRewriteEventAsync("rewrite_result_copied", false, selectedContent, resultTarget,
                            new Dictionary<string, object?> { ["result_delivery"] = "copied" });
                        shouldRestoreOriginalClipboard = false;
                        return true;

                    case TextImprovementDialogAction.Replace:
                        // Pastes into the source window over the captured selection. Setting the
                        // flag to true makes the finally block put the user's earlier clipboard
                        // content back after the paste.
                        await _clipboardService.ReplaceSelectedContentAsync(
                            new ClipboardReplacement(reviewResult.ImprovedText, reviewResult.HtmlFragment),
                            sourceTargetWindow,
                            selectedContent.Selection);
                        await RecordReviewFeedbackAsync(reviewResult, RewriteFeedbackEvent.Accepted, "review");
                        OfferMemoryLearningAfterDelivery(reviewResult, sourceContext);
                        await TrackSelectedRewriteEventAsync("rewrite_result_accepted", false, selectedContent, resultTarget,
                            new Dictionary<string, object?> { ["result_delivery"] = "pasted" });
                        // The stored preference is the option the user last picked in the dialog,
                        // or the option the flow started with when none was picked.
                        var acceptedPreference = PreferenceFor(reviewResult.SelectedOption, rewriteOption);
                        await RememberRewriteTargetAsync(sourceContext.AppId, acceptedPreference);
                        await _coachingService.RecordPreviewAcceptanceAsync(sourceContext.AppId, acceptedPreference);
                        shouldRestoreOriginalClipboard = true;
                        return true;

                    default:
                        return false;
                }
            }
            catch (ApiException apiEx)
            {
                // selectedContent is not in scope here, so the event carries only mode and API
                // error metadata.
                HideProcessingFeedback();
                await TrackSelectedRewriteEventAsync("rewrite_request_failed", instant, extraMetadata: ApiExceptionMetadata(apiEx));
                if (instant)
                    ShowInstantRewriteHudError("Could not complete the rewrite.");
                HandleApiException(apiEx);
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception, such as from capture, paste or the dialog, is logged,
                // tracked by exception type name and shown with its message.
                HideProcessingFeedback();
                AppLogger.Error("Rewrite could not be delivered", ex);
                await TrackSelectedRewriteEventAsync("rewrite_insert_failed", instant,
                    extraMetadata: new Dictionary<string, object?> { ["reason"] = "unexpected_exception", ["error_kind"] = ex.GetType().Name });
                if (instant)
                    ShowInstantRewriteHudError("Something went wrong.");
                ShowNotification($"An error occurred: {ex.Message}", "Rewrite Error");
                return false;
            }
            finally
            {
                // Stopping the animation again here covers the instant success path, which starts
                // the animation and never stops it itself.
                HideProcessingFeedback();

                if (shouldRestoreOriginalClipboard && originalClipboard != null)
                    await _clipboardService.RestoreAsync(originalClipboard);

                _isProcessing = false;
            }
        }

        /// <summary>
        /// Rewrites text the caller supplies instead of capturing a selection, always through the
        /// review dialog. Unlike the other flows, it never offers memory learning or stores a
        /// per-app target.
        /// </summary>
        public async Task<bool> RewriteProvidedTextAsync(string originalText, string writingStyle, IntPtr targetWindow, bool preferAutomaticInsert)
        {
            if (_isProcessing)
                return false;

            // Trimming happens before the try block, so blank input returns without touching the
            // guard or the clipboard. originalText must not be null, because Trim would throw
            // outside the catch blocks.
            var text = originalText.Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                ShowNotification("No transcript was captured", "Nothing to rewrite");
                return false;
            }

            ClipboardData? originalClipboard = null;
            bool shouldRestoreOriginalClipboard = true;
            try
            {
                _isProcessing = true;

                if (!await _authService.IsAuthenticatedAsync())
                {
                    ShowNotification("Please sign in to use Quavimex", "Not Authenticated");
                    await _authService.InitiateLoginAsync("login");
                    return false;
                }

                // Same 200 ms pause as the selected-text flow, then the clipboard is backed up
                // before anything else uses it.
                await Task.Delay(200);
                originalClipboard = await _clipboardService.BackupAsync();
                // The text is wrapped with no HTML, app id or selection, so BuildRewriteInput
                // sends it as Markdown or plain text.
                var selectedContent = new SelectedClipboardContent { Text = text };
                var rewriteOption = await ResolveRewriteOptionAsync(writingStyle);
                if (rewriteOption == null)
                {
                    ShowNotification(
                        "No styles or workflows are available. Please refresh your styles or sign in again.",
                        "Style Error");
                    return false;
                }
                // Automatic insertion needs the caller to ask for it and a window that still
                // exists. Unlike the other flows, no foreground-window fallback is used here.
                var canInsertAutomatically = preferAutomaticInsert && targetWindow != IntPtr.Zero && IsWindow(targetWindow);
                // The dialog's wording and primary action switch between inserting and copying
                // based on the same flag.
                var reviewOptions = CreateVoiceRewriteDialogOptions(canInsertAutomatically);
                var reviewResult = await ShowTextImprovementDialogAsync(selectedContent, rewriteOption, reviewOptions);
                if (reviewResult.Action == TextImprovementDialogAction.Cancel)
                {
                    await RecordReviewFeedbackAsync(reviewResult, RewriteFeedbackEvent.Cancelled, "provided");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(reviewResult.ImprovedText))
                {
                    ShowNotification("Improved text cannot be empty", "Nothing to use");
                    return false;
                }

                switch (reviewResult.Action)
                {
                    case TextImprovementDialogAction.Copy:
                        await _clipboardService.SetContentAsync(
                            new ClipboardReplacement(reviewResult.ImprovedText, reviewResult.HtmlFragment));
                        await RecordReviewFeedbackAsync(reviewResult, RewriteFeedbackEvent.Copied, "provided");
                        shouldRestoreOriginalClipboard = false;
                        return true;

                    case TextImprovementDialogAction.Replace:
                        // Replace without a usable window copies instead and leaves the result on
                        // the clipboard.
                        if (!canInsertAutomatically)
                        {
                            await _clipboardService.SetContentAsync(
                                new ClipboardReplacement(reviewResult.ImprovedText, reviewResult.HtmlFragment));
                            await RecordReviewFeedbackAsync(reviewResult, RewriteFeedbackEvent.Accepted, "provided");
                            shouldRestoreOriginalClipboard = false;
                            return true;
                        }

                        // Pastes into targetWindow without selection details, then the finally
                        // block restores the backed-up clipboard.
                        await _clipboardService.ReplaceSelectedContentAsync(
                            new ClipboardReplacement(reviewResult.ImprovedText, reviewResult.HtmlFragment),
                            targetWindow);
                        await RecordReviewFeedbackAsync(reviewResult, RewriteFeedbackEvent.Accepted, "provided");
                        shouldRestoreOriginalClipboard = true;
                        return true;

                    default:
                        return false;
                }
            }
            catch (ApiException apiEx)
            {
                HideProcessingFeedback();
                HandleApiException(apiEx);
                return false;
            }
            catch (Exception ex)
            {
                HideProcessingFeedback();
                AppLogger.Error("Rewrite failed", ex);
                ShowNotification($"An error occurred: {ex.Message}", "Rewrite Error");
                return false;
            }
            finally
            {
                if (shouldRestoreOriginalClipboard && originalClipboard != null)
                    await _clipboardService.RestoreAsync(originalClipboard);
                _isProcessing = false;
            }
        }

        /// <summary>
        /// IntPtr.Zero means use whatever window has focus now. Any non-zero handle is returned
        /// unchanged, whether or not that window still exists.
        /// </summary>
        private static IntPtr ResolveTargetWindow(IntPtr targetWindow)
        {
            return targetWindow != IntPtr.Zero ? targetWindow : GetForegroundWindow();
        }

        /// <summary>
        /// Builds and runs the review dialog on the UI thread. It lists all available rewrite
        /// options, presents the dialog, runs the first generation through the retry loop,
        /// optionally calls afterInitialResultAsync, then waits for the user to close it and
        /// packages the outcome. Picking another target inside the dialog goes through
        /// RegenerateImprovedTextAsync, which has no retry loop.
        /// </summary>
        private async Task<ReviewDialogResult> ShowTextImprovementDialogAsync(
            SelectedClipboardContent originalContent,
            RewriteOption currentOption,
            TextImprovementDialogOptions? options = null,
            Func<TextImprovementDialog, Task>? afterInitialResultAsync = null)
        {
            return await App.RunOnUiThreadAsync(async () =>
            {
                var promptOptions = _promptService.GetAllRewriteOptions()
                    .Select(option => new TextImprovementPromptOption(option))
                    .ToList();

                var dialog = new TextImprovementDialog(
                    originalContent.Text,
                    promptOptions,
                    currentOption.SelectionKey,
                    async target => await RegenerateImprovedTextAsync(originalContent, target),
                    options);

                ConfigureRewriteTracking(dialog, originalContent);

                // Raised just before Present, so listeners learn of the dialog as it appears.
                ReviewDialogOpened?.Invoke(this, EventArgs.Empty);
                dialog.Present();
                // The tray animation covers only the initial generation, and the finally block
                // stops it even if generation throws.
                ShowProcessingFeedback();

                try
                {
                    // The first generation uses the option the flow started with. A null result
                    // after the user gives up leaves the dialog without improved text.
                    await dialog.RunInitialGenerationAsync(
                        () => RewriteContentWithRetryAsync(originalContent, currentOption.ToTarget()));
                }
                finally
                {
                    HideProcessingFeedback();
                }

                // Skipped when the user closed the dialog during generation or no text came back.
                if (afterInitialResultAsync != null
                    && !dialog.IsClosed
                    && !string.IsNullOrWhiteSpace(dialog.ImprovedText))
                {
                    await afterInitialResultAsync(dialog);
                }

                await dialog.WaitForCloseAsync();

                // The dialog's properties are read after it closes, so they hold the user's final
                // action, edited text and selected option.
                return new ReviewDialogResult(
                    dialog.Action,
                    dialog.ImprovedText,
                    dialog.ImprovedHtmlFragment,
                    dialog.CurrentCandidate,
                    dialog.ResultSelectionMetadata,
                    dialog.SelectedPromptOption);
            });
        }

        /// <summary>
        /// Canvas version of the review dialog. It starts with empty source text and no initial
        /// generation, and each generation reads the dialog's current OriginalText when the user
        /// asks for a rewrite.
        /// </summary>
        private async Task<ReviewDialogResult> ShowRewriteCanvasDialogAsync(
            RewriteOption currentOption,
            bool canInsertAutomatically)
        {
            return await App.RunOnUiThreadAsync(async () =>
            {
                var promptOptions = _promptService.GetAllRewriteOptions()
                    .Select(option => new TextImprovementPromptOption(option))
                    .ToList();

                // Declared before assignment so the lambdas given to the constructor can refer to
                // the dialog itself. While it is still null, the null-conditional reads fall back
                // to an empty string.
                TextImprovementDialog? dialog = null;
                dialog = new TextImprovementDialog(
                    string.Empty,
                    promptOptions,
                    currentOption.SelectionKey,
                    target => GenerateCanvasRewriteCandidateAsync(dialog?.OriginalText ?? string.Empty, target),
                    CreateCanvasRewriteDialogOptions(canInsertAutomatically));

                // Tracking reads the source text at each call, so variants use whatever the user
                // has typed by then.
                ConfigureRewriteTracking(dialog, () => new SelectedClipboardContent
                {
                    Text = dialog?.OriginalText.Trim() ?? string.Empty
                });

                ReviewDialogOpened?.Invoke(this, EventArgs.Empty);
                dialog.Present();
                await dialog.WaitForCloseAsync();

                return new ReviewDialogResult(
                    dialog.Action,
                    dialog.ImprovedText,
                    dialog.ImprovedHtmlFragment,
                    dialog.CurrentCandidate,
                    dialog.ResultSelectionMetadata,
                    dialog.SelectedPromptOption);
            });
        }

        private void ConfigureRewriteTracking(TextImprovementDialog dialog, SelectedClipboardContent originalContent)
        {
            ConfigureRewriteTracking(dialog, () => originalContent);
        }

        /// <summary>
        /// Connects the dialog's variant fetching and feedback recording to this service. The
        /// content getter is called again for each variant request.
        /// </summary>
        private void ConfigureRewriteTracking(TextImprovementDialog dialog, Func<SelectedClipboardContent> getOriginalContent)
        {
            dialog.ConfigureRewriteTracking(
                (candidate, existingTexts) => FetchRewriteVariantCandidateAsync(
                    getOriginalContent(), candidate, existingTexts),
                RecordCandidateFeedbackAsync);
        }

        /// <summary>
        /// Asks the API for another variant of an existing rewrite. A candidate without a rewrite
        /// id or target, or with an auto target, returns Exhausted without a request. The
        /// candidate's own original text wins over the captured text when present, and the new
        /// candidate keeps the same rewrite id and target and is marked as a variant.
        /// </summary>
        private async Task<TextImprovementVariantResult> FetchRewriteVariantCandidateAsync(
            SelectedClipboardContent originalContent,
            TextImprovementCandidate candidate,
            IReadOnlyList<string> existingTexts)
        {
            if (string.IsNullOrWhiteSpace(candidate.RewriteId) || candidate.RewriteTarget == null
                || candidate.RewriteTarget.IsAuto)
            {
                return TextImprovementVariantResult.Exhausted();
            }

            var originalText = string.IsNullOrWhiteSpace(candidate.OriginalText)
                ? originalContent.Text
                : candidate.OriginalText;

            try
            {
                var next = await _apiService.FetchNextRewriteVariantAsync(
                    candidate.RewriteId, originalText, candidate.DisplayText, candidate.RewriteTarget,
                    existingTexts, SourceContext(originalContent));

                var variant = CreateImprovementCandidate(
                    originalContent, next?.Text, candidate.RewriteId, originalText,
                    candidate.RewriteTarget, isVariant: true);

                // Null or blank variant text gives Failed, not Exhausted.
                return variant == null
                    ? TextImprovementVariantResult.Failed("No additional result was available.")
                    : TextImprovementVariantResult.Generated(variant);
            }
            catch (ApiException apiEx)
            {
                // Only ApiException becomes a result here; other exceptions reach the dialog.
                return VariantFailure(apiEx);
            }
        }

        /// <summary>
        /// Maps a failed variant request to a result. 402 gives Exhausted with the usage-limit
        /// text; a character-limit error gives Exhausted when it offers an upgrade and Failed
        /// otherwise; anything else gives Failed with the exception message. Example: a 500
        /// response with no character-limit body yields Failed(apiEx.Message).
        /// </summary>
        internal static TextImprovementVariantResult VariantFailure(ApiException apiEx)
        {
            if (apiEx.StatusCode == HttpStatusCode.PaymentRequired)
                return TextImprovementVariantResult.Exhausted(UsageLimitReachedMessage);

            var characterLimit = CharacterLimitError.FromResponse((int)apiEx.StatusCode, apiEx.ResponseBody);
            if (characterLimit is not null)
                return characterLimit.OffersUpgrade
                    ? TextImprovementVariantResult.Exhausted(characterLimit.Message)
                    : TextImprovementVariantResult.Failed(characterLimit.Message);

            return TextImprovementVariantResult.Failed(apiEx.Message);
        }

        /// <summary>
        /// Used by both the dialog and the flows. Copied or Accepted raise RewriteAccepted and
        /// update checklist progress even without a rewrite id, but only candidates with an id are
        /// reported to the API.
        /// </summary>
        private async Task RecordCandidateFeedbackAsync(
            TextImprovementCandidate candidate,
            RewriteFeedbackEvent feedbackEvent,
            IReadOnlyDictionary<string, string> metadata)
        {
            if (feedbackEvent is RewriteFeedbackEvent.Copied or RewriteFeedbackEvent.Accepted)
            {
                NoteRewriteAccepted();
            }

            if (string.IsNullOrWhiteSpace(candidate.RewriteId))
                return;

            await _apiService.RecordRewriteFeedbackAsync(candidate.RewriteId, feedbackEvent, metadata);
        }

        private void NoteRewriteAccepted()
        {
            // A throwing RewriteAccepted subscriber is logged as a warning and does not stop the
            // rest of the feedback step.
            try { RewriteAccepted?.Invoke(this, EventArgs.Empty); }
            catch (Exception ex) { AppLogger.Warn($"RewriteAccepted handler failed: {ex.Message}", "App"); }

            // The checklist update starts without being awaited; NoteGettingStartedAsync catches
            // its own errors.
            _ = NoteGettingStartedAsync(state => state.AcceptedRewrite = true);
        }

        /// <summary>
        /// True for a non-blank app id that doesn't start with the app's own prefix, compared
        /// case-insensitively. Null, blank and the app's own windows don't count.
        /// </summary>
        private static bool IsRealApp(string? sourceAppId) =>
            !string.IsNullOrWhiteSpace(sourceAppId)
            && !sourceAppId.StartsWith("quavimex", StringComparison.OrdinalIgnoreCase);

        private async Task NoteGettingStartedAsync(Action<GettingStartedState> update)
        {
            // First-run checklist progress is best-effort: a settings hiccup must
            // never break the rewrite flow.
            try
            {
                var settings = await _settingsService.GetSettingsAsync();
                var state = settings.GettingStarted;
                // Settings are saved only when one of the three checklist flags actually changed.
                // Example: if AcceptedRewrite is already true and the update sets it to true
                // again, before equals after and nothing is written.
                var before = (state.RewroteInRealApp, state.AcceptedRewrite, state.AddedStarterRule);
                update(state);
                var after = (state.RewroteInRealApp, state.AcceptedRewrite, state.AddedStarterRule);
                if (before != after)
                    await _settingsService.SaveSettingsAsync(settings);
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"Getting-started progress not saved: {ex.Message}", "App");
            }
        }

        private void NotePlanState(RewriteResult? rewriteResult)
        {
            // Plan state changes only when the response carries a plan. ApplyAsync is started
            // without being awaited, so its failures don't reach this caller.
            if (rewriteResult?.Plan != null)
                _planStateService.ApplyAsync(rewriteResult.Plan, rewriteResult.Usage);
        }

        private Task RecordReviewFeedbackAsync(ReviewDialogResult reviewResult, RewriteFeedbackEvent feedbackEvent, string source)
        {
            // No candidate means nothing was generated, so there is nothing to record.
            return reviewResult.Candidate == null
                ? Task.CompletedTask
                : RecordCandidateFeedbackAsync(
                    reviewResult.Candidate,
                    feedbackEvent,
                    ReviewFeedbackMetadata(reviewResult, source));
        }

        /// <summary>
        /// Builds feedback metadata in order: the source, then the dialog's result metadata, which
        /// can overwrite it, then an edit summary comparing the shown candidate text with the final
        /// text, which overwrites any keys with the same name.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ReviewFeedbackMetadata(
            ReviewDialogResult reviewResult,
            string source)
        {
            var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["source"] = source
            };
            foreach (var (key, value) in reviewResult.ResultMetadata)
                metadata[key] = value;

            if (reviewResult.Candidate == null)
                return metadata;

            foreach (var (key, value) in RewriteEditSummary.FeedbackMetadata(
                reviewResult.Candidate.DisplayText,
                reviewResult.ImprovedText))
            {
                metadata[key] = value;
            }

            return metadata;
        }

        /// <summary>
        /// Looks up the target pinned for the app. Prompts are refreshed first when none are
        /// loaded, so a pin isn't forgotten only because the option list was empty.
        /// </summary>
        private async Task<RewriteOption?> ResolvePinnedRewriteOptionAsync(string appId)
        {
            var preference = await _appRewriteTargetService.GetPinnedTargetAsync(appId);
            if (preference == null)
                return null;

            if (_promptService.GetAllRewriteOptions().Count == 0)
                await _promptService.RefreshPromptsAsync(force: false);

            var option = FindRewriteOption(preference);
            if (option != null)
                return option;

            // A pinned target can disappear after a refresh; keep the next selection explicit.
            await _appRewriteTargetService.ForgetAsync(appId);
            return null;
        }

        /// <summary>
        /// Matches on kind and an exact, case-sensitive id.
        /// </summary>
        private RewriteOption? FindRewriteOption(AppRewriteTargetPreference preference)
        {
            return _promptService.GetAllRewriteOptions()
                .FirstOrDefault(option => option.Kind == preference.Kind
                    && string.Equals(option.Id, preference.TargetId, StringComparison.Ordinal));
        }

        // Coaching copy is resolved after the first preview renders so the hint sits in the
        // footer without delaying the candidate closest to the keyboard. Failure is non-fatal.
        private async Task PresentCoachingHintAsync(
            TextImprovementDialog dialog,
            RewriteSourceContext sourceContext,
            RewriteOption rewriteOption)
        {
            try
            {
                var settings = await _settingsService.GetSettingsAsync();
                var hint = await _coachingService.TryPresentHintAsync(
                    sourceContext.AppId,
                    sourceContext.AppDisplayName,
                    AppRewriteTargetPreference.FromOption(rewriteOption),
                    settings.InstantRewriteHotkey?.ToString());
                // The dialog may have closed while the hint was being resolved, so it is checked
                // again before subscribing.
                if (hint == null || dialog.IsClosed)
                    return;

                // Acceptance runs without being awaited; AcceptCoachingHintAsync logs its own
                // failures.
                dialog.CoachingHintAccepted += (_, _) => _ = AcceptCoachingHintAsync(hint);
                dialog.ShowCoachingHint(hint.Title, hint.Message, hint.PrimaryActionTitle);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Could not present coaching hint: {ex.Message}", "App");
            }
        }

        private async Task AcceptCoachingHintAsync(RewriteCoachingHint hint)
        {
            try
            {
                await _coachingService.AcceptHintAsync(hint);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Could not apply coaching hint: {ex.Message}", "App");
            }
        }

        /// <summary>
        /// Stores the app's last-used target through the app target service.
        /// </summary>
        private Task RememberRewriteTargetAsync(string appId, AppRewriteTargetPreference preference)
        {
            return _appRewriteTargetService.RememberAsync(appId, preference);
        }

        private static AppRewriteTargetPreference PreferenceFor(
            TextImprovementPromptOption? selectedOption,
            RewriteOption fallbackOption)
        {
            return selectedOption == null
                ? AppRewriteTargetPreference.FromOption(fallbackOption)
                : AppRewriteTargetPreference.Create(selectedOption.Kind, selectedOption.Id, selectedOption.Title);
        }

        // A local suggestion must not delay or attach to the terminal action; delivery has
        // already completed by the time we inspect whether a safe token replacement exists.
        private void OfferMemoryLearningAfterDelivery(ReviewDialogResult reviewResult, RewriteSourceContext sourceContext)
        {
            var candidate = reviewResult.Candidate;
            // Only deliberate edits to a candidate the server knows about are offered. A missing
            // candidate, a missing rewrite id, or an edit RewriteEditSummary doesn't treat as
            // deliberate ends here.
            if (candidate == null
                || string.IsNullOrWhiteSpace(candidate.RewriteId)
                || !RewriteEditSummary.IsDeliberateEdit(candidate.DisplayText, reviewResult.ImprovedText))
            {
                return;
            }

            // The offer carries both the text that was shown and the text that was delivered, plus
            // the app, context category and memory target of the candidate. The call is not
            // awaited.
            _memoryLearningService.OfferAfterDeliveryAsync(new MemoryCorrection(
                candidate.RewriteId,
                candidate.DisplayText,
                reviewResult.ImprovedText,
                sourceContext.AppId,
                sourceContext.ContextCategory,
                candidate.RewriteTarget?.MemoryTargetIdentifier));
        }

        /// <summary>
        /// Static, so it needs no service instance. Subtitle, footer hint, button text, automation
        /// name and primary action all switch together on canInsertAutomatically.
        /// </summary>
        public static TextImprovementDialogOptions CreateVoiceRewriteDialogOptions(bool canInsertAutomatically)
        {
            return new TextImprovementDialogOptions
            {
                WindowTitle = "Review voice rewrite",
                HeaderTitle = "Review voice rewrite",
                HeaderSubtitle = canInsertAutomatically
                    ? "Make any edits before inserting the rewritten transcript."
                    : "Make any edits before copying the rewritten transcript.",
                OriginalHeader = "Transcript",
                OriginalStatus = "Voice input",
                ImprovedHeader = "Improved",
                FooterHint = canInsertAutomatically
                    ? "Esc cancels, Ctrl+Enter inserts"
                    : "Esc cancels, Ctrl+Enter copies",
                PrimaryButtonText = canInsertAutomatically
                    ? "Insert text"
                    : "Copy result",
                PrimaryButtonAutomationName = canInsertAutomatically
                    ? "Insert improved transcript"
                    : "Copy improved transcript",
                PrimaryAction = canInsertAutomatically
                    ? TextImprovementDialogAction.Replace
                    : TextImprovementDialogAction.Copy
            };
        }

        /// <summary>
        /// Unlike the voice options, the source is editable, no loading state is shown at start,
        /// and a Rewrite button lets the user generate on demand. The footer hint is the same in
        /// both modes.
        /// </summary>
        public static TextImprovementDialogOptions CreateCanvasRewriteDialogOptions(bool canInsertAutomatically)
        {
            return new TextImprovementDialogOptions
            {
                WindowTitle = "Canvas rewrite",
                HeaderTitle = "Canvas rewrite",
                HeaderSubtitle = canInsertAutomatically
                    ? "Write or paste text, generate a rewrite, then insert it in the source app."
                    : "Write or paste text, generate a rewrite, then copy the result.",
                OriginalHeader = "Source",
                OriginalStatus = "Editable",
                ImprovedHeader = "Result",
                FooterHint = "Esc cancels, Ctrl+Enter rewrites or inserts",
                PrimaryButtonText = canInsertAutomatically ? "Insert text" : "Copy result",
                PrimaryButtonAutomationName = canInsertAutomatically ? "Insert canvas rewrite" : "Copy canvas rewrite",
                PrimaryAction = canInsertAutomatically ? TextImprovementDialogAction.Replace : TextImprovementDialogAction.Copy,
                OriginalIsEditable = true,
                StartWithLoading = false,
                ShowRewriteButton = true,
                RewriteButtonText = "Rewrite",
                RewriteButtonAutomationName = "Rewrite source text"
            };
        }

        /// <summary>
        /// Loops until it gets a non-empty candidate or the user gives up. An ApiException goes to
        /// HandleApiException with retry allowed, and only a network failure or a 5xx answered with
        /// Retry loops again. An empty result shows a Retry dialog, and closing it without retrying
        /// returns null. Other exceptions are not caught here.
        /// </summary>
        private async Task<TextImprovementCandidate?> RewriteContentWithRetryAsync(
            SelectedClipboardContent selectedContent,
            RewriteTarget target)
        {
            var rewriteInput = BuildRewriteInput(selectedContent);

            for (; ; )
            {
                try
                {
                    var result = await _apiService.RewriteTextWithMetadataAsync(rewriteInput, target,
                        sourceContext: SourceContext(selectedContent));
                    NotePlanState(result);
                    var candidate = CreateImprovementCandidate(selectedContent, result, target);
                    if (candidate != null && !string.IsNullOrWhiteSpace(candidate.DisplayText))
                        return candidate;
                }
                catch (ApiException apiEx)
                {
                    // The animation pauses while a dialog is up. The finally block restarts it
                    // only when a retry follows, and leaves it stopped if HandleApiException
                    // throws.
                    HideProcessingFeedback();
                    var canRetry = false;
                    try
                    {
                        canRetry = HandleApiException(apiEx, true);
                    }
                    finally
                    {
                        if (canRetry)
                            ShowProcessingFeedback();
                    }

                    if (!canRetry)
                        return null;

                    continue;
                }

                HideProcessingFeedback();
                // The Retry action does nothing; the dialog's return value alone decides whether
                // the loop runs again.
                if (!ShowErrorDialog(
                    "Quavimex could not generate an improved version of the selected text.\n\nTry again with the same selection.",
                    "Retry",
                    () => { }))
                {
                    return null;
                }

                ShowProcessingFeedback();
            }

        }

        /// <summary>
        /// Used when the user picks another target in the dialog. It makes one attempt with no
        /// retry loop, shows errors through dialogs, and returns null on any failure.
        /// </summary>
        private async Task<TextImprovementCandidate?> RegenerateImprovedTextAsync(SelectedClipboardContent originalContent, RewriteTarget target)
        {
            try
            {
                var result = await _apiService.RewriteTextWithMetadataAsync(BuildRewriteInput(originalContent), target,
                    sourceContext: SourceContext(originalContent));
                NotePlanState(result);
                return CreateImprovementCandidate(originalContent, result, target);
            }
            catch (ApiException apiEx)
            {
                HandleApiException(apiEx, false);
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Error regenerating text improvement: " + ex.Message);
                ShowErrorDialog($"Unexpected error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Canvas generation: blank source text returns null without a request. Otherwise the
        /// trimmed text is sent as plain content through the retry loop while the tray animation
        /// runs.
        /// </summary>
        private async Task<TextImprovementCandidate?> GenerateCanvasRewriteCandidateAsync(
            string originalText,
            RewriteTarget target)
        {
            var text = originalText.Trim();
            if (string.IsNullOrWhiteSpace(text))
                return null;

            var selectedContent = new SelectedClipboardContent { Text = text };
            ShowProcessingFeedback();
            try
            {
                return await RewriteContentWithRetryAsync(selectedContent, target);
            }
            finally
            {
                HideProcessingFeedback();
            }
        }

        /// <summary>
        /// Chooses the request format: Markdown when ShouldPreserveMarkdownSource says so,
        /// otherwise HTML when the capture has HTML, otherwise Markdown or plain depending on how
        /// the text looks. Example: Markdown-looking text with HTML from an ordinary window is sent
        /// as HTML.
        /// </summary>
        private static RewriteInput BuildRewriteInput(SelectedClipboardContent selectedContent)
        {
            if (ShouldPreserveMarkdownSource(selectedContent))
            {
                return RewriteInput.Markdown(selectedContent.Text);
            }

            return selectedContent.HasHtml
                ? RewriteInput.Html(selectedContent.Text, selectedContent.HtmlFragment)
                : ClipboardHtmlHelper.LooksLikeMarkdown(selectedContent.Text)
                    ? RewriteInput.Markdown(selectedContent.Text)
                    : RewriteInput.Plain(selectedContent.Text);
        }

        /// <summary>
        /// Returns null when nothing sets the content apart: no auto context, no app id, and
        /// category exactly "other". If any of these is present, a context carrying all three is
        /// returned.
        /// </summary>
        private static RewriteSourceContext? SourceContext(SelectedClipboardContent content)
        {
            if (content.AutoContext is null && string.IsNullOrWhiteSpace(content.SourceAppId)
                && string.Equals(content.ContextCategory, "other", StringComparison.Ordinal))
            {
                return null;
            }

            return new RewriteSourceContext(content.SourceAppId, content.ContextCategory)
            {
                AutoContext = content.AutoContext
            };
        }

        private static bool ShouldPreserveMarkdownSource(SelectedClipboardContent selectedContent)
        {
            // Only Markdown-looking text qualifies. It stays Markdown when there is no HTML, or
            // when the source window title contains a specific editor name, compared
            // case-insensitively.
            if (!ClipboardHtmlHelper.LooksLikeMarkdown(selectedContent.Text))
            {
                return false;
            }

            // Author-owned notes often carry rendered OLE HTML. Rewriting that
            // projection can damage Markdown layout/embed structure, so the
            // original Markdown source is the precise input boundary.
            return !selectedContent.HasHtml
                || selectedContent.SourceWindowTitle?.Contains(
                    "Obsidian",
                    StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Adapts an API result, preferring the server's original text and resolved target over the
        /// local ones. A null result gives a null candidate.
        /// </summary>
        private static TextImprovementCandidate? CreateImprovementCandidate(
            SelectedClipboardContent originalContent,
            RewriteResult? rewriteResult,
            RewriteTarget target)
        {
            return CreateImprovementCandidate(
                originalContent,
                rewriteResult?.EnhancedText,
                rewriteResult?.RewriteId,
                rewriteResult?.OriginalText ?? originalContent.Text,
                rewriteResult?.ResolvedTarget ?? target,
                autoSelectedTargetTitle: rewriteResult?.AutoSelectedTargetTitle);
        }

        /// <summary>
        /// Returns null for blank output. When the capture had HTML, the output is normalized as
        /// HTML and its plain-text version is used for display. If either step comes out blank, it
        /// logs a warning and falls back to trimmed plain text with no HTML fragment.
        /// </summary>
        private static TextImprovementCandidate? CreateImprovementCandidate(
            SelectedClipboardContent originalContent,
            string? rewrittenText,
            string? rewriteId = null,
            string? originalText = null,
            RewriteTarget? rewriteTarget = null,
            bool isVariant = false,
            string? autoSelectedTargetTitle = null)
        {
            if (string.IsNullOrWhiteSpace(rewrittenText))
            {
                return null;
            }

            if (originalContent.HasHtml)
            {
                var normalizedHtml = ClipboardHtmlHelper.NormalizeModelHtml(rewrittenText);
                if (!string.IsNullOrWhiteSpace(normalizedHtml))
                {
                    var plainText = ClipboardHtmlHelper.ToPlainText(normalizedHtml);
                    if (!string.IsNullOrWhiteSpace(plainText))
                    {
                        return new TextImprovementCandidate(
                            plainText,
                            normalizedHtml,
                            rewriteId,
                            originalText ?? originalContent.Text,
                            rewriteTarget,
                            isVariant,
                            autoSelectedTargetTitle);
                    }
                }

                AppLogger.Warn("Rich rewrite returned plain text or invalid HTML. Falling back to plain text replacement.");
            }

            return new TextImprovementCandidate(
                rewrittenText.Trim(),
                null,
                rewriteId,
                originalText ?? originalContent.Text,
                rewriteTarget,
                isVariant,
                autoSelectedTargetTitle);
        }

        /// <summary>
        /// Resolution order: the auto style; the selected option from the current prompt list; the
        /// same lookup after a non-forced refresh; and finally the first prompt-kind option or,
        /// failing that, the first option of any kind. That last fallback is also written to
        /// settings and saved so later requests use it. Null means no options exist even after the
        /// refresh.
        /// </summary>
        private async Task<RewriteOption?> ResolveRewriteOptionAsync(string writingStyle)
        {
            if (RewriteOption.IsAutoWritingStyle(writingStyle))
            {
                return RewriteOption.Auto;
            }

            var settings = await _settingsService.GetSettingsAsync();
            // The saved workflow id applies only when the style is exactly "workflow"; for any
            // other style it is null.
            var selectedWorkflowId = string.Equals(
                writingStyle,
                "workflow",
                StringComparison.Ordinal)
                ? settings.SelectedWorkflowId
                : null;
            var rewriteOption = _promptService.GetSelectedRewriteOption(
                writingStyle,
                selectedWorkflowId);
            if (rewriteOption != null)
            {
                return rewriteOption;
            }

            // The refresh is non-forced; whether it fetches anything is up to the prompt service.
            await _promptService.RefreshPromptsAsync(force: false);

            rewriteOption = _promptService.GetSelectedRewriteOption(writingStyle, selectedWorkflowId);
            if (rewriteOption != null)
            {
                return rewriteOption;
            }

            var fallbackOption = _promptService.GetAllRewriteOptions()
                .FirstOrDefault(option => option.Kind == RewriteOptionKind.Prompt)
                ?? _promptService.GetAllRewriteOptions().FirstOrDefault();

            if (fallbackOption == null)
            {
                return null;
            }

            // The fallback is applied to the settings loaded earlier in this call and saved,
            // replacing the unavailable choice.
            fallbackOption.ApplyTo(settings);
            await _settingsService.SaveSettingsAsync(settings);
            AppLogger.Warn($"Selected writing option '{writingStyle}' was unavailable. Falling back to '{fallbackOption.Id}' ({fallbackOption.Kind}).");
            return fallbackOption;
        }

        private Task TrackClientEventAsync(string eventName, IReadOnlyDictionary<string, object?>? metadata = null)
        {
            return _apiService.RecordClientEventAsync(eventName, metadata);
        }

        private Task TrackSelectedRewriteEventAsync(
            string eventName,
            bool instant,
            SelectedClipboardContent? selectedContent = null,
            RewriteTarget? target = null,
            IReadOnlyDictionary<string, object?>? extraMetadata = null)
        {
            // A successful rewrite in a non-bundled app is the real moment someone has
            // seen Quavimex earn its keep, so it advances the first-run checklist. Only
            // rewrite_result_shown qualifies: a capture that succeeds without producing
            // output is not the product working.
            if (eventName == "rewrite_result_shown" && IsRealApp(selectedContent?.SourceAppId))
            {
                // Runs without being awaited and catches its own errors.
                _ = NoteGettingStartedAsync(state => state.RewroteInRealApp = true);
            }

            return TrackClientEventAsync(eventName, SelectedRewriteMetadata(instant, selectedContent, target, extraMetadata));
        }

        /// <summary>
        /// Always includes input mode and delivery mode. Length and formatting come from the
        /// content, target fields come from AddTargetMetadata, and extra entries go in last so they
        /// can override any key.
        /// </summary>
        private static Dictionary<string, object?> SelectedRewriteMetadata(
            bool instant,
            SelectedClipboardContent? selectedContent = null,
            RewriteTarget? target = null,
            IReadOnlyDictionary<string, object?>? extraMetadata = null)
        {
            var metadata = new Dictionary<string, object?>
            {
                ["input_mode"] = "selected_text",
                ["delivery_mode"] = instant ? "instant" : "preview"
            };

            if (selectedContent != null)
            {
                // The length is counted the way string.Length counts it, in UTF-16 code units.
                metadata["input_length"] = selectedContent.Text.Length;
                metadata["has_formatting"] = selectedContent.HasHtml;
            }

            AddTargetMetadata(metadata, target);

            if (extraMetadata != null)
            {
                foreach (var metadataItem in extraMetadata)
                    metadata[metadataItem.Key] = metadataItem.Value;
            }

            return metadata;
        }

        /// <summary>
        /// Auto targets record only target_kind and requested_target. Other targets also get
        /// target_id plus workflow_id or prompt_id, and any non-workflow kind is labelled prompt.
        /// Example: a prompt target with Id "p1" gives target_kind=prompt, target_id=p1,
        /// requested_target=prompt, prompt_id=p1.
        /// </summary>
        private static void AddTargetMetadata(
            IDictionary<string, object?> metadata,
            RewriteTarget? target)
        {
            if (target == null)
            {
                return;
            }

            if (target.IsAuto)
            {
                metadata["target_kind"] = "auto";
                metadata["requested_target"] = "auto";
                return;
            }

            var targetKind = target.Kind == RewriteOptionKind.Workflow ? "workflow" : "prompt";
            metadata["target_kind"] = targetKind;
            metadata["target_id"] = target.Id;
            // Product analysis pivots on the requested backend target, regardless of
            // whether the API echoes the selected target back in the response.
            metadata["requested_target"] = targetKind;

            if (target.Kind == RewriteOptionKind.Workflow)
            {
                metadata["workflow_id"] = target.Id;
            }
            else
            {
                metadata["prompt_id"] = target.Id;
            }
        }

        /// <summary>
        /// A character-limit body takes precedence over the status code. Status 0 counts as a
        /// network failure and leaves http_status out, and 401 and 403 both map to
        /// authentication_failed. Example: 503 with no character-limit body gives
        /// reason_category=server_error and http_status=503.
        /// </summary>
        private static Dictionary<string, object?> ApiExceptionMetadata(ApiException apiEx)
        {
            var reasonCategory = CharacterLimitError.FromResponse(
                    (int)apiEx.StatusCode,
                    apiEx.ResponseBody) is not null
                ? "character_limit_exceeded"
                : apiEx.StatusCode switch
                {
                    HttpStatusCode.PaymentRequired => "payment_required",
                    HttpStatusCode.Unauthorized => "authentication_failed",
                    HttpStatusCode.Forbidden => "authentication_failed",
                    (HttpStatusCode)0 => "network_failed",
                    _ when (int)apiEx.StatusCode >= 500 => "server_error",
                    _ => "http_error"
                };

            var metadata = new Dictionary<string, object?>
            {
                ["reason_category"] = reasonCategory,
                ["error_kind"] = "api_exception"
            };

            if ((int)apiEx.StatusCode != 0)
            {
                metadata["http_status"] = (int)apiEx.StatusCode;
            }

            return metadata;
        }

        /// <summary>
        /// Shows the dialog that matches the error and returns whether the caller should retry.
        /// Checks run in order: 402, character limit, 401/403, status 0, then 5xx when retry is
        /// allowed. Anything else shows the detailed message with a button that opens the website,
        /// and returns false.
        /// </summary>
        private bool HandleApiException(ApiException apiEx, bool allowRetry = false)
        {
            AppLogger.Error($"Rewrite request failed (HTTP {(int)apiEx.StatusCode}, retryable: {allowRetry})", "API");

            if (apiEx.StatusCode == HttpStatusCode.PaymentRequired)
            {
                ShowErrorDialog(
                    "Your current plan does not include this improvement.\n\n" +
                    "Open billing to upgrade your plan and continue using Quavimex.",
                    "Open billing",
                    () => OpenPlans());
                return false;
            }

            var characterLimit = CharacterLimitError.FromResponse((int)apiEx.StatusCode, apiEx.ResponseBody);
            if (characterLimit is not null)
            {
                if (characterLimit.OffersUpgrade)
                    ShowErrorDialog($"{characterLimit.Title}\n\n{characterLimit.Message}", "View plans", () => OpenPlans("character_limit_exceeded"));
                else
                    ShowErrorDialog($"{characterLimit.Title}\n\n{characterLimit.Message}");

                return false;
            }

            if (apiEx.StatusCode == HttpStatusCode.Unauthorized || apiEx.StatusCode == HttpStatusCode.Forbidden)
            {
                ShowErrorDialog(
                    "Your Quavimex session needs attention.\n\nSign in again, then try improving the selected text once more.",
                    "Sign in",
                    () => _ = _authService.InitiateLoginAsync("login"));
                return false;
            }

            if (apiEx.StatusCode == 0)
            {
                // For status 0 the dialog's result is returned even when allowRetry is false, in
                // which case the button opens the website instead of retrying.
                return ShowErrorDialog(
                    apiEx.GetDetailedMessage() + "\n\nCheck your internet connection, then try again.",
                    allowRetry ? "Retry" : "Open website",
                    allowRetry ? () => { } : () => OpenUrl("https://quavimex.example"));
            }

            if (allowRetry && ((int)apiEx.StatusCode >= 500))
            {
                return ShowErrorDialog(
                    apiEx.GetDetailedMessage() + "\n\nThe server may be temporarily unavailable.",
                    "Retry",
                    () => { });
            }

            ShowErrorDialog(apiEx.GetDetailedMessage(), "Open website", () => OpenUrl("https://quavimex.example"));
            return false;
        }

        /// <summary>
        /// Records an upgrade_clicked event without awaiting it, then opens the plans page.
        /// </summary>
        private void OpenPlans(string reason = "payment_required")
        {
            _ = TrackClientEventAsync("upgrade_clicked", new Dictionary<string, object?>
            {
                ["surface"] = "desktop_limit",
                ["reason"] = reason
            });

            OpenUrl("https://quavimex.example/app/plans?surface=desktop_limit");
        }

        /// <summary>
        /// Opens the URL with the shell's default handler. If that throws, it logs the error and
        /// shows the URL in a notification instead.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception openUrlError)
            {
                AppLogger.Error("Failed to open a URL: " + openUrlError.Message);

                ShowNotification("Please visit " + url, "Open Link");
            }
        }

        /// <summary>
        /// Errors from the tray animation are logged and swallowed, so they cannot abort a rewrite.
        /// The HUD wrappers below follow the same pattern.
        /// </summary>
        private void ShowProcessingFeedback()
        {
            try
            {
                _notifyIconService.StartProcessingAnimation();
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Error showing processing feedback: {ex.Message}");
            }
        }

        private void HideProcessingFeedback()
        {
            try
            {
                _notifyIconService.StopProcessingAnimation();
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Error hiding processing feedback: {ex.Message}");
            }
        }

        private void ShowInstantRewriteHudLoading(string message)
        {
            try
            {
                InstantRewriteHud.ShowLoading(message);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Error showing instant rewrite HUD: {ex.Message}");
            }
        }

        private void ShowInstantRewriteHudSuccess(string message)
        {
            try
            {
                InstantRewriteHud.ShowSuccess(message);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Error showing instant rewrite success HUD: {ex.Message}");
            }
        }

        private void ShowInstantRewriteHudError(string message)
        {
            try
            {
                InstantRewriteHud.ShowError(message);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Error showing instant rewrite error HUD: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the current settings so the hint names the hotkey of the mode that was used.
        /// </summary>
        private async Task ShowSelectTextFirstHintAsync(bool instant)
        {
            var settings = await _settingsService.GetSettingsAsync();
            var shortcut = ShortcutDescription(instant ? settings.InstantRewriteHotkey : settings.Hotkey);
            ShowInstantRewriteHudHint(
                "Select text first",
                $"Highlight text, then press {shortcut} again.");
        }

        // A saved shortcut is never required, so the hint stays accurate for a cleared
        // hotkey or one that still holds the never-registerable placeholder value.
        private static string ShortcutDescription(HotkeyConfig? hotkey)
        {
            // If either the key or the modifiers are at their default value, there is no usable
            // shortcut, so generic wording is used.
            if (hotkey == null || hotkey.Key == default
                || hotkey.Modifiers == default)
            {
                return "the rewrite shortcut";
            }

            return hotkey.ToString();
        }

        private void ShowInstantRewriteHudHint(string title, string message)
        {
            try
            {
                InstantRewriteHud.ShowHint(title, message);
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Error showing rewrite hint HUD: {ex.Message}");
            }
        }

        private void ShowNotification(string message, string title)
        {
            // The balloon is posted to the UI thread without waiting, as an info tip with a
            // timeout of 2000.
            PostToUi(() =>
            {
                _notifyIconService.ShowBalloonNotification(title, message, ToolTipIcon.Info, 2000);
            });
        }

        /// <summary>
        /// Shows the error dialog and blocks the caller until it closes, returning the dialog's
        /// result. The recovery button text and action are optional.
        /// </summary>
        private bool ShowErrorDialog(
            string errorMessage,
            string? recoveryActionText = null,
            Action? recoveryAction = null)
        {
            if (App.HasUiThreadAccess)
            {
                // This service can be called from UI-thread tests or pipeline
                // continuations on the UI thread. In both cases it must remain
                // synchronous; synchronously waiting for a PostToUi callback
                // would block the dispatcher that shows the message box, so a
                // nested dispatcher frame runs until the dialog closes.
                var shown = new ErrorDialog(errorMessage, recoveryActionText, recoveryAction).ShowAsync();
                var frame = new Avalonia.Threading.DispatcherFrame();
                shown.ContinueWith(_ => frame.Continue = false, TaskContinuationOptions.ExecuteSynchronously);
                Avalonia.Threading.Dispatcher.UIThread.PushFrame(frame);
                return shown.GetAwaiter().GetResult();
            }

            // Off the UI thread, the dialog runs through RunOnUiThreadAsync and the calling thread
            // blocks on its result.
            return App.RunOnUiThreadAsync(async () =>
                await new ErrorDialog(errorMessage, recoveryActionText, recoveryAction).ShowAsync()
            ).GetAwaiter().GetResult();
        }

        private static void InvokeOnUi(Action action)
        {
            App.RunOnUiThreadAsync(action).GetAwaiter().GetResult();
        }

        private static void PostToUi(Action action)
        {
            App.PostToUi(action);
        }

        /// <summary>
        /// Snapshot of a closed dialog: the chosen action, the final (possibly edited) text and
        /// HTML, the candidate that was shown, the result metadata, and the option selected when it
        /// closed.
        /// </summary>
        private sealed record ReviewDialogResult(
            TextImprovementDialogAction Action,
            string? ImprovedText,
            string? HtmlFragment,
            TextImprovementCandidate? Candidate,
            IReadOnlyDictionary<string, string> ResultMetadata,
            TextImprovementPromptOption? SelectedOption);
    }
}
