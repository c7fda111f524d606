/*
 * Runs one voice dictation session at a time. It listens to the transcription service's events,
 * keeps phase flags and transcript pieces under one lock, and shows progress first in a floating
 * HUD and then in a result dialog. The transcript is built from committed segments plus the live
 * segment. A segment is committed on pause, on finish and on a microphone switch. Elapsed time
 * adds up finished recording spans and the running one. When capture ends, the trimmed transcript
 * is either shown as is or sent to the API for a rewrite, and a request counter discards stale
 * results. Closing the dialog copies or pastes the chosen text, records feedback and may offer
 * memory learning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Threading;
using Quavimex.Exceptions;
using Quavimex.Models;
using Quavimex.UI;
using Quavimex.Utilities;

namespace Quavimex.Services
{
    /// <summary>
    /// Coordinates speech-to-text capture followed by the selected Quavimex writer.
    /// </summary>
    public class VoiceRewriteService : IVoiceRewriteService
    {
        private readonly IVoiceTranscriptionService _transcriptionService;
        private readonly ITextRewriteService _textRewriteService;
        private readonly IAuthenticationService _authService;
        private readonly ISettingsService _settingsService;
        private readonly IApiService _apiService;
        private readonly IPromptService _promptService;
        private readonly IClipboardService _clipboardService;
        private readonly NotifyIconService _notifyIconService;
        private readonly IMemoryLearningService _memoryLearningService;
        private readonly IAutoContextService _autoContextService;

        /// <summary>
        /// The result dialog, or null when none is open. It is cleared both by the service's own
        /// close path and by the dialog's Closed handler.
        /// </summary>
        private TextImprovementDialog? _voiceDialog;
        private VoiceDictationHud? _voiceHud;
        /// <summary>
        /// Exists only while recording. It refreshes the elapsed time and live transcript between
        /// transcription events.
        /// </summary>
        private DispatcherTimer? _previewTimer;
        /// <summary>
        /// Serializes access to the phase flags, transcript strings, timing fields, auth token,
        /// rewrite target and request counter between transcription event callbacks and public
        /// callers.
        /// </summary>
        private readonly object _stateLock = new();
        private string? _authToken;
        private RewriteTarget? _rewriteTarget;
        /// <summary>
        /// Passed to a newly built dialog as its preselected style. It is empty when no rewrite
        /// option was resolved, as in transcript-only mode.
        /// </summary>
        private string _rewriteSelectionKey = string.Empty;
        private VoiceResultMode _voiceResultMode;
        /// <summary>
        /// The trimmed transcript kept after capture ends, so that regeneration, output-mode
        /// changes and variant requests can reuse it. An empty value means there is nothing to
        /// reuse.
        /// </summary>
        private string _finalTranscript = string.Empty;
        /// <summary>
        /// The text shown to the user: committed segments and the live segment joined by the
        /// segment separator, rebuilt by RefreshVoiceDisplayTranscript. HasTranscript, error
        /// dialogs and the paused-stop path read it.
        /// </summary>
        private string _partialTranscript = string.Empty;
        /// <summary>
        /// Segments already completed by a pause, a finish or a microphone switch, joined with
        /// VoiceTranscriptHighlight.SegmentSeparator.
        /// </summary>
        private string _committedTranscript = string.Empty;
        /// <summary>
        /// The latest partial text of the live listening session. Each update replaces it rather
        /// than appending to it.
        /// </summary>
        private string _currentSegmentTranscript = string.Empty;
        /// <summary>
        /// Handle of the window that was active at start. Zero, or a handle that IsWindow rejects,
        /// means there is no paste target, so Replace falls back to the clipboard.
        /// </summary>
        private IntPtr _targetWindow;
        private AutoRewriteContext? _autoContext;
        private float _audioLevel;
        /// <summary>
        /// Start of the current recording span, or null while no span is running. Together with the
        /// accumulated duration it gives the elapsed time.
        /// </summary>
        private DateTimeOffset? _recordingStartedAt;
        /// <summary>
        /// Sum of finished recording spans, so elapsed time keeps counting across pauses and
        /// microphone restarts.
        /// </summary>
        private TimeSpan _accumulatedRecordingDuration = TimeSpan.Zero;
        /// <summary>
        /// Phase flags. SetVoicePhase always writes all of them together, and reconnecting also
        /// implies recording.
        /// </summary>
        private bool _isRecording;
        private bool _isReconnecting;
        private bool _isPausing;
        private bool _isPaused;
        private bool _isFinalizing;
        private bool _isStarting;
        /// <summary>
        /// Set when a dialog is showing a voice error. StartVoiceRewriteAsync then re-presents that
        /// window instead of starting a new session.
        /// </summary>
        private bool _hasErrorWindow;
        /// <summary>
        /// Raised only while the service closes a window itself, so the Closed handlers skip
        /// cancelling capture and applying the result.
        /// </summary>
        private bool _suppressDialogClosed;
        private bool _suppressHudClosed;
        /// <summary>
        /// True while a dialog result is being delivered, so a Closed event during delivery does
        /// not start a second apply.
        /// </summary>
        private bool _isApplyingDialogResult;
        /// <summary>
        /// Incremented for each rewrite request and on invalidation. A result is used only if the
        /// counter still matches the value taken when its request began.
        /// </summary>
        private int _generationRequestId;

        public VoiceRewriteService(
            IVoiceTranscriptionService transcriptionService,
            ITextRewriteService textRewriteService,
            IAuthenticationService authService,
            ISettingsService settingsService,
            IApiService apiService,
            IPromptService promptService,
            IClipboardService clipboardService,
            NotifyIconService notifyIconService,
            IMemoryLearningService memoryLearningService,
            IAutoContextService autoContextService)
        {
            _transcriptionService = transcriptionService;
            _textRewriteService = textRewriteService;
            _authService = authService;
            _settingsService = settingsService;
            _apiService = apiService;
            _promptService = promptService;
            _clipboardService = clipboardService;
            _notifyIconService = notifyIconService;
            _memoryLearningService = memoryLearningService;
            _autoContextService = autoContextService;

            // Handlers are attached once for the service's lifetime and act on whatever session
            // the shared fields currently describe.
            _transcriptionService.ListeningStarted += OnListeningStarted;
            _transcriptionService.PartialTranscriptUpdated += OnPartialTranscriptUpdated;
            _transcriptionService.AudioLevelUpdated += OnAudioLevelUpdated;
            _transcriptionService.ConnectionStateChanged += OnConnectionStateChanged;
            _transcriptionService.Paused += OnPaused;
            _transcriptionService.Finished += OnFinished;
            _transcriptionService.Failed += OnFailed;
            _transcriptionService.Canceled += OnCanceled;
        }

        /// <summary>
        /// True in every phase except idle. The no-argument SetVoicePhase call is what returns it
        /// to false.
        /// </summary>
        public bool IsVoiceCaptureActive
        {
            get
            {
                lock (_stateLock)
                {
                    return _isStarting || _isRecording || _isReconnecting || _isPausing || _isPaused || _isFinalizing;
                }
            }
        }

        public bool IsRecording
        {
            get
            {
                lock (_stateLock)
                {
                    return _isRecording;
                }
            }
        }

        public bool IsPaused
        {
            get
            {
                lock (_stateLock)
                {
                    return _isPaused;
                }
            }
        }

        public bool IsFinalizing
        {
            get
            {
                lock (_stateLock)
                {
                    return _isFinalizing;
                }
            }
        }

        /// <summary>
        /// Checks the combined display text, so segments committed before a pause count even when
        /// the live segment is empty.
        /// </summary>
        public bool HasTranscript
        {
            get
            {
                lock (_stateLock)
                {
                    return !string.IsNullOrWhiteSpace(_partialTranscript);
                }
            }
        }

        /// <summary>
        /// Acts as a toggle for the hotkey. A second call stops a running recording, brings a
        /// paused or error window back, and is ignored while finalizing. Only from idle does it
        /// authenticate, resolve the style and start a new session.
        /// </summary>
        public async Task StartVoiceRewriteAsync(string writingStyle, IntPtr targetWindow)
        {
            if (IsRecording)
            {
                StopVoiceRecording();
                return;
            }

            if (IsPaused || _hasErrorWindow)
            {
                PresentVoiceWindow();
                return;
            }

            // The stop request is already in flight and OnFinished will deliver the result, so a
            // new session must not start now.
            if (IsFinalizing)
            {
                return;
            }

            if (_textRewriteService.IsProcessing)
            {
                ShowNotification("Finish the current rewrite first.", "Quavimex is busy");
                return;
            }

            if (!await _authService.IsAuthenticatedAsync())
            {
                ShowNotification("Please sign in to use voice rewrite.", "Not Authenticated");
                await _authService.InitiateLoginAsync("login");
                return;
            }

            var authToken = await _authService.GetAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(authToken))
            {
                ShowNotification("Your Quavimex session token is missing. Please sign in again.", "Authentication Error");
                await _authService.InitiateLoginAsync("login");
                return;
            }

            // The preferred microphone must be set before StartListeningAsync so the new session
            // opens the saved device.
            var settings = await _settingsService.GetSettingsAsync();
            _transcriptionService.PreferredAudioInputDeviceId = settings.SelectedAudioInputDeviceId;
            var rewriteOption = await ResolveRewriteOptionAsync(writingStyle, settings);
            // A missing style only blocks rewrite mode. Transcript-only mode continues with a null
            // target.
            if (rewriteOption == null && settings.VoiceResultMode == VoiceResultMode.Rewrite)
            {
                ShowNotification("No styles or workflows are available. Please refresh your styles or sign in again.", "Style Error");
                return;
            }

            // Source context is captured once from the target window at start. VoiceSourceContext
            // later reuses its auto context for every API call of this session.
            var sourceContext = await _autoContextService.EnrichAsync(
                RewriteSourceContext.FromWindow(targetWindow),
                targetWindow);

            // _isStarting is set in the same locked block as the session data, so
            // IsVoiceCaptureActive reports true before listening actually begins.
            lock (_stateLock)
            {
                _authToken = authToken;
                _rewriteSelectionKey = rewriteOption?.SelectionKey ?? string.Empty;
                _rewriteTarget = rewriteOption?.ToTarget();
                _voiceResultMode = settings.VoiceResultMode;
                _targetWindow = targetWindow;
                _autoContext = sourceContext.AutoContext;
                _finalTranscript = string.Empty;
                _isStarting = true;
            }

            // Invalidating first means a rewrite still running from an earlier session is ignored
            // when it returns. The old dialog is closed before the HUD takes over in the Preparing
            // state.
            InvalidateVoiceGenerationRequests();
            ResetVoiceCaptureProgress();
            ResetVoiceAudioState(clearElapsed: true);
            CloseVoiceDialog();
            EnsureVoiceHud();
            UpdateVoiceDialog(TextImprovementDialogVoiceState.Preparing);

            // OnListeningStarted later moves the phase to Recording. A start failure turns into an
            // error dialog instead of an exception.
            await StartListeningOrPresentErrorAsync(authToken);
        }

        /// <summary>
        /// Stops capture and leads to the final transcript, either directly when paused or through
        /// the service's Finished event.
        /// </summary>
        public void StopVoiceRecording()
        {
            // A paused session has no live stream to stop, so the already committed text is
            // finalized at once.
            if (IsPaused)
            {
                _ = FinishVoiceTranscriptAsync(GetPartialTranscript());
                return;
            }

            lock (_stateLock)
            {
                if (!_isRecording && !_isReconnecting)
                {
                    return;
                }
            }

            // The elapsed span is committed before the finalizing phase so the clock freezes at
            // stop time. StopListening then runs on the thread pool, and OnFinished supplies the
            // last segment.
            CommitVoiceElapsedSegment();
            SetVoicePhase(finalizing: true);
            StopPreviewTimer();
            UpdateVoiceDialog(TextImprovementDialogVoiceState.Transcribing);
            RunTranscriptionCommand(() => _transcriptionService.StopListening());
        }

        /// <summary>
        /// Pausing is refused while reconnecting. OnPaused later commits the paused segment's text
        /// and sets the Paused phase.
        /// </summary>
        public void PauseVoiceRecording()
        {
            lock (_stateLock)
            {
                if (!_isRecording || _isReconnecting)
                {
                    return;
                }
            }

            CommitVoiceElapsedSegment();
            SetVoicePhase(pausing: true);
            // Clears only the running span start. The accumulated duration is kept so the elapsed
            // time continues after resume.
            ResetVoiceAudioState(clearElapsed: false);
            StopPreviewTimer();
            UpdateVoiceDialog(TextImprovementDialogVoiceState.Pausing);
            RunTranscriptionCommand(() => _transcriptionService.PauseListening());
        }

        /// <summary>
        /// Resumes into a new segment with the stored token. Committed text stays and new partials
        /// are appended after the separator.
        /// </summary>
        public async Task ResumeVoiceRecordingAsync()
        {
            string? authToken;
            lock (_stateLock)
            {
                if (!_isPaused)
                {
                    return;
                }

                authToken = _authToken;
                // The segment text was already committed by OnPaused, so clearing it here keeps it
                // from being shown twice.
                _currentSegmentTranscript = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(authToken))
            {
                PresentVoiceError("Authentication Error", "Your Quavimex session token is missing. Please sign in again.");
                return;
            }

            RefreshVoiceDisplayTranscript();
            SetVoicePhase(starting: true);
            ResetVoiceAudioState(clearElapsed: false);
            UpdateVoiceDialog(TextImprovementDialogVoiceState.Preparing);
            await StartListeningOrPresentErrorAsync(authToken);
        }

        /// <summary>
        /// Discards all collected text and time and starts a fresh session with the same token,
        /// target and output mode.
        /// </summary>
        public async Task RecordVoiceAgainAsync()
        {
            string? authToken;
            lock (_stateLock)
            {
                authToken = _authToken;
            }

            if (string.IsNullOrWhiteSpace(authToken))
            {
                PresentVoiceError("Authentication Error", "Your Quavimex session token is missing. Please sign in again.");
                return;
            }

            // The cancel is awaited before restarting so the old session does not overlap the new
            // one.
            if (IsVoiceCaptureActive)
            {
                await Task.Run(() => _transcriptionService.CancelListening());
            }

            StopPreviewTimer();
            SetVoicePhase();
            ResetVoiceCaptureProgress();
            ResetVoiceAudioState(clearElapsed: true);
            _hasErrorWindow = false;
            _finalTranscript = string.Empty;
            CloseVoiceDialog();
            EnsureVoiceHud();
            UpdateVoiceDialog(TextImprovementDialogVoiceState.Preparing);
            await StartListeningOrPresentErrorAsync(authToken);
        }

        /// <summary>
        /// Cancels an active session through the service, which is told to close the dialog. With
        /// nothing active there is no session to cancel, so state and windows are reset here
        /// directly.
        /// </summary>
        public void CancelVoiceRecording()
        {
            if (IsVoiceCaptureActive)
            {
                RunTranscriptionCommand(() => _transcriptionService.CancelListening(closeDialog: true));
                return;
            }

            ResetVoiceRecordingState(closeDialog: true);
        }

        /// <summary>
        /// During capture the HUD is the visible window; afterwards the result dialog is.
        /// </summary>
        public void PresentVoiceWindow()
        {
            InvokeOnUi(() =>
            {
                if (IsVoiceCaptureActive)
                {
                    _voiceHud?.Present();
                    return;
                }

                _voiceDialog?.Present();
            });
        }

        private void OnListeningStarted(object? sender, EventArgs e)
        {
            lock (_stateLock)
            {
                // The start time is only set when none is running, so a repeated notification does
                // not restart the current span.
                _recordingStartedAt ??= DateTimeOffset.UtcNow;
            }
            SetVoicePhase(recording: true);
            StartPreviewTimer();
            UpdateVoiceDialog(TextImprovementDialogVoiceState.Recording);
        }

        /// <summary>
        /// Each partial replaces the live segment, and the display text is then rebuilt from the
        /// committed and live parts.
        /// </summary>
        private void OnPartialTranscriptUpdated(object? sender, VoiceTranscriptionTextEventArgs e)
        {
            lock (_stateLock)
            {
                _currentSegmentTranscript = e.Transcript;
            }

            RefreshVoiceDisplayTranscript();
            UpdateVoiceDialog(CurrentDialogState());
        }

        /// <summary>
        /// The level is pushed at once in addition to the preview timer's refresh, so the meter
        /// follows the audio closely.
        /// </summary>
        private void OnAudioLevelUpdated(object? sender, VoiceTranscriptionAudioLevelEventArgs e)
        {
            lock (_stateLock)
            {
                _audioLevel = e.Level;
            }

            UpdateVoiceDialog(CurrentDialogState());
        }

        /// <summary>
        /// Any state other than Reconnecting returns to plain recording, and the dialog state is
        /// recomputed from the flags.
        /// </summary>
        private void OnConnectionStateChanged(object? sender, VoiceTranscriptionConnectionStateEventArgs e)
        {
            if (e.State == VoiceTranscriptionConnectionState.Reconnecting)
            {
                SetVoicePhase(recording: true, reconnecting: true);
                UpdateVoiceDialog(TextImprovementDialogVoiceState.Reconnecting);
            }
            else
            {
                SetVoicePhase(recording: true);
                UpdateVoiceDialog(CurrentDialogState());
            }
        }

        /// <summary>
        /// The live segment is cleared before the paused segment's final text is committed,
        /// otherwise the display would contain it twice.
        /// </summary>
        private void OnPaused(object? sender, VoiceTranscriptionTextEventArgs e)
        {
            lock (_stateLock)
            {
                _currentSegmentTranscript = string.Empty;
            }

            CommitVoiceSegment(e.Transcript);
            SetVoicePhase(paused: true);
            ResetVoiceAudioState(clearElapsed: false);
            RefreshVoiceDisplayTranscript();
            StopPreviewTimer();
            UpdateVoiceDialog(TextImprovementDialogVoiceState.Paused);
        }

        /// <summary>
        /// After the last segment is committed, the display text holds the full session transcript,
        /// and that is what gets finalized.
        /// </summary>
        private void OnFinished(object? sender, VoiceTranscriptionTextEventArgs e)
        {
            lock (_stateLock)
            {
                _currentSegmentTranscript = string.Empty;
            }

            CommitVoiceSegment(e.Transcript);
            var finalTranscript = GetPartialTranscript();
            _ = FinishVoiceTranscriptAsync(finalTranscript);
        }

        /// <summary>
        /// The transcript is read before the phase is reset, and progress is not cleared, so the
        /// error dialog can show what had been heard.
        /// </summary>
        private void OnFailed(object? sender, VoiceTranscriptionFailedEventArgs e)
        {
            AppLogger.Error($"Voice dictation failed: {e.Kind}", "Voice");
            var transcript = GetPartialTranscript();
            SetVoicePhase();
            ResetVoiceAudioState(clearElapsed: true);
            StopPreviewTimer();
            InvokeOnUi(() =>
            {
                CloseVoiceHud();
                EnsureVoiceDialog(beginVoiceCapture: true);
                _voiceDialog?.ShowVoiceError(e.Title, e.Message, transcript);
                // Marks the error window so the next StartVoiceRewriteAsync call re-presents it
                // rather than starting over.
                _hasErrorWindow = _voiceDialog != null;
            });
        }

        private void OnCanceled(object? sender, EventArgs e)
        {
            ResetVoiceRecordingState(closeDialog: true);
        }

        /// <summary>
        /// Turns the collected text into a result. For example, "  hello  " becomes "hello". A
        /// blank transcript produces a "No Speech Detected" error instead.
        /// </summary>
        private async Task FinishVoiceTranscriptAsync(string transcript)
        {
            var normalizedTranscript = transcript.Trim();
            if (string.IsNullOrWhiteSpace(normalizedTranscript))
            {
                PresentVoiceError("No Speech Detected", "Quavimex did not detect any spoken text. Please try again.");
                return;
            }

            RewriteTarget? rewriteTarget;
            VoiceResultMode resultMode;
            lock (_stateLock)
            {
                rewriteTarget = _rewriteTarget;
                resultMode = _voiceResultMode;
                // Stored so that later style or output-mode changes in the dialog can regenerate
                // from the same text.
                _finalTranscript = normalizedTranscript;
            }

            // The phase goes back to idle before the result is shown. This makes
            // IsVoiceCaptureActive false, which the dialog's Closed handler and mode changes rely
            // on.
            SetVoicePhase();
            ResetVoiceAudioState(clearElapsed: true);
            StopPreviewTimer();

            if (resultMode == VoiceResultMode.TranscriptOnly)
            {
                ShowTranscriptOnlyResult(normalizedTranscript);
                return;
            }

            if (rewriteTarget == null)
            {
                PresentVoiceError("Style Error", "No style or workflow is selected. Please choose one and try again.");
                return;
            }

            await GenerateAndShowVoiceCandidateAsync(normalizedTranscript, rewriteTarget);
        }

        /// <summary>
        /// Invalidating the counter makes any rewrite still in flight discard its result. The
        /// candidate is the transcript itself.
        /// </summary>
        private void ShowTranscriptOnlyResult(string transcript)
        {
            InvalidateVoiceGenerationRequests();
            _notifyIconService.StopProcessingAnimation();
            InvokeOnUi(() =>
            {
                CloseVoiceHud();
                EnsureVoiceDialog();
                _voiceDialog?.CompleteVoiceCaptureAndShowResult(
                    transcript,
                    new TextImprovementCandidate(transcript));
            });
        }

        /// <summary>
        /// Takes a new request id before generating. For example, the counter at 3 gives this call
        /// id 4. If a mode change starts another request with id 5 meanwhile, this call sees 4 ≠ 5
        /// and drops its result and errors.
        /// </summary>
        private async Task GenerateAndShowVoiceCandidateAsync(string transcript, RewriteTarget rewriteTarget)
        {
            var generationRequestId = NextVoiceGenerationRequestId();
            InvokeOnUi(() =>
            {
                CloseVoiceHud();
                EnsureVoiceDialog();
                _voiceDialog?.CompleteVoiceCaptureAndStartGenerating(transcript);
            });

            _notifyIconService.StartProcessingAnimation();
            try
            {
                var candidate = await GenerateVoiceCandidateAsync(transcript, rewriteTarget);
                if (!IsCurrentVoiceGenerationRequest(generationRequestId))
                {
                    return;
                }
                InvokeOnUi(() =>
                {
                    // The user may have closed the dialog while the API call was running, so there
                    // is nothing to update.
                    if (_voiceDialog == null || _voiceDialog.IsClosed)
                    {
                        return;
                    }

                    if (candidate == null || string.IsNullOrWhiteSpace(candidate.DisplayText))
                    {
                        _voiceDialog.ShowGenerationError(
                            "Could not generate a result",
                            "Quavimex could not generate an improved version of the transcript.");
                        return;
                    }

                    _voiceDialog.SetGeneratedCandidate(candidate);
                });
            }
            catch (Exception ex)
            {
                // An error from a superseded request is dropped just like its result.
                if (!IsCurrentVoiceGenerationRequest(generationRequestId))
                {
                    return;
                }
                InvokeOnUi(() => _voiceDialog?.ShowGenerationError(
                    "Could not generate a result",
                    ex.Message));
            }
            finally
            {
                // Only the newest request stops the tray animation, so an older request finishing
                // late does not end a newer one's animation.
                if (IsCurrentVoiceGenerationRequest(generationRequestId))
                {
                    _notifyIconService.StopProcessingAnimation();
                }
            }
        }

        /// <summary>
        /// Reuses an open dialog or builds and wires a new one. beginVoiceCapture switches it into
        /// its capture layout, which error paths use.
        /// </summary>
        private void EnsureVoiceDialog(bool beginVoiceCapture = false)
        {
            InvokeOnUi(() =>
            {
                if (_voiceDialog != null && !_voiceDialog.IsClosed)
                {
                    if (beginVoiceCapture)
                    {
                        _voiceDialog.BeginVoiceCapture();
                    }
                    _voiceDialog.Present();
                    return;
                }

                // The dialog lists every rewrite option, and the remembered selection key marks
                // the preselected one.
                var prompts = _promptService.GetAllRewriteOptions()
                    .Select(option => new TextImprovementPromptOption(option))
                    .ToList();
                // The paste target counts only while the stored handle still identifies a window.
                var hasTargetWindow = _targetWindow != IntPtr.Zero && IsWindow(_targetWindow);

                VoiceResultMode voiceResultMode;
                lock (_stateLock)
                {
                    voiceResultMode = _voiceResultMode;
                }
                var audioInputDevices = _transcriptionService.GetAudioInputDevices();
                var selectedAudioInputDeviceId = _transcriptionService.PreferredAudioInputDeviceId;

                // RegenerateVoiceResultAsync is the callback used when the user picks another
                // style in the dialog.
                _voiceDialog = new TextImprovementDialog(
                    string.Empty,
                    prompts,
                    _rewriteSelectionKey,
                    RegenerateVoiceResultAsync,
                    TextRewriteService.CreateVoiceRewriteDialogOptions(hasTargetWindow));
                _voiceDialog.ConfigureRewriteTracking(
                    FetchVoiceRewriteVariantAsync,
                    RecordVoiceCandidateFeedbackAsync);
                _voiceDialog.ConfigureVoiceOptions(
                    voiceResultMode,
                    audioInputDevices,
                    selectedAudioInputDeviceId);
                // Dialog buttons route to the same service methods as the HUD buttons, so both
                // windows control one session.
                _voiceDialog.VoiceStopRequested += (_, _) => StopVoiceRecording();
                _voiceDialog.VoicePauseRequested += (_, _) => PauseVoiceRecording();
                _voiceDialog.VoiceResumeRequested += (_, _) => _ = ResumeVoiceRecordingAsync();
                _voiceDialog.VoiceRecordAgainRequested += (_, _) => _ = RecordVoiceAgainAsync();
                _voiceDialog.VoiceCancelRequested += (_, _) => CancelVoiceRecording();
                _voiceDialog.VoiceResultModeChanged += (_, e) =>
                    _ = HandleVoiceResultModeChangedAsync(e.Mode);
                _voiceDialog.VoiceAudioInputDeviceChanged += (_, e) =>
                    _ = HandleVoiceAudioInputDeviceChangedAsync(e.DeviceId);
                _voiceDialog.Closed += OnVoiceDialogClosed;
                if (beginVoiceCapture)
                {
                    _voiceDialog.BeginVoiceCapture();
                }
                _voiceDialog.Present();
            });
        }

        /// <summary>
        /// The HUD is only ever replaced once it is closed. Its buttons map onto the same session
        /// commands as the dialog.
        /// </summary>
        private void EnsureVoiceHud()
        {
            InvokeOnUi(() =>
            {
                if (_voiceHud != null && !_voiceHud.IsClosed)
                {
                    _voiceHud.Present();
                    return;
                }

                _voiceHud = new VoiceDictationHud();
                _voiceHud.StopRequested += (_, _) => StopVoiceRecording();
                _voiceHud.PauseRequested += (_, _) => PauseVoiceRecording();
                _voiceHud.ResumeRequested += (_, _) => _ = ResumeVoiceRecordingAsync();
                _voiceHud.RecordAgainRequested += (_, _) => _ = RecordVoiceAgainAsync();
                _voiceHud.CancelRequested += (_, _) => CancelVoiceRecording();
                _voiceHud.Closed += OnVoiceHudClosed;
                _voiceHud.Present();
            });
        }

        /// <summary>
        /// A HUD closed by the service itself just clears the reference. A HUD closed by the user
        /// during capture cancels the session and closes the dialog.
        /// </summary>
        private void OnVoiceHudClosed(object? sender, EventArgs e)
        {
            if (sender is not VoiceDictationHud hud)
            {
                return;
            }

            hud.Closed -= OnVoiceHudClosed;
            if (_suppressHudClosed)
            {
                _voiceHud = null;
                return;
            }

            _voiceHud = null;
            if (IsVoiceCaptureActive)
            {
                RunTranscriptionCommand(() => _transcriptionService.CancelListening(closeDialog: true));
            }
        }

        /// <summary>
        /// Handles three cases. A service-initiated close only clears references. A user close
        /// during capture cancels the session. A close after capture delivers the dialog's chosen
        /// result.
        /// </summary>
        private void OnVoiceDialogClosed(object? sender, EventArgs e)
        {
            if (sender is not TextImprovementDialog dialog)
            {
                return;
            }

            dialog.Closed -= OnVoiceDialogClosed;
            if (_suppressDialogClosed)
            {
                _voiceDialog = null;
                _hasErrorWindow = false;
                return;
            }

            if (IsVoiceCaptureActive)
            {
                RunTranscriptionCommand(() => _transcriptionService.CancelListening(closeDialog: true));
                _voiceDialog = null;
                _hasErrorWindow = false;
                return;
            }

            _voiceDialog = null;
            _hasErrorWindow = false;
            // Skips delivery if a result is already being applied.
            if (!_isApplyingDialogResult)
            {
                _ = ApplyVoiceDialogResultAsync(dialog);
            }
        }

        /// <summary>
        /// Remembers and saves the new output mode, then re-renders the already finished transcript
        /// in that mode. While capturing, only the setting changes.
        /// </summary>
        private async Task HandleVoiceResultModeChangedAsync(VoiceResultMode mode)
        {
            string transcript;
            RewriteTarget? rewriteTarget;
            lock (_stateLock)
            {
                _voiceResultMode = mode;
                transcript = _finalTranscript;
                rewriteTarget = _rewriteTarget;
            }

            // The mode is saved before any regeneration, and save errors only produce a
            // notification.
            await SaveVoiceSettingAsync(settings => settings.VoiceResultMode = mode,
                "Could not save voice output mode");

            if (IsVoiceCaptureActive || string.IsNullOrWhiteSpace(transcript))
            {
                return;
            }

            if (mode == VoiceResultMode.TranscriptOnly)
            {
                ShowTranscriptOnlyResult(transcript);
                return;
            }

            if (rewriteTarget == null)
            {
                InvokeOnUi(() => _voiceDialog?.ShowGenerationError(
                    "No style selected",
                    "Choose a style or workflow before rewriting the transcript."));
                return;
            }

            await GenerateAndShowVoiceCandidateAsync(transcript, rewriteTarget);
        }

        private async Task HandleVoiceAudioInputDeviceChangedAsync(string? deviceId)
        {
            // A blank device id is stored as null, both on the transcription service and in
            // settings.
            var normalizedDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
            _transcriptionService.PreferredAudioInputDeviceId = normalizedDeviceId;
            await SaveVoiceSettingAsync(
                settings => settings.SelectedAudioInputDeviceId = normalizedDeviceId,
                "Could not save microphone selection");
            // A live recording is restarted so the newly selected microphone takes effect.
            // Otherwise the change applies at the next start.
            await RestartVoiceCaptureForAudioInputChangeAsync();
        }

        /// <summary>
        /// Reads, modifies and saves the whole settings object. Failures become a notification
        /// instead of an exception, so callers always continue.
        /// </summary>
        private async Task SaveVoiceSettingAsync(Action<AppSettings> updateSettings, string errorMessage)
        {
            try
            {
                var settings = await _settingsService.GetSettingsAsync();
                updateSettings(settings);
                await _settingsService.SaveSettingsAsync(settings);
            }
            catch (Exception ex)
            {
                ShowNotification(errorMessage + ": " + ex.Message, "Settings Error");
            }
        }

        /// <summary>
        /// Restarts a live session on the new device without losing text or time.
        /// </summary>
        private async Task RestartVoiceCaptureForAudioInputChangeAsync()
        {
            string? authToken;
            string partialTranscript;
            lock (_stateLock)
            {
                // Only a live recording is restarted. Pausing, paused and finalizing sessions are
                // left alone.
                if (!(_isRecording || _isReconnecting) || _isPausing || _isFinalizing)
                {
                    return;
                }

                authToken = _authToken;
                partialTranscript = _currentSegmentTranscript;
                _currentSegmentTranscript = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(authToken))
            {
                return;
            }

            // The running span and the live partial are committed as a finished segment before
            // cancelling, because the cancelled session will not deliver them.
            CommitVoiceElapsedSegment();
            CommitVoiceSegment(partialTranscript);
            await Task.Run(() => _transcriptionService.CancelListening());
            SetVoicePhase(starting: true);
            ResetVoiceAudioState(clearElapsed: false);
            UpdateVoiceDialog(TextImprovementDialogVoiceState.Preparing);

            await StartListeningOrPresentErrorAsync(authToken);
        }

        /// <summary>
        /// Any start failure, including authentication or device errors, is shown in the voice
        /// error dialog.
        /// </summary>
        private async Task StartListeningOrPresentErrorAsync(string authToken)
        {
            try
            {
                await _transcriptionService.StartListeningAsync(authToken);
            }
            catch (Exception ex)
            {
                PresentVoiceError("Voice Transcription Failed", ex.Message);
            }
        }

        /// <summary>
        /// Values are copied under the lock and posted to the UI thread without waiting, so event
        /// callbacks do not block on rendering.
        /// </summary>
        private void UpdateVoiceDialog(TextImprovementDialogVoiceState state)
        {
            string transcript;
            float audioLevel;
            TimeSpan elapsed;
            VoiceTranscriptHighlight? highlight;
            lock (_stateLock)
            {
                transcript = _partialTranscript;
                audioLevel = _audioLevel;
                elapsed = CurrentVoiceElapsedTime();
                highlight = LiveTranscriptHighlight(state);
            }

            PostToUi(() =>
            {
                _voiceHud?.UpdateVoiceCaptureState(state, transcript, audioLevel, elapsed, highlight);
                _voiceDialog?.UpdateVoiceCaptureState(state, transcript, audioLevel, elapsed, highlight);
            });
        }

        /// <summary>
        /// Highlighting of the live segment is used only while recording or reconnecting. Other
        /// states get null. It reads shared fields, so callers hold _stateLock.
        /// </summary>
        private VoiceTranscriptHighlight? LiveTranscriptHighlight(TextImprovementDialogVoiceState state)
        {
            var shouldDisplayHighlight = state is TextImprovementDialogVoiceState.Recording
                or TextImprovementDialogVoiceState.Reconnecting;
            return shouldDisplayHighlight
                ? VoiceTranscriptHighlight.ForLiveTranscript(_committedTranscript, _currentSegmentTranscript)
                : null;
        }

        /// <summary>
        /// Resets phase, audio and timer but keeps the transcript, so the error dialog shows what
        /// was captured so far.
        /// </summary>
        private void PresentVoiceError(string title, string message)
        {
            AppLogger.Error($"Voice error presented: {title}", "Voice");
            SetVoicePhase();
            ResetVoiceAudioState(clearElapsed: true);
            StopPreviewTimer();
            InvokeOnUi(() =>
            {
                CloseVoiceHud();
                EnsureVoiceDialog(beginVoiceCapture: true);
                _voiceDialog?.ShowVoiceError(title, message, GetPartialTranscript());
                _hasErrorWindow = _voiceDialog != null;
            });
        }

        /// <summary>
        /// The suppress flag is set around CloseFromService so that a Closed event raised during it
        /// takes the suppressed path and does not cancel capture or apply a result.
        /// </summary>
        private void CloseVoiceDialog()
        {
            StopPreviewTimer();
            InvokeOnUi(() =>
            {
                if (_voiceDialog == null)
                {
                    return;
                }

                _suppressDialogClosed = true;
                _voiceDialog.CloseFromService();
                _suppressDialogClosed = false;
                _voiceDialog = null;
                _hasErrorWindow = false;
            });
        }

        /// <summary>
        /// Same suppression pattern as CloseVoiceDialog, for the HUD.
        /// </summary>
        private void CloseVoiceHud()
        {
            InvokeOnUi(() =>
            {
                if (_voiceHud == null)
                {
                    return;
                }

                _suppressHudClosed = true;
                _voiceHud.CloseFromService();
                _suppressHudClosed = false;
                _voiceHud = null;
            });
        }

        /// <summary>
        /// Returns everything to idle: phase, transcript pieces, audio level, elapsed time and
        /// final transcript. Windows close only when asked.
        /// </summary>
        private void ResetVoiceRecordingState(bool closeDialog)
        {
            SetVoicePhase();
            ResetVoiceCaptureProgress();
            ResetVoiceAudioState(clearElapsed: true);
            StopPreviewTimer();
            _finalTranscript = string.Empty;

            if (closeDialog)
            {
                CloseVoiceHud();
                CloseVoiceDialog();
            }
        }

        /// <summary>
        /// Called by the dialog with a newly chosen style. It switches to rewrite mode and
        /// remembers the style for later windows. A blank final transcript or a superseded request
        /// yields null.
        /// </summary>
        private async Task<TextImprovementCandidate?> RegenerateVoiceResultAsync(RewriteTarget target)
        {
            string transcript;
            lock (_stateLock)
            {
                _rewriteTarget = target;
                _rewriteSelectionKey = target.SelectionKey;
                _voiceResultMode = VoiceResultMode.Rewrite;
                transcript = _finalTranscript;
            }

            if (string.IsNullOrWhiteSpace(transcript))
            {
                return null;
            }

            var generationRequestId = NextVoiceGenerationRequestId();
            var candidate = await GenerateVoiceCandidateAsync(transcript, target);
            return IsCurrentVoiceGenerationRequest(generationRequestId) ? candidate : null;
        }

        /// <summary>
        /// Rebuilt for each API call from the stored handle, with the auto context captured at
        /// session start attached.
        /// </summary>
        private RewriteSourceContext VoiceSourceContext()
        {
            IntPtr targetWindow;
            AutoRewriteContext? autoContext;
            lock (_stateLock)
            {
                targetWindow = _targetWindow;
                autoContext = _autoContext;
            }

            return RewriteSourceContext.FromWindow(targetWindow) with { AutoContext = autoContext };
        }

        /// <summary>
        /// Returns null for an empty rewrite. An ApiException is logged and rethrown as
        /// InvalidOperationException carrying the detailed message, which the callers' error
        /// display shows.
        /// </summary>
        private async Task<TextImprovementCandidate?> GenerateVoiceCandidateAsync(
            string transcript,
            RewriteTarget target)
        {
            try
            {
                var result = await _apiService.RewriteTextWithMetadataAsync(
                    RewriteInput.Plain(transcript),
                    target,
                    sourceContext: VoiceSourceContext());
                return string.IsNullOrWhiteSpace(result?.EnhancedText)
                    ? null
                    : new TextImprovementCandidate(
                        result.EnhancedText.Trim(),
                        null,
                        result.RewriteId,
                        result.OriginalText ?? transcript,
                        result.ResolvedTarget ?? target,
                        autoSelectedTargetTitle: result.AutoSelectedTargetTitle);
            }
            catch (ApiException apiEx)
            {
                AppLogger.Error($"Voice rewrite API error: {apiEx.GetDetailedMessage()}", "Voice");
                throw new InvalidOperationException(apiEx.GetDetailedMessage(), apiEx);
            }
        }

        /// <summary>
        /// Requests another variant of a rewrite. Candidates without a rewrite id or target, or
        /// with an auto target, report exhausted immediately.
        /// </summary>
        private async Task<TextImprovementVariantResult> FetchVoiceRewriteVariantAsync(
            TextImprovementCandidate candidate,
            IReadOnlyList<string> existingTexts)
        {
            if (string.IsNullOrWhiteSpace(candidate.RewriteId) ||
                candidate.RewriteTarget == null ||
                candidate.RewriteTarget.IsAuto)
            {
                return TextImprovementVariantResult.Exhausted();
            }

            string transcript;
            lock (_stateLock)
            {
                transcript = _finalTranscript;
            }
            // The candidate's own original text is preferred, with the session's final transcript
            // as the fallback.
            var originalText = !string.IsNullOrWhiteSpace(candidate.OriginalText)
                ? candidate.OriginalText
                : transcript;

            try
            {
                var alternative = await _apiService.FetchNextRewriteVariantAsync(
                    candidate.RewriteId,
                    originalText,
                    candidate.DisplayText,
                    candidate.RewriteTarget,
                    existingTexts,
                    sourceContext: VoiceSourceContext());
                return string.IsNullOrWhiteSpace(alternative?.Text)
                    ? TextImprovementVariantResult.Failed("No additional result was available.")
                    : TextImprovementVariantResult.Generated(new TextImprovementCandidate(
                        alternative.Text.Trim(),
                        rewriteId: candidate.RewriteId,
                        originalText: originalText,
                        rewriteTarget: candidate.RewriteTarget,
                        isVariant: true));
            }
            catch (ApiException ex)
            {
                return TextRewriteService.VariantFailure(ex);
            }
        }

        /// <summary>
        /// Feedback needs a rewrite id to attach to. Transcript-only candidates have none and are
        /// skipped.
        /// </summary>
        private async Task RecordVoiceCandidateFeedbackAsync(
            TextImprovementCandidate candidate,
            RewriteFeedbackEvent feedbackEvent,
            IReadOnlyDictionary<string, string> metadata)
        {
            if (string.IsNullOrWhiteSpace(candidate.RewriteId))
            {
                return;
            }

            await _apiService.RecordRewriteFeedbackAsync(candidate.RewriteId, feedbackEvent, metadata);
        }

        /// <summary>
        /// Builds ordinal-keyed metadata with the source and then copies in the dialog's selection
        /// metadata, or the primary selection's defaults when it is null. Copied keys overwrite, so
        /// a "source" entry there would replace the given source.
        /// </summary>
        private Task RecordVoiceCandidateFeedbackAsync(
            TextImprovementCandidate? candidate,
            RewriteFeedbackEvent feedbackEvent,
            string source,
            IReadOnlyDictionary<string, string>? resultMetadata = null)
        {
            if (candidate == null)
            {
                return Task.CompletedTask;
            }

            var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["source"] = source
            };
            foreach (var item in resultMetadata
                         ?? RewriteResultSelection.Primary.FeedbackMetadata())
            {
                metadata[item.Key] = item.Value;
            }
            return RecordVoiceCandidateFeedbackAsync(candidate, feedbackEvent, metadata);
        }

        /// <summary>
        /// Delivers the closed dialog's result. An empty text or a None or Cancel action records
        /// cancellation. Copy, and Replace without a target window, put the text on the clipboard.
        /// Replace with a target window pastes into it.
        /// </summary>
        private async Task ApplyVoiceDialogResultAsync(TextImprovementDialog dialog)
        {
            if (dialog.Action is TextImprovementDialogAction.None or TextImprovementDialogAction.Cancel ||
                string.IsNullOrWhiteSpace(dialog.ImprovedText))
            {
                await RecordVoiceCandidateFeedbackAsync(
                    dialog.CurrentCandidate,
                    RewriteFeedbackEvent.Cancelled,
                    "voice",
                    dialog.ResultSelectionMetadata);
                ResetVoiceCaptureProgress();
                return;
            }

            ClipboardData? clipboardBackup = null;
            // Stays true only on the paste path. The backup restores the user's clipboard after
            // the paste has used it.
            var restoreClipboard = true;
            try
            {
                _isApplyingDialogResult = true;
                var hasTargetWindow = _targetWindow != IntPtr.Zero && IsWindow(_targetWindow);
                switch (dialog.Action)
                {
                    case TextImprovementDialogAction.Copy:
                        await _clipboardService.SetContentAsync(new ClipboardReplacement(
                            dialog.ImprovedText,
                            dialog.ImprovedHtmlFragment));
                        await RecordVoiceCandidateFeedbackAsync(
                            dialog.CurrentCandidate,
                            RewriteFeedbackEvent.Copied,
                            "voice",
                            dialog.ResultSelectionMetadata);
                        restoreClipboard = false;
                        break;
                    case TextImprovementDialogAction.Replace:
                        if (!hasTargetWindow)
                        {
                            await _clipboardService.SetContentAsync(new ClipboardReplacement(
                                dialog.ImprovedText,
                                dialog.ImprovedHtmlFragment));
                            await RecordVoiceCandidateFeedbackAsync(
                                dialog.CurrentCandidate,
                                RewriteFeedbackEvent.Accepted,
                                "voice",
                                dialog.ResultSelectionMetadata);
                            restoreClipboard = false;
                        }
                        else
                        {
                            // Backs up the clipboard before the paste overwrites it, so the
                            // finally block can put the user's content back.
                            clipboardBackup = await _clipboardService.BackupAsync();
                            await _clipboardService.ReplaceSelectedContentAsync(
                                new ClipboardReplacement(dialog.ImprovedText, dialog.ImprovedHtmlFragment),
                                _targetWindow);
                            await RecordVoiceCandidateFeedbackAsync(
                                dialog.CurrentCandidate,
                                RewriteFeedbackEvent.Accepted,
                                "voice",
                                dialog.ResultSelectionMetadata);
                        }
                        break;
                }
                // Runs after delivery and only when no exception occurred in the switch.
                OfferVoiceMemoryLearningAfterDelivery(dialog);
            }
            catch (Exception ex)
            {
                ShowNotification($"An error occurred: {ex.Message}", "Voice Rewrite Error");
            }
            finally
            {
                // Restoring happens even after a failed paste, but only if a backup was taken.
                if (restoreClipboard && clipboardBackup != null)
                {
                    await _clipboardService.RestoreAsync(clipboardBackup);
                }
                _isApplyingDialogResult = false;
                ResetVoiceCaptureProgress();
            }
        }

        /// <summary>
        /// Offers the memory-learning review after the generated text has been delivered to the app
        /// the speaker was using, when the delivered text is a deliberate edit of the candidate.
        /// </summary>
        private void OfferVoiceMemoryLearningAfterDelivery(TextImprovementDialog dialog)
        {
            // Offered only when the delivered text differs from the generated candidate in a way
            // RewriteEditSummary treats as deliberate, and the candidate has a rewrite id. It is
            // not awaited.
            var candidate = dialog.CurrentCandidate;
            if (candidate == null ||
                string.IsNullOrWhiteSpace(candidate.RewriteId) ||
                !RewriteEditSummary.IsDeliberateEdit(candidate.DisplayText, dialog.ImprovedText))
            {
                return;
            }

            var sourceContext = VoiceSourceContext();
            _ = _memoryLearningService.OfferAfterDeliveryAsync(new MemoryCorrection(
                candidate.RewriteId,
                candidate.DisplayText,
                dialog.ImprovedText,
                sourceContext.AppId,
                sourceContext.ContextCategory,
                candidate.RewriteTarget?.MemoryTargetIdentifier));
        }

        /// <summary>
        /// Resolves the style in order: the auto style, a cached lookup, a lookup after refreshing
        /// prompts, and then a fallback. The fallback is the first prompt-kind option or otherwise
        /// the first option, and it is saved into settings. It returns null only when no options
        /// exist.
        /// </summary>
        private async Task<RewriteOption?> ResolveRewriteOptionAsync(string writingStyle, AppSettings settings)
        {
            if (RewriteOption.IsAutoWritingStyle(writingStyle))
            {
                return RewriteOption.Auto;
            }

            // Only the literal "workflow" style uses the saved workflow id; other styles look up
            // with null.
            var selectedWorkflowId = string.Equals(writingStyle, "workflow", StringComparison.Ordinal)
                ? settings.SelectedWorkflowId
                : null;
            var option = _promptService.GetSelectedRewriteOption(writingStyle, selectedWorkflowId);
            if (option != null)
            {
                return option;
            }

            await _promptService.RefreshPromptsAsync();
            option = _promptService.GetSelectedRewriteOption(writingStyle, selectedWorkflowId);
            if (option != null)
            {
                return option;
            }

            var rewriteOptions = _promptService.GetAllRewriteOptions();
            var fallbackOption = rewriteOptions
                .FirstOrDefault(option => option.Kind == RewriteOptionKind.Prompt)
                ?? rewriteOptions.FirstOrDefault();

            if (fallbackOption == null)
            {
                return null;
            }

            fallbackOption.ApplyTo(settings);
            await _settingsService.SaveSettingsAsync(settings);
            return fallbackOption;
        }

        /// <summary>
        /// Increments the counter and returns the new value, which becomes the id that result
        /// checks compare against.
        /// </summary>
        private int NextVoiceGenerationRequestId()
        {
            lock (_stateLock)
            {
                _generationRequestId++;
                return _generationRequestId;
            }
        }

        /// <summary>
        /// Increments without returning an id, so every outstanding request becomes stale.
        /// </summary>
        private void InvalidateVoiceGenerationRequests()
        {
            lock (_stateLock)
            {
                _generationRequestId++;
            }
        }

        private bool IsCurrentVoiceGenerationRequest(int requestId)
        {
            lock (_stateLock)
            {
                return _generationRequestId == requestId;
            }
        }

        /// <summary>
        /// All flags are written in one locked step, so readers never see a mix of two phases.
        /// Calling it with no arguments means idle. Reconnecting sets recording as well, which
        /// keeps IsRecording true during a reconnect.
        /// </summary>
        private void SetVoicePhase(
            bool starting = false,
            bool recording = false,
            bool reconnecting = false,
            bool pausing = false,
            bool paused = false,
            bool finalizing = false)
        {
            lock (_stateLock)
            {
                _isStarting = starting;
                _isRecording = recording || reconnecting;
                _isReconnecting = reconnecting;
                _isPausing = pausing;
                _isPaused = paused;
                _isFinalizing = finalizing;
            }
        }

        /// <summary>
        /// Clears the accumulated duration too, so callers starting fresh do not need
        /// ResetVoiceAudioState for the elapsed time.
        /// </summary>
        private void ResetVoiceCaptureProgress()
        {
            lock (_stateLock)
            {
                _partialTranscript = string.Empty;
                _committedTranscript = string.Empty;
                _currentSegmentTranscript = string.Empty;
                _accumulatedRecordingDuration = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// clearElapsed false keeps earlier spans for pause and restart paths. The span start is
        /// cleared in both cases.
        /// </summary>
        private void ResetVoiceAudioState(bool clearElapsed = true)
        {
            lock (_stateLock)
            {
                _audioLevel = 0f;
                _recordingStartedAt = null;
                if (clearElapsed)
                {
                    _accumulatedRecordingDuration = TimeSpan.Zero;
                }
            }
        }

        /// <summary>
        /// Moves the running span into the total. For example, 10 s accumulated plus a span started
        /// 4 s ago gives 14 s, with no running span afterwards.
        /// </summary>
        private void CommitVoiceElapsedSegment()
        {
            lock (_stateLock)
            {
                if (_recordingStartedAt.HasValue)
                {
                    _accumulatedRecordingDuration += DateTimeOffset.UtcNow - _recordingStartedAt.Value;
                    _recordingStartedAt = null;
                }
            }
        }

        /// <summary>
        /// Appends a trimmed segment. For example, committed "hello" plus " world " gives "hello",
        /// then the separator, then "world". A blank segment commits nothing and only refreshes the
        /// display text.
        /// </summary>
        private void CommitVoiceSegment(string transcript)
        {
            var normalizedTranscript = transcript.Trim();
            if (string.IsNullOrWhiteSpace(normalizedTranscript))
            {
                RefreshVoiceDisplayTranscript();
                return;
            }

            lock (_stateLock)
            {
                _committedTranscript = string.IsNullOrWhiteSpace(_committedTranscript)
                    ? normalizedTranscript
                    : $"{_committedTranscript}{VoiceTranscriptHighlight.SegmentSeparator}{normalizedTranscript}";
            }
            RefreshVoiceDisplayTranscript();
        }

        /// <summary>
        /// Joins the trimmed parts, skipping blanks. For example, an empty committed part and a
        /// live "hi" give "hi". Both present are joined with the separator.
        /// </summary>
        private void RefreshVoiceDisplayTranscript()
        {
            lock (_stateLock)
            {
                var committed = _committedTranscript.Trim();
                var current = _currentSegmentTranscript.Trim();
                _partialTranscript = string.IsNullOrWhiteSpace(committed)
                    ? current
                    : string.IsNullOrWhiteSpace(current)
                        ? committed
                        : $"{committed}{VoiceTranscriptHighlight.SegmentSeparator}{current}";
            }
        }

        /// <summary>
        /// Reads shared fields without locking. Its caller UpdateVoiceDialog already holds
        /// _stateLock.
        /// </summary>
        private TimeSpan CurrentVoiceElapsedTime()
        {
            var duration = _accumulatedRecordingDuration;
            if (_recordingStartedAt.HasValue)
            {
                duration += DateTimeOffset.UtcNow - _recordingStartedAt.Value;
            }

            return duration;
        }

        /// <summary>
        /// Precedence runs finalizing, pausing, paused, reconnecting, recording, and Preparing
        /// otherwise. A reconnect during finalizing therefore still shows Transcribing.
        /// </summary>
        private TextImprovementDialogVoiceState CurrentDialogState()
        {
            lock (_stateLock)
            {
                if (_isFinalizing)
                {
                    return TextImprovementDialogVoiceState.Transcribing;
                }

                if (_isPausing)
                {
                    return TextImprovementDialogVoiceState.Pausing;
                }

                if (_isPaused)
                {
                    return TextImprovementDialogVoiceState.Paused;
                }

                if (_isReconnecting)
                {
                    return TextImprovementDialogVoiceState.Reconnecting;
                }

                return _isRecording
                    ? TextImprovementDialogVoiceState.Recording
                    : TextImprovementDialogVoiceState.Preparing;
            }
        }

        private string GetPartialTranscript()
        {
            lock (_stateLock)
            {
                return _partialTranscript;
            }
        }

        /// <summary>
        /// Replaces any existing timer, then refreshes the windows every 200 ms (about five times a
        /// second) while recording.
        /// </summary>
        private void StartPreviewTimer()
        {
            InvokeOnUi(() =>
            {
                StopPreviewTimer();
                _previewTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(200)
                };
                _previewTimer.Tick += (_, _) =>
                    UpdateVoiceDialog(CurrentDialogState());
                _previewTimer.Start();
            });
        }

        private void StopPreviewTimer()
        {
            InvokeOnUi(() =>
            {
                if (_previewTimer is not { } timer)
                {
                    return;
                }

                timer.Stop();
                _previewTimer = null;
            });
        }

        /// <summary>
        /// Waits for the UI action to complete before returning, so the window fields it sets are
        /// in place afterwards.
        /// </summary>
        private static void InvokeOnUi(Action action)
        {
            App.RunOnUiThreadAsync(action).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Queues the action without waiting for it to run.
        /// </summary>
        private static void PostToUi(Action action)
        {
            App.PostToUi(action);
        }

        /// <summary>
        /// Runs a transcription command on the thread pool without awaiting it. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        private static void RunTranscriptionCommand(Action action)
        {
            _ = Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    AppLogger.Error($"Voice transcription command failed: {ex.Message}", "Voice");
                }
            });
        }


        /// <summary>
        /// Shows an info balloon through the tray icon with a 2500 ms timeout.
        /// </summary>
        private void ShowNotification(string message, string title)
        {
            InvokeOnUi(() =>
            {
                _notifyIconService.ShowBalloonNotification(
                    title,
                    message,
                    System.Windows.Forms.ToolTipIcon.Info,
                    2500);
            });
        }

        #region P/Invoke

        /// <summary>
        /// Reports whether a handle still identifies an existing window, used to check that the
        /// paste target has not gone away.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindow(IntPtr hWnd);

        #endregion
    }
}
