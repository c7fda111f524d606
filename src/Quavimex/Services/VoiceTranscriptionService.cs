/*
 * Captures microphone audio through WASAPI, turns each captured buffer into mono 16-bit PCM at 24
 * kHz, and streams it as base64 append events over a realtime transcription WebSocket. Per-item
 * transcript deltas and completions that come back are joined into one running text.
 * StartListeningAsync starts capture and opens the socket at the same time. Audio waits in a
 * bounded queue until the server confirms the session, and timers commit audio so transcripts
 * arrive while recording. Stop and pause commit the remaining audio, send a close event and wait,
 * for a limited time, for pending completions before raising Paused, Finished or Failed, while
 * cancel tears everything down at once. Mutable state sits under _stateLock, socket writes are
 * serialized by _sendLock, and _didComplete marks the terminal state, so each session raises at
 * most one outcome event; unexpected socket drops schedule reconnects while audio is still owed.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Quavimex.Models;
using Quavimex.Utilities;

namespace Quavimex.Services;

public class VoiceTranscriptionService : IVoiceTranscriptionService
{
    /// <summary>
    /// The rate that ResampleToPcm16 produces, and also the rate declared in the session update;
    /// the two must stay equal or the server will misread the audio.
    /// </summary>
    private const int TargetSampleRate = 24000;
    /// <summary>
    /// The max-duration timer calls StopListening this many seconds after capture starts, which
    /// ends the session with the Finish reason.
    /// </summary>
    private const double MaxRecordingDurationSeconds = 55.0;
    /// <summary>
    /// If no session.updated reply has arrived this long after start while still listening,
    /// FailIfRealtimeSessionDidNotStart ends the session.
    /// </summary>
    private const double ConnectionStartupTimeoutSeconds = 10.0;
    /// <summary>
    /// Repeating interval at which audio appended since the last commit is committed, so partial
    /// transcripts arrive during recording rather than only after stop.
    /// </summary>
    private const double PeriodicCommitIntervalSeconds = 1.4;
    /// <summary>
    /// After a stop, FinishStoppedRecordingWhenReady re-checks at this interval whether all
    /// expected transcripts have arrived.
    /// </summary>
    private const double FinalizationDelaySeconds = 2.0;
    /// <summary>
    /// Cap measured from _finalizationStartedAt; with checks every 2 s, the check near the 10 s
    /// mark completes with whatever transcript exists even if commits are still unanswered.
    /// </summary>
    private const double MaxFinalizationWaitSeconds = 10.0;
    /// <summary>
    /// Counted in UTF-8 bytes of the base64 strings, which is one byte per character. At 24 kHz
    /// mono 16-bit, one second is 48,000 PCM bytes, or 64,000 base64 characters, so the cap holds
    /// about 23 seconds of unsent audio.
    /// </summary>
    private const int MaxBufferedAudioBytes = 1_500_000;

    private static readonly Uri RealtimeTranscriptionEndpoint =
        new(ServerOrigin.Resolve("wss://transcription.example/api/v2/realtime/transcription"));

    /// <summary>
    /// Guards every flag, counter, collection and socket reference below; each of them is read and
    /// written only under this lock.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// A ClientWebSocket allows only one send in progress at a time; the flush loop, commits and
    /// the close event all send through SendEventAsync, which holds this semaphore.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Text per server item id, grown by deltas and replaced by completions.
    /// </summary>
    private readonly Dictionary<string, string> _transcriptByItemId = [];
    /// <summary>
    /// First-seen order of item ids, so the joined transcript follows the order in which the server
    /// reported items.
    /// </summary>
    private readonly List<string> _itemOrder = [];
    /// <summary>
    /// FIFO of base64 audio chunks not yet sent. All captured audio passes through it, not only
    /// audio recorded during a disconnect.
    /// </summary>
    private readonly LinkedList<string> _bufferedAudioChunks = [];

    private ClientWebSocket? _webSocket;
    /// <summary>
    /// The socket whose flush loop currently owns _isFlushingBufferedAudio, so a loop still running
    /// for a replaced socket cannot clear the flag that belongs to the loop of the new socket.
    /// </summary>
    private ClientWebSocket? _flushingSocket;
    private CancellationTokenSource? _sessionCts;
    private WasapiCapture? _capture;
    private Timer? _periodicCommitTimer;
    private Timer? _connectionStartupTimer;
    private Timer? _finalizationTimer;
    private Timer? _maxDurationTimer;
    private Timer? _reconnectTimer;
    /// <summary>
    /// Set when a stop is requested; FinishStoppedRecordingWhenReady measures the finalization wait
    /// from it.
    /// </summary>
    private DateTimeOffset? _finalizationStartedAt;

    private VoiceTranscriptionStopReason _stopReason = VoiceTranscriptionStopReason.Finish;
    private string _bestTranscript = string.Empty;
    /// <summary>
    /// Kept so ScheduleReconnect can open a new socket with the same bearer token.
    /// </summary>
    private string? _authToken;
    /// <summary>
    /// Number of consecutive reconnects; reset to zero when a session.updated reply arrives.
    /// </summary>
    private int _reconnectAttempt;

    private bool _isReconnecting;

    private bool _isListening;
    private bool _didStopIntentionally;
    /// <summary>
    /// Starts true, so CancelListening before any session is a no-op; StartListeningAsync sets it
    /// to false.
    /// </summary>
    private bool _didComplete = true;
    /// <summary>
    /// Ensures that StartAudioCaptureIfNeeded, called both at start and on session confirmation,
    /// creates at most one capture per session.
    /// </summary>
    private bool _hasStartedAudioCapture;
    private bool _isWebSocketReady;
    /// <summary>
    /// Set whenever a chunk is queued and cleared when a commit is requested, so commits are sent
    /// only when new audio exists.
    /// </summary>
    private bool _hasUncommittedAudio;
    /// <summary>
    /// Once true, a closed or failing socket counts as the expected end of the session, and no
    /// second close is sent.
    /// </summary>
    private bool _didSendRealtimeClose;
    private bool _isFlushingBufferedAudio;
    /// <summary>
    /// Deferred commit that the flush loop sends after the queue drains, keeping the order of
    /// appends, then commit, then close.
    /// </summary>
    private bool _pendingCommitAfterBufferedAudio;
    private bool _pendingCloseAfterBufferedAudio;
    private int _bufferedAudioByteCount;
    /// <summary>
    /// Commits sent whose completion event has not yet arrived; each completion decrements it, and
    /// finalization waits while it is above zero.
    /// </summary>
    private int _pendingCommitCount;
    private string? _preferredAudioInputDeviceId;

    public event EventHandler? ListeningStarted;

    public event EventHandler<VoiceTranscriptionTextEventArgs>? PartialTranscriptUpdated;

    public event EventHandler<VoiceTranscriptionAudioLevelEventArgs>? AudioLevelUpdated;

    public event EventHandler<VoiceTranscriptionConnectionStateEventArgs>? ConnectionStateChanged;

    public event EventHandler<VoiceTranscriptionTextEventArgs>? Paused;

    public event EventHandler<VoiceTranscriptionTextEventArgs>? Finished;

    public event EventHandler<VoiceTranscriptionFailedEventArgs>? Failed;

    public event EventHandler? Canceled;

    public bool IsListening
    {
        get
        {
            lock (_stateLock)
                return _isListening;
        }
    }

    public string? PreferredAudioInputDeviceId
    {
        get
        {
            lock (_stateLock)
                return _preferredAudioInputDeviceId;
        }
        set
        {
            // Blank or whitespace ids are stored as null, so CreateAudioCapture falls back to the
            // system default input.
            lock (_stateLock)
                _preferredAudioInputDeviceId = string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }

    /// <summary>
    /// Lists active capture endpoints that have an id and uses the id as the name when the friendly
    /// name is blank. Results are sorted case-insensitively by name, and any enumeration failure is
    /// logged and returns an empty list.
    /// </summary>
    public IReadOnlyList<VoiceAudioInputDevice> GetAudioInputDevices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator
                .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                .Where(device => !string.IsNullOrWhiteSpace(device.ID))
                .Select(device => new VoiceAudioInputDevice(
                    device.ID,
                    string.IsNullOrWhiteSpace(device.FriendlyName) ? device.ID : device.FriendlyName))
                .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception exception)
        {
            AppLogger.Error("Failed to enumerate audio input devices", exception, "Voice");
            return Array.Empty<VoiceAudioInputDevice>();
        }
    }

    public async Task StartListeningAsync(string authToken)
    {
        // _didComplete is cleared first because Fail does nothing once it is true; without this, a
        // missing token would raise no Failed event.
        if (string.IsNullOrWhiteSpace(authToken))
        {
            lock (_stateLock)
                _didComplete = false;
            Fail(VoiceTranscriptionErrorKind.TranscriptionSessionFailed, "Missing session token.");
            return;
        }

        lock (_stateLock)
        {
            // A second start while a session is listening is ignored rather than restarting it.
            if (_isListening)
                return;
        }

        // Tears down any socket, timers and capture left from a previous session before its
        // transcript state is cleared.
        CleanupRecognition(closeWebSocket: true);
        ResetTranscriptState();

        lock (_stateLock)
        {
            _sessionCts = new CancellationTokenSource();
            _authToken = authToken;
            _isListening = true;
            _didStopIntentionally = false;
            _didComplete = false;
            _stopReason = VoiceTranscriptionStopReason.Finish;
            _hasStartedAudioCapture = false;
            _isWebSocketReady = false;
            _isReconnecting = false;
            _reconnectAttempt = 0;
        }

        // The startup timer runs from the moment of the start call, covering both the connect and
        // the wait for session.updated.
        StartConnectionStartupTimer();
        // Capture starts before the socket exists; chunks queue in _bufferedAudioChunks and are
        // flushed once the server confirms the session.
        StartAudioCaptureIfNeeded();

        lock (_stateLock)
        {
            // A capture failure has already called Fail, which sets _didComplete, so no socket is
            // opened.
            if (_didComplete)
                return;
        }

        try
        {
            // This token is cancelled by CleanupRecognition, which stops the connect, the receive
            // loop and any sends in progress.
            await OpenRealtimeWebSocketAsync(authToken, _sessionCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Session is in reconnect or user-driven teardown; recovery path owns this.
        }
        catch (Exception ex)
        {
            // Passing null means no socket was installed; HandleRecoverableWebSocketFailure acts
            // only if _webSocket is still null, so a failure here cannot tear down a socket
            // installed by another path.
            HandleRecoverableWebSocketFailure(ex, null);
        }
    }

    public void StopListening()
    {
        StopCurrentRecognition(VoiceTranscriptionStopReason.Finish);
    }

    public void PauseListening()
    {
        StopCurrentRecognition(VoiceTranscriptionStopReason.Pause);
    }

    /// <summary>
    /// Ends the session at once with no transcript; the Canceled event is raised if either argument
    /// asks for it, and nothing happens if the session has already completed.
    /// </summary>
    public void CancelListening(bool notify = true, bool closeDialog = false)
    {
        var shouldNotify = false;
        lock (_stateLock)
        {
            if (_didComplete)
                return;

            _didComplete = true;
            shouldNotify = notify || closeDialog;
        }

        CleanupRecognition(closeWebSocket: true);

        if (shouldNotify)
            Canceled?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Connects, installs the socket as current, starts its receive loop and sends the session
    /// update; the socket counts as ready only when session.updated arrives.
    /// </summary>
    private async Task OpenRealtimeWebSocketAsync(
        string authToken,
        CancellationToken cancellationToken)
    {
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", "Bearer " + authToken);

        try
        {
            await socket.ConnectAsync(RealtimeTranscriptionEndpoint, cancellationToken);
        }
        catch
        {
            // A failed connect disposes the socket here because it was never stored in _webSocket,
            // and cleanup would not reach it.
            socket.Dispose();
            throw;
        }

        lock (_stateLock)
        {
            // The session ended while the connect was in progress, so the new socket is discarded
            // instead of installed.
            if (_didComplete)
            {
                socket.Dispose();
                return;
            }

            _webSocket = socket;
            _isWebSocketReady = false;
        }

        // The receive loop starts before the session update is sent, so the session.updated reply
        // is read.
        _ = Task.Run(() => ReceiveLoopAsync(socket, cancellationToken), cancellationToken);

        try
        {
            await SendEventAsync(MakeSessionUpdateEvent(), socket, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes back to StartListeningAsync or ReconnectAsync, which both absorb
            // it.
            throw;
        }
        catch (Exception ex)
        {
            // The socket is passed so the failure is handled only while this socket is still the
            // current one.
            HandleRecoverableWebSocketFailure(ex, socket);
        }
    }

    /// <summary>
    /// Builds the session configuration: transcription type, PCM input at TargetSampleRate, and the
    /// transcription model with a medium delay. turn_detection is set to null, and transcription is
    /// driven by the commit events this class sends.
    /// </summary>
    private Dictionary<string, object?> MakeSessionUpdateEvent()
    {
        return new Dictionary<string, object?>
        {
            ["type"] = "session.update",
            ["session"] = new Dictionary<string, object?>
            {
                ["type"] = "transcription",
                ["audio"] = new Dictionary<string, object?>
                {
                    ["input"] = new Dictionary<string, object?>
                    {
                        ["format"] = new Dictionary<string, object?>
                        {
                            ["type"] = "audio/pcm",
                            ["rate"] = TargetSampleRate,
                        },
                        ["transcription"] = new Dictionary<string, object?>
                        {
                            ["model"] = "gpt-realtime-whisper",
                            ["delay"] = "medium",
                        },
                        ["turn_detection"] = null,
                    },
                },
            },
        };
    }

    private static Dictionary<string, object?> MakeAudioAppendEvent(string base64Audio)
    {
        return new Dictionary<string, object?>
        {
            ["type"] = "input_audio_buffer.append",
            ["audio"] = base64Audio,
        };
    }

    private static Dictionary<string, object?> MakeCommitEvent()
    {
        return new Dictionary<string, object?>
        {
            ["type"] = "input_audio_buffer.commit",
        };
    }

    private static Dictionary<string, object?> MakeCloseEvent()
    {
        return new Dictionary<string, object?>
        {
            ["type"] = "transcription_session.close",
        };
    }

    /// <summary>
    /// Serializes the payload to JSON and sends it as one complete text frame under _sendLock. A
    /// socket that is not open throws WebSocketException, which callers route into reconnect
    /// handling.
    /// </summary>
    private async Task SendEventAsync(
        Dictionary<string, object?> payload,
        ClientWebSocket socket,
        CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);

        // The state check comes after the wait, so it reflects the socket as it is when this send
        // actually starts.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            if (socket.State != WebSocketState.Open)
                throw new WebSocketException("Realtime transcription socket is not open.");

            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Reads frames into an 8 KB buffer and joins them until EndOfMessage, so a JSON message split
    /// across frames is parsed whole. Messages are handled one at a time on this loop, in the order
    /// received.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        try
        {
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                using var messageStream = new MemoryStream();

                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame from the server ends the loop; HandleRealtimeSocketClosed
                        // decides whether that is the normal end or a failure.
                        HandleRealtimeSocketClosed(socket);
                        return;
                    }

                    messageStream.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var message = Encoding.UTF8.GetString(messageStream.ToArray());
                HandleWebSocketMessage(message);
            }
        }
        catch (OperationCanceledException)
        {
            // Intentional shutdown.
        }
        catch (Exception ex)
        {
            // A receive error after this client sent its close event is treated as the normal end
            // of the session, not as a connection loss.
            if (IsExpectedRealtimeClose(socket))
            {
                CompleteWithBestTranscript();
            }
            else
            {
                HandleRecoverableWebSocketFailure(ex, socket);
            }
        }
    }

    /// <summary>
    /// A close is expected only when the session has not completed, the socket is still the current
    /// one, the user stopped on purpose and the close event was already sent.
    /// </summary>
    private bool IsExpectedRealtimeClose(ClientWebSocket socket)
    {
        lock (_stateLock)
        {
            return !_didComplete && ReferenceEquals(_webSocket, socket) && _didStopIntentionally && _didSendRealtimeClose;
        }
    }

    private void HandleRealtimeSocketClosed(ClientWebSocket socket)
    {
        if (IsExpectedRealtimeClose(socket))
        {
            CompleteWithBestTranscript();
            return;
        }

        HandleRecoverableWebSocketFailure(
            new WebSocketException("Realtime transcription socket closed unexpectedly."),
            socket);
    }

    /// <summary>
    /// Chooses one action under the lock and runs it outside the lock. The current socket is
    /// detached and aborted, then the session either ignores the failure, completes, fails, or
    /// schedules a reconnect with the attempt number incremented.
    /// </summary>
    private void HandleRecoverableWebSocketFailure(Exception error, ClientWebSocket? socket)
    {
        RealtimeFailureAction action;
        ClientWebSocket? failedSocket;
        string? reconnectAuthToken = null;
        var nextAttempt = 0;

        lock (_stateLock)
        {
            if (_didComplete)
                return;

            // Filters stale reports. With a socket, it must be the current one; with null, from a
            // failed connect, no socket may be current. Example: after a reconnect installs socket
            // B, a late error from socket A's receive loop returns here.
            if (socket == null ? _webSocket != null : !ReferenceEquals(_webSocket, socket))
                return;

            // Detaches the socket and clears readiness and flush ownership before the abort, so
            // in-flight sends and loops see that the socket is gone.
            failedSocket = _webSocket;
            _webSocket = null;
            _isWebSocketReady = false;
            _isFlushingBufferedAudio = false;
            _flushingSocket = null;

            // The close event was already sent, so a drop only means the server finished; the best
            // transcript is delivered.
            if (_didStopIntentionally && _didSendRealtimeClose)
            {
                action = RealtimeFailureAction.Complete;
            }
            else if (!ShouldMaintainRealtimeConnection())
            {
                action = RealtimeFailureAction.Ignore;
            }
            else if (string.IsNullOrWhiteSpace(_authToken))
            {
                action = RealtimeFailureAction.FailMissingToken;
            }
            else if (!VoiceReconnectPolicy.CanRetry(_reconnectAttempt))
            {
                action = RealtimeFailureAction.FailAttemptsExhausted;
            }
            else
            {
                // The counter grows with each scheduled reconnect and is reset only by
                // session.updated or by ClearBufferedAudioState.
                _reconnectAttempt++;
                _isReconnecting = true;
                nextAttempt = _reconnectAttempt;
                reconnectAuthToken = _authToken;
                action = RealtimeFailureAction.Reconnect;
            }
        }

        // The abort happens outside the lock because aborting and disposing a socket can take time
        // and must not block other state access.
        AbortSocket(failedSocket);

        switch (action)
        {
            case RealtimeFailureAction.Ignore:
                return;
            case RealtimeFailureAction.Complete:
                CompleteWithBestTranscript();
                return;
            case RealtimeFailureAction.FailMissingToken:
                Fail(VoiceTranscriptionErrorKind.RealtimeConnectionFailed, "Missing session token.");
                return;
            case RealtimeFailureAction.FailAttemptsExhausted:
                Fail(
                    VoiceTranscriptionErrorKind.RealtimeConnectionFailed,
                    "Realtime transcription connection was interrupted. Please try again.");
                return;
            case RealtimeFailureAction.Reconnect:
                AppLogger.Warn($"Realtime transcription reconnect (attempt {nextAttempt}) scheduled after error: {error.Message}", "Voice");
                ConnectionStateChanged?.Invoke(
                    this,
                    new VoiceTranscriptionConnectionStateEventArgs(
                        VoiceTranscriptionConnectionState.Reconnecting,
                        nextAttempt));
                // The token is non-null here because the FailMissingToken branch already handled
                // the blank case.
                ScheduleReconnect(reconnectAuthToken!, nextAttempt);
                return;
        }
    }

    /// <summary>
    /// Caller holds _stateLock. The connection is worth keeping while recording continues or while
    /// queued audio, a deferred commit or an unanswered commit still needs the server.
    /// </summary>
    private bool ShouldMaintainRealtimeConnection()
    {
        if (_didSendRealtimeClose)
            return false;

        return _isListening
               || _bufferedAudioChunks.Count > 0
               || _pendingCommitAfterBufferedAudio
               || _pendingCommitCount > 0;
    }

    /// <summary>
    /// One-shot timer whose delay comes from VoiceReconnectPolicy for this attempt number; any
    /// earlier reconnect timer is disposed first, so only one reconnect is pending.
    /// </summary>
    private void ScheduleReconnect(string authToken, int attempt)
    {
        StopReconnectTimer();
        _reconnectTimer = new Timer(
            _ => _ = ReconnectAsync(authToken),
            null,
            VoiceReconnectPolicy.DelayForAttempt(attempt),
            Timeout.InfiniteTimeSpan);
    }

    private void StopReconnectTimer()
    {
        _reconnectTimer?.Dispose();
        _reconnectTimer = null;
    }

    /// <summary>
    /// Runs from the reconnect timer. It stops if the session has ended, the reconnect is no longer
    /// pending, cleanup removed the token source, or a socket was already installed.
    /// </summary>
    private async Task ReconnectAsync(string authToken)
    {
        CancellationToken cancellationToken;
        lock (_stateLock)
        {
            if (_didComplete || !_isReconnecting || _sessionCts == null || _webSocket != null)
                return;

            cancellationToken = _sessionCts.Token;
        }

        try
        {
            await OpenRealtimeWebSocketAsync(authToken, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Absorb cancellation during reconnect (user aborted).
        }
        catch (Exception ex)
        {
            // A failed reconnect goes back through the same decision path with null, which may
            // schedule the next attempt or fail once retries are exhausted.
            HandleRecoverableWebSocketFailure(ex, null);
        }
    }

    /// <summary>
    /// Aborts instead of closing gracefully, since the socket has already failed or been replaced;
    /// it is disposed even if the abort throws.
    /// </summary>
    private static void AbortSocket(ClientWebSocket? socket)
    {
        if (socket == null)
            return;

        try
        {
            socket.Abort();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to abort realtime transcription socket: " + ex.Message, "Voice");
        }
        finally
        {
            socket.Dispose();
        }
    }

    /// <summary>
    /// Messages that are not JSON, or that have no type property, are dropped; types not handled in
    /// the switch are ignored.
    /// </summary>
    private void HandleWebSocketMessage(string message)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(message);
        }
        catch (JsonException)
        {
            return;
        }

        using (document)
        {
            var root = document.RootElement;
            if (!root.TryGetProperty("type", out var typeElement))
                return;

            var type = typeElement.GetString();
            switch (type)
            {
                case "session.updated":
                    // session.updated is the only signal that the socket is ready for audio; sends
                    // before it stay queued.
                    MarkWebSocketConnected();
                    break;

                case "conversation.item.input_audio_transcription.delta":
                    HandleTranscriptDelta(root);
                    break;

                case "conversation.item.input_audio_transcription.completed":
                    HandleTranscriptCompletion(root);
                    break;

                // A server error event is fatal: the session fails with the server's message, or
                // with the fallback text when none is given, and there is no reconnect.
                case "error":
                    var errorMessage = "OpenAI returned a realtime transcription error.";
                    if (root.TryGetProperty("error", out var error))
                    {
                        if (error.TryGetProperty("message", out var messageElement))
                            errorMessage = messageElement.GetString() ?? errorMessage;
                    }

                    Fail(VoiceTranscriptionErrorKind.RecognitionFailed, errorMessage);
                    break;
            }
        }
    }

    /// <summary>
    /// Marks the current socket ready and clears reconnect state, stops the reconnect and startup
    /// timers, reports Connected, then flushes whatever audio and deferred commit or close piled
    /// up.
    /// </summary>
    private void MarkWebSocketConnected()
    {
        lock (_stateLock)
        {
            if (_didComplete)
                return;

            _isWebSocketReady = true;
            _isReconnecting = false;
            _reconnectAttempt = 0;
        }

        StopReconnectTimer();
        StopConnectionStartupTimer();
        ConnectionStateChanged?.Invoke(
            this,
            new VoiceTranscriptionConnectionStateEventArgs(VoiceTranscriptionConnectionState.Connected, 0));

        // Guarded by _hasStartedAudioCapture, so it starts capture only if it is not already
        // running.
        StartAudioCaptureIfNeeded();
        FlushBufferedAudioIfNeeded();
    }

    /// <summary>
    /// The flag is claimed under the lock before the device is created, so concurrent callers
    /// create at most one capture. Failures map to a permission-denied or recording-start error.
    /// </summary>
    private void StartAudioCaptureIfNeeded()
    {
        lock (_stateLock)
        {
            if (!_isListening || _didComplete || _hasStartedAudioCapture)
                return;

            _hasStartedAudioCapture = true;
        }

        try
        {
            var capture = CreateAudioCapture();
            capture.DataAvailable += OnAudioDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;

            lock (_stateLock)
            {
                // The session ended while the device was being created, so the capture is disposed
                // without ever starting.
                if (_didComplete)
                {
                    capture.Dispose();
                    return;
                }

                _capture = capture;
            }

            capture.StartRecording();

            // ListeningStarted fires after recording begins; the commit and max-duration timers
            // start here, so the 55 s limit counts from the start of capture.
            ListeningStarted?.Invoke(this, EventArgs.Empty);
            StartPeriodicCommitTimer();
            StartMaxDurationTimer();
        }
        catch (Exception ex)
        {
            var kind = ex is UnauthorizedAccessException
                ? VoiceTranscriptionErrorKind.MicrophonePermissionDenied
                : VoiceTranscriptionErrorKind.RecordingStartFailed;
            Fail(kind, "Could not start recording: " + ex.Message);
        }
    }

    /// <summary>
    /// Uses the preferred device only on an exact ordinal id match among active capture endpoints;
    /// a missing device or a lookup failure is logged and falls back to the default capture device.
    /// </summary>
    private WasapiCapture CreateAudioCapture()
    {
        var preferredDeviceId = PreferredAudioInputDeviceId;
        if (!string.IsNullOrWhiteSpace(preferredDeviceId))
        {
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                var preferredDevice = enumerator
                    .EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
                    .FirstOrDefault(device => string.Equals(device.ID, preferredDeviceId, StringComparison.Ordinal));

                if (preferredDevice != null)
                    return new WasapiCapture(preferredDevice);

                AppLogger.Warn("Preferred audio input device is unavailable. Falling back to system default input.", "Voice");
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Failed to select preferred audio input device", ex, "Voice");
            }
        }

        return new WasapiCapture();
    }

    /// <summary>
    /// Runs on the capture thread for each buffer. It converts the buffer, reports its level, marks
    /// uncommitted audio and queues the chunk; buffers arriving after a stop or completion are
    /// dropped.
    /// </summary>
    private void OnAudioDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0)
            return;

        if (sender is not WasapiCapture capture)
            return;

        var waveFormat = capture.WaveFormat;
        if (waveFormat == null)
            return;

        lock (_stateLock)
        {
            if (!_isListening || _didComplete)
                return;
        }

        var chunk = ConvertAudioChunk(e.Buffer, e.BytesRecorded, waveFormat);
        if (chunk == null)
            return;

        // The level is raised for every converted chunk, before queuing, so a meter keeps moving
        // even while the socket is reconnecting.
        AudioLevelUpdated?.Invoke(this, new VoiceTranscriptionAudioLevelEventArgs(chunk.AudioLevel));

        lock (_stateLock)
        {
            if (_didComplete)
                return;
            _hasUncommittedAudio = true;
        }

        // The returned task is already complete because the work is synchronous; the actual sends
        // happen in the flush loop.
        _ = SendAudioChunkAsync(chunk.Base64Audio);
    }

    /// <summary>
    /// A clean stop carries no exception and is ignored, as is an error after a user-requested
    /// stop; any other capture error fails the session.
    /// </summary>
    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception == null)
            return;

        lock (_stateLock)
        {
            if (_didComplete || _didStopIntentionally)
                return;
        }

        Fail(
            VoiceTranscriptionErrorKind.RecordingStartFailed,
            "Audio capture stopped unexpectedly: " + e.Exception.Message);
    }

    /// <summary>
    /// Queues the chunk, then starts a flush if one can run. If the queue cap would be exceeded,
    /// the session has already failed and nothing is flushed.
    /// </summary>
    private Task SendAudioChunkAsync(string base64Audio)
    {
        if (!BufferAudioChunkOrFail(base64Audio))
            return Task.CompletedTask;

        FlushBufferedAudioIfNeeded();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Commits only if audio was queued since the last commit. The flag is cleared before sending,
    /// so a periodic tick and a stop cannot both commit the same audio.
    /// </summary>
    private async Task CommitUncommittedAudioAsync()
    {
        lock (_stateLock)
        {
            if (!_hasUncommittedAudio || _didComplete)
                return;
            _hasUncommittedAudio = false;
        }

        await SendCommitAsync();
    }

    /// <summary>
    /// Sends a commit directly only when the socket is ready and no queued or in-flight appends
    /// exist. Otherwise it sets the deferred flag, so the flush loop sends the commit after the
    /// appends; repeated deferrals merge into one commit.
    /// </summary>
    private async Task SendCommitAsync()
    {
        CancellationToken cancellationToken;
        ClientWebSocket? socket;
        lock (_stateLock)
        {
            if (_didComplete)
                return;

            if (!_isWebSocketReady || _webSocket == null || _sessionCts == null
                || _bufferedAudioChunks.Count > 0 || _isFlushingBufferedAudio)
            {
                _pendingCommitAfterBufferedAudio = true;
                return;
            }

            socket = _webSocket;
            cancellationToken = _sessionCts.Token;
            // Counted before sending, so a completion that arrives quickly still finds a matching
            // count to decrement.
            _pendingCommitCount++;
        }

        try
        {
            await SendEventAsync(MakeCommitEvent(), socket, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled send never reached the server, so its count is taken back.
            DecrementPendingCommitCount();
        }
        catch (Exception ex)
        {
            DecrementPendingCommitCount();
            lock (_stateLock)
            {
                // The commit is re-armed so the flush loop of the next socket sends it after any
                // requeued audio.
                _pendingCommitAfterBufferedAudio = true;
            }
            HandleRecoverableWebSocketFailure(ex, socket);
        }
    }

    /// <summary>
    /// Sends the close event only after all queued audio and any deferred commit; otherwise it
    /// leaves a deferred close for the flush loop. The flag is set before sending, so the close is
    /// sent at most once.
    /// </summary>
    private async Task SendCloseAsync()
    {
        ClientWebSocket? socket;
        CancellationToken cancellationToken;
        lock (_stateLock)
        {
            if (_didComplete || _didSendRealtimeClose)
                return;

            if (!_isWebSocketReady || _webSocket == null || _sessionCts == null
                || _bufferedAudioChunks.Count > 0 || _isFlushingBufferedAudio || _pendingCommitAfterBufferedAudio)
            {
                _pendingCloseAfterBufferedAudio = true;
                return;
            }

            socket = _webSocket;
            cancellationToken = _sessionCts.Token;
            _didSendRealtimeClose = true;
        }

        try
        {
            await SendEventAsync(MakeCloseEvent(), socket, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Session was canceled during shutdown.
        }
        catch (Exception ex)
        {
            // A failed close is only logged; the finalization timer still ends the session within
            // its cap.
            AppLogger.Error("Failed to close realtime transcription session: " + ex.Message, "Voice");
        }
    }

    /// <summary>
    /// Appends each delta to the text stored for its item. Example: deltas "Hel" then "lo" for the
    /// same item give "Hello".
    /// </summary>
    private void HandleTranscriptDelta(JsonElement root)
    {
        if (!root.TryGetProperty("item_id", out var itemIdElement) ||
            !root.TryGetProperty("delta", out var deltaElement))
        {
            return;
        }

        var itemId = itemIdElement.GetString();
        var delta = deltaElement.GetString();
        if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(delta))
            return;

        var existing = _transcriptByItemId.TryGetValue(itemId, out var current) ? current : string.Empty;
        UpdateTranscript(itemId, existing + delta);
    }

    /// <summary>
    /// The completion text replaces the accumulated deltas for that item. An empty or missing
    /// completion text keeps the delta text, so a completion never erases what was already shown.
    /// </summary>
    private void HandleTranscriptCompletion(JsonElement root)
    {
        if (!root.TryGetProperty("item_id", out var itemIdElement))
            return;

        var itemId = itemIdElement.GetString();
        if (string.IsNullOrEmpty(itemId))
            return;

        var transcript = root.TryGetProperty("transcript", out var transcriptElement)
            ? transcriptElement.GetString()
            : null;

        if (string.IsNullOrEmpty(transcript) &&
            _transcriptByItemId.TryGetValue(itemId, out var existing))
        {
            transcript = existing;
        }

        UpdateTranscript(itemId, transcript ?? string.Empty);
        // Each completion settles one commit, clamped at zero, which may let a stopped session
        // finish before the finalization timer fires.
        DecrementPendingCommitCount();
        CompleteIfReadyAfterIntentionalStop();
    }

    /// <summary>
    /// Records the item's position on first sight, stores its text, and rebuilds the joined
    /// transcript. _bestTranscript always holds the latest joined text, which completion later
    /// delivers.
    /// </summary>
    private void UpdateTranscript(string itemId, string text)
    {
        string currentTranscript;
        lock (_stateLock)
        {
            if (!_itemOrder.Contains(itemId))
                _itemOrder.Add(itemId);

            _transcriptByItemId[itemId] = text;
            currentTranscript = CurrentTranscript();
            _bestTranscript = currentTranscript;
        }

        PartialTranscriptUpdated?.Invoke(this, new VoiceTranscriptionTextEventArgs(currentTranscript));
    }

    /// <summary>
    /// Caller holds _stateLock. Blank items are skipped and each item is trimmed before joining
    /// with single spaces. Example: "hello ", "  ", "world" give "hello world".
    /// </summary>
    private string CurrentTranscript()
    {
        var parts = new List<string>();
        foreach (var itemId in _itemOrder)
        {
            if (_transcriptByItemId.TryGetValue(itemId, out var text) && !string.IsNullOrWhiteSpace(text))
                parts.Add(text.Trim());
        }

        return string.Join(" ", parts).Trim();
    }

    /// <summary>
    /// Records the reason and start time, stops capture and the recording timers, then commits and
    /// closes in the background. The finalization timer is started as a backstop in case
    /// transcripts never arrive.
    /// </summary>
    private void StopCurrentRecognition(VoiceTranscriptionStopReason reason)
    {
        lock (_stateLock)
        {
            if (!_isListening || _didComplete)
                return;

            _stopReason = reason;
            _didStopIntentionally = true;
            _isListening = false;
            _finalizationStartedAt = DateTimeOffset.UtcNow;
        }

        StopAudioCapture();
        StopPeriodicCommitTimer();
        StopMaxDurationTimer();
        _ = FinalizeRealtimeSessionAsync();
        StartFinalizationTimer();
    }

    /// <summary>
    /// The commit is awaited first so the close follows it; if the commit was deferred,
    /// SendCloseAsync defers the close as well, and the flush loop sends both in order.
    /// </summary>
    private async Task FinalizeRealtimeSessionAsync()
    {
        await CommitUncommittedAudioAsync();
        await SendCloseAsync();
    }

    /// <summary>
    /// Called after each completion; it finishes the session only after an intentional stop and
    /// when nothing more is expected from the server.
    /// </summary>
    private void CompleteIfReadyAfterIntentionalStop()
    {
        lock (_stateLock)
        {
            if (!_didStopIntentionally || IsWaitingForRealtimeFinalization())
                return;
        }

        CompleteWithBestTranscript();
    }

    /// <summary>
    /// Caller holds _stateLock. Any of these conditions means audio or commits are still on their
    /// way to the server, or an answer to them may still arrive.
    /// </summary>
    private bool IsWaitingForRealtimeFinalization()
    {
        return _pendingCommitCount > 0
               || _hasUncommittedAudio
               || _bufferedAudioChunks.Count > 0
               || _isReconnecting
               || _isFlushingBufferedAudio
               || _pendingCommitAfterBufferedAudio
               || _pendingCloseAfterBufferedAudio;
    }

    /// <summary>
    /// Timer callback after a stop. While transcripts are still expected and less than 10 s have
    /// passed, it re-arms itself for another 2 s; once everything has settled or the cap is
    /// reached, it completes.
    /// </summary>
    private void FinishStoppedRecordingWhenReady()
    {
        lock (_stateLock)
        {
            if (!_didStopIntentionally || _didComplete)
                return;

            if (IsWaitingForRealtimeFinalization())
            {
                // A missing start time counts as zero seconds waited, which keeps the wait going
                // rather than ending it.
                var waitedSeconds = (DateTimeOffset.UtcNow - (_finalizationStartedAt ?? DateTimeOffset.UtcNow)).TotalSeconds;
                if (waitedSeconds < MaxFinalizationWaitSeconds)
                {
                    StartFinalizationTimer();
                    return;
                }
            }
        }

        CompleteWithBestTranscript();
    }

    /// <summary>
    /// Claims completion, tears everything down, then raises exactly one event: Paused with the
    /// text, Failed with NoSpeechDetected for an empty transcript, or Finished.
    /// </summary>
    private void CompleteWithBestTranscript()
    {
        VoiceTranscriptionStopReason reason;
        string transcript;

        lock (_stateLock)
        {
            if (_didComplete)
                return;

            reason = _stopReason;
            transcript = _bestTranscript.Trim();
            _didComplete = true;
        }

        CleanupRecognition(closeWebSocket: true);

        // A pause delivers the text even when it is empty; only a finish treats an empty
        // transcript as a failure.
        if (reason == VoiceTranscriptionStopReason.Pause)
        {
            Paused?.Invoke(this, new VoiceTranscriptionTextEventArgs(transcript));
            return;
        }

        if (string.IsNullOrWhiteSpace(transcript))
        {
            Failed?.Invoke(this, CreateErrorEventArgs(
                VoiceTranscriptionErrorKind.NoSpeechDetected,
                "Quavimex did not detect any spoken text. Please try again."));
            return;
        }

        Finished?.Invoke(this, new VoiceTranscriptionTextEventArgs(transcript));
    }

    /// <summary>
    /// Claims completion so that later failures and completions do nothing, logs the kind, tears
    /// down the session and raises Failed once.
    /// </summary>
    private void Fail(VoiceTranscriptionErrorKind kind, string message)
    {
        lock (_stateLock)
        {
            if (_didComplete)
                return;

            _didComplete = true;
        }

        AppLogger.Error($"Realtime transcription stopped with {kind}", "Voice");
        CleanupRecognition(closeWebSocket: true);
        Failed?.Invoke(this, CreateErrorEventArgs(kind, message));
    }

    /// <summary>
    /// Builds the user-facing title and message. The three specific kinds get fixed texts, and
    /// every other kind keeps the generic title with the caller's message.
    /// </summary>
    private static VoiceTranscriptionFailedEventArgs CreateErrorEventArgs(
        VoiceTranscriptionErrorKind kind,
        string message)
    {
        var title = kind switch
        {
            VoiceTranscriptionErrorKind.MicrophonePermissionDenied => "Microphone Required",
            VoiceTranscriptionErrorKind.AudioInputUnavailable => "Audio Input Unavailable",
            VoiceTranscriptionErrorKind.NoSpeechDetected => "No Speech Detected",
            _ => "Voice Transcription Failed"
        };

        var bubbleMessage = kind switch
        {
            VoiceTranscriptionErrorKind.MicrophonePermissionDenied =>
                "Allow microphone access in Windows Settings to dictate text.",
            VoiceTranscriptionErrorKind.AudioInputUnavailable =>
                "Quavimex could not access an audio input device.",
            VoiceTranscriptionErrorKind.NoSpeechDetected =>
                "Quavimex did not detect any spoken text. Please try again.",
            _ => message
        };

        return new VoiceTranscriptionFailedEventArgs(kind, title, bubbleMessage);
    }

    private void StartPeriodicCommitTimer()
    {
        StopPeriodicCommitTimer();
        // Repeating timer whose first tick comes one interval after capture starts; each tick
        // commits only if new audio exists.
        _periodicCommitTimer = new Timer(
            _ => _ = CommitUncommittedAudioAsync(),
            null,
            TimeSpan.FromSeconds(PeriodicCommitIntervalSeconds),
            TimeSpan.FromSeconds(PeriodicCommitIntervalSeconds));
    }

    private void StopPeriodicCommitTimer()
    {
        _periodicCommitTimer?.Dispose();
        _periodicCommitTimer = null;
    }

    private void StartConnectionStartupTimer()
    {
        StopConnectionStartupTimer();
        // One-shot timer; MarkWebSocketConnected and CleanupRecognition dispose it.
        _connectionStartupTimer = new Timer(
            _ => FailIfRealtimeSessionDidNotStart(),
            null,
            TimeSpan.FromSeconds(ConnectionStartupTimeoutSeconds),
            Timeout.InfiniteTimeSpan);
    }

    private void StopConnectionStartupTimer()
    {
        _connectionStartupTimer?.Dispose();
        _connectionStartupTimer = null;
    }

    /// <summary>
    /// Fails only if the session is still recording and not yet ready; a stopped, completed or
    /// confirmed session makes this a no-op.
    /// </summary>
    private void FailIfRealtimeSessionDidNotStart()
    {
        lock (_stateLock)
        {
            if (!_isListening || _didComplete || _isWebSocketReady)
                return;
        }

        Fail(
            VoiceTranscriptionErrorKind.TranscriptionSessionFailed,
            "Could not connect to realtime transcription. Check your connection and try again.");
    }

    /// <summary>
    /// Replaces any earlier finalization timer with a new one-shot timer, which is how
    /// FinishStoppedRecordingWhenReady re-arms itself every 2 s.
    /// </summary>
    private void StartFinalizationTimer()
    {
        _finalizationTimer?.Dispose();
        _finalizationTimer = new Timer(
            _ => FinishStoppedRecordingWhenReady(),
            null,
            TimeSpan.FromSeconds(FinalizationDelaySeconds),
            Timeout.InfiniteTimeSpan);
    }

    private void StartMaxDurationTimer()
    {
        StopMaxDurationTimer();
        // StopListening runs the normal finish path, so hitting the limit still commits and
        // delivers the transcript.
        _maxDurationTimer = new Timer(
            _ => StopListening(),
            null,
            TimeSpan.FromSeconds(MaxRecordingDurationSeconds),
            Timeout.InfiniteTimeSpan);
    }

    private void StopMaxDurationTimer()
    {
        _maxDurationTimer?.Dispose();
        _maxDurationTimer = null;
    }

    /// <summary>
    /// Takes the capture out of shared state first, so only one caller stops it. Handlers are
    /// detached before StopRecording, so late buffers and the stop event from this intentional stop
    /// are not handled.
    /// </summary>
    private void StopAudioCapture()
    {
        WasapiCapture? localCapture;
        lock (_stateLock)
        {
            localCapture = _capture;
            _capture = null;
        }

        if (localCapture == null)
            return;

        try
        {
            localCapture.DataAvailable -= OnAudioDataAvailable;
            localCapture.RecordingStopped -= OnRecordingStopped;
            localCapture.StopRecording();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to stop audio capture: " + ex.Message, "Voice");
        }
        finally
        {
            localCapture.Dispose();
        }
    }

    /// <summary>
    /// Disposes all timers, stops capture and resets the per-session flags and audio queue. When
    /// closeWebSocket is true, it swaps out the socket and token source under the lock and cancels,
    /// aborts and disposes them outside it.
    /// </summary>
    private void CleanupRecognition(bool closeWebSocket)
    {
        StopReconnectTimer();
        StopConnectionStartupTimer();
        _finalizationTimer?.Dispose();
        _finalizationTimer = null;
        _finalizationStartedAt = null;
        StopMaxDurationTimer();
        StopPeriodicCommitTimer();
        StopAudioCapture();

        ClientWebSocket? localWebSocket = null;
        CancellationTokenSource? localSessionCts = null;

        lock (_stateLock)
        {
            _isListening = false;
            _hasUncommittedAudio = false;
            _pendingCommitCount = 0;
            // Cleared so that the next session can send its own close event.
            _didSendRealtimeClose = false;
            _hasStartedAudioCapture = false;
            ClearBufferedAudioState();

            if (closeWebSocket)
            {
                localWebSocket = _webSocket;
                localSessionCts = _sessionCts;
                _webSocket = null;
                _sessionCts = null;
                _isWebSocketReady = false;
            }
        }

        if (!closeWebSocket)
            return;

        try
        {
            // Cancellation comes before the abort, so sends, receives and reconnects in progress
            // end with OperationCanceledException, which their handlers treat as shutdown.
            localSessionCts?.Cancel();
            localWebSocket?.Abort();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to close realtime transcription socket: " + ex.Message, "Voice");
        }
        finally
        {
            localWebSocket?.Dispose();
            localSessionCts?.Dispose();
        }
    }

    /// <summary>
    /// Clears transcript text and the send-side state before a new session; called right after
    /// CleanupRecognition in StartListeningAsync.
    /// </summary>
    private void ResetTranscriptState()
    {
        lock (_stateLock)
        {
            _transcriptByItemId.Clear();
            _itemOrder.Clear();
            _bestTranscript = string.Empty;
            _hasUncommittedAudio = false;
            _pendingCommitCount = 0;
            _didSendRealtimeClose = false;
            ClearBufferedAudioState();
        }
    }

    private void DecrementPendingCommitCount()
    {
        lock (_stateLock)
        {
            // Clamped at zero, because a completion can arrive after cleanup has already reset the
            // count.
            _pendingCommitCount = Math.Max(0, _pendingCommitCount - 1);
        }
    }

    /// <summary>
    /// Adds the chunk if the queue stays within MaxBufferedAudioBytes and returns true. Otherwise
    /// it fails the session, outside the lock, and returns false; after completion it returns false
    /// silently.
    /// </summary>
    private bool BufferAudioChunkOrFail(string base64Audio)
    {
        var byteCount = Encoding.UTF8.GetByteCount(base64Audio);
        var bufferOverflow = false;
        lock (_stateLock)
        {
            if (_didComplete)
                return false;

            if (_bufferedAudioByteCount + byteCount > MaxBufferedAudioBytes)
            {
                bufferOverflow = true;
            }
            else
            {
                _bufferedAudioChunks.AddLast(base64Audio);
                _bufferedAudioByteCount += byteCount;
                return true;
            }
        }

        if (bufferOverflow)
        {
            Fail(
                VoiceTranscriptionErrorKind.RealtimeConnectionFailed,
                "Realtime transcription connection was interrupted for too long. Please try again.");
        }

        return false;
    }

    /// <summary>
    /// Starts the flush loop for the current socket only when the socket is ready, no loop is
    /// already running, and queued audio or a deferred commit or close exists.
    /// </summary>
    private void FlushBufferedAudioIfNeeded()
    {
        ClientWebSocket? socket;
        CancellationToken cancellationToken;
        lock (_stateLock)
        {
            if (_didComplete || !_isWebSocketReady || _webSocket == null || _sessionCts == null
                || _isFlushingBufferedAudio
                || (_bufferedAudioChunks.Count == 0 && !_pendingCommitAfterBufferedAudio && !_pendingCloseAfterBufferedAudio))
            {
                return;
            }

            socket = _webSocket;
            cancellationToken = _sessionCts.Token;
            _isFlushingBufferedAudio = true;
            _flushingSocket = socket;
        }

        _ = FlushBufferedAudioAsync(socket, cancellationToken);
    }

    /// <summary>
    /// Takes one step per iteration under the lock: the next queued chunk first, then one deferred
    /// commit, then the deferred close, and exits when none remains. Each send happens outside the
    /// lock. On failure the in-flight chunk goes back to the front of the queue and the socket
    /// failure is reported.
    /// </summary>
    private async Task FlushBufferedAudioAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        string? inFlightAudio = null;
        try
        {
            while (true)
            {
                string? nextAudio = null;
                var sendCommit = false;
                var sendClose = false;
                lock (_stateLock)
                {
                    // The socket was replaced, lost readiness, or the session ended, so this loop
                    // stops and leaves any remaining work to the next socket's loop.
                    if (_didComplete || !_isWebSocketReady || !ReferenceEquals(_webSocket, socket) || _sessionCts == null)
                    {
                        EndFlushIfOwner(socket);
                        break;
                    }

                    if (_bufferedAudioChunks.Count > 0)
                    {
                        nextAudio = _bufferedAudioChunks.First!.Value;
                        _bufferedAudioChunks.RemoveFirst();
                        // Clamped, because cleanup may have zeroed the byte count while this loop
                        // was running.
                        _bufferedAudioByteCount = Math.Max(0, _bufferedAudioByteCount - Encoding.UTF8.GetByteCount(nextAudio));
                    }
                    else if (_pendingCommitAfterBufferedAudio)
                    {
                        _pendingCommitAfterBufferedAudio = false;
                        _pendingCommitCount++;
                        sendCommit = true;
                    }
                    else if (_pendingCloseAfterBufferedAudio && !_didSendRealtimeClose)
                    {
                        _pendingCloseAfterBufferedAudio = false;
                        _didSendRealtimeClose = true;
                        sendClose = true;
                    }
                    else
                    {
                        EndFlushIfOwner(socket);
                        break;
                    }
                }

                if (nextAudio != null)
                {
                    // Remembered until the send finishes, so a failed or cancelled append can be
                    // put back at the head of the queue and resent on the next socket.
                    inFlightAudio = nextAudio;
                    await SendEventAsync(MakeAudioAppendEvent(nextAudio), socket, cancellationToken);
                    inFlightAudio = null;
                }
                else if (sendCommit)
                {
                    try
                    {
                        await SendEventAsync(MakeCommitEvent(), socket, cancellationToken);
                    }
                    catch
                    {
                        // The commit is re-armed before rethrowing, so the next socket sends it
                        // after the requeued audio.
                        DecrementPendingCommitCount();
                        lock (_stateLock)
                        {
                            _pendingCommitAfterBufferedAudio = true;
                        }
                        throw;
                    }
                }
                else if (sendClose)
                {
                    await SendEventAsync(MakeCloseEvent(), socket, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            lock (_stateLock)
            {
                RestoreBufferedAudioChunk(inFlightAudio);
                EndFlushIfOwner(socket);
            }
        }
        catch (Exception ex)
        {
            lock (_stateLock)
            {
                RestoreBufferedAudioChunk(inFlightAudio);
                EndFlushIfOwner(socket);
            }
            HandleRecoverableWebSocketFailure(ex, socket);
        }
    }

    /// <summary>
    /// Caller holds _stateLock. Only the loop that owns the flag may clear it, so a stale loop
    /// leaves a newer loop's flag in place.
    /// </summary>
    private void EndFlushIfOwner(ClientWebSocket socket)
    {
        if (!ReferenceEquals(_flushingSocket, socket))
            return;

        _isFlushingBufferedAudio = false;
        _flushingSocket = null;
    }

    /// <summary>
    /// Caller holds _stateLock. AddFirst puts the chunk back ahead of later audio, keeping the
    /// original order.
    /// </summary>
    private void RestoreBufferedAudioChunk(string? base64Audio)
    {
        if (string.IsNullOrEmpty(base64Audio))
            return;

        _bufferedAudioChunks.AddFirst(base64Audio);
        _bufferedAudioByteCount += Encoding.UTF8.GetByteCount(base64Audio);
    }

    /// <summary>
    /// Caller holds _stateLock. It also resets the reconnect state, so a new session or a teardown
    /// never inherits a pending reconnect.
    /// </summary>
    private void ClearBufferedAudioState()
    {
        _bufferedAudioChunks.Clear();
        _bufferedAudioByteCount = 0;
        _isFlushingBufferedAudio = false;
        _flushingSocket = null;
        _pendingCommitAfterBufferedAudio = false;
        _pendingCloseAfterBufferedAudio = false;
        _isReconnecting = false;
        _reconnectAttempt = 0;
    }

    /// <summary>
    /// Decodes to mono floats, measures the level, resamples to 16-bit PCM at TargetSampleRate and
    /// encodes as base64; an empty decode or empty output gives null and the buffer is dropped.
    /// </summary>
    private static ConvertedAudioChunk? ConvertAudioChunk(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        var monoSamples = DecodeToMonoFloatSamples(buffer, bytesRecorded, format);
        if (monoSamples.Length == 0)
            return null;

        var audioLevel = CalculateAudioLevel(monoSamples);
        var pcm16Audio = ResampleToPcm16(monoSamples, format.SampleRate, TargetSampleRate);
        if (pcm16Audio.Length == 0)
            return null;

        return new ConvertedAudioChunk(Convert.ToBase64String(pcm16Audio), audioLevel);
    }

    private sealed record ConvertedAudioChunk(string Base64Audio, float AudioLevel);

    private enum VoiceTranscriptionStopReason
    {
        Finish,
        Pause,
    }

    private enum RealtimeFailureAction
    {
        Ignore,
        Complete,
        Reconnect,
        FailMissingToken,
        FailAttemptsExhausted,
    }

    /// <summary>
    /// Averages all channels of each frame into one float. Example: stereo 16-bit has blockAlign 4,
    /// so 1,002 bytes give 250 frames and the trailing 2 bytes are ignored.
    /// </summary>
    private static float[] DecodeToMonoFloatSamples(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        var bitsPerSample = format.BitsPerSample;
        var bytesPerSample = bitsPerSample / 8;
        var channels = Math.Max(1, format.Channels);
        var blockAlign = format.BlockAlign > 0 ? format.BlockAlign : bytesPerSample * channels;

        if (bytesPerSample <= 0 || blockAlign <= 0)
            return Array.Empty<float>();

        var frameCount = bytesRecorded / blockAlign;
        if (frameCount <= 0)
            return Array.Empty<float>();

        // Extensible 32-bit formats are read as IEEE floats; Extensible at other depths is read as
        // signed integer PCM.
        var isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat
                      || (format.Encoding == WaveFormatEncoding.Extensible && bitsPerSample == 32);

        var samples = new float[frameCount];
        for (var frame = 0; frame < frameCount; frame++)
        {
            var sum = 0f;
            var count = 0;
            for (var ch = 0; ch < channels; ch++)
            {
                var offset = frame * blockAlign + ch * bytesPerSample;
                // Skips channel samples that would read past the recorded bytes, and averages only
                // the channels that were read.
                if (offset + bytesPerSample > bytesRecorded)
                    continue;

                sum += ReadSample(buffer, offset, bitsPerSample, isFloat);
                count++;
            }

            samples[frame] = count == 0 ? 0f : Math.Clamp(sum / count, -1f, 1f);
        }

        return samples;
    }

    /// <summary>
    /// Maps integer samples to the -1 to 1 range by dividing by 2^15, 2^23 or 2^31; bit depths
    /// other than 16, 24 and 32 read as silence.
    /// </summary>
    private static float ReadSample(byte[] buffer, int offset, int bitsPerSample, bool isFloat)
    {
        if (isFloat && bitsPerSample == 32)
            return Math.Clamp(BitConverter.ToSingle(buffer, offset), -1f, 1f);

        return bitsPerSample switch
        {
            16 => BitConverter.ToInt16(buffer, offset) / 32768f,
            24 => ReadPcm24(buffer, offset) / 8388608f,
            32 => BitConverter.ToInt32(buffer, offset) / 2147483648f,
            _ => 0f,
        };
    }

    /// <summary>
    /// Builds a little-endian 24-bit value and sign-extends bit 23. Example: bytes FF FF FF give
    /// 0xFFFFFF, bit 23 is set, and the result is -1.
    /// </summary>
    private static int ReadPcm24(byte[] buffer, int offset)
    {
        var value = buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16);
        if ((value & 0x800000) != 0)
            value |= unchecked((int)0xFF000000);
        return value;
    }

    /// <summary>
    /// Converts RMS to dBFS and maps -60 to 0 dBFS onto 0 to 1. Example: an RMS of 0.1 is -20 dBFS,
    /// which gives 40/60, about 0.67; silence is floored at 1e-6, or -120 dB, and clamps to 0.
    /// Callers pass a non-empty array.
    /// </summary>
    private static float CalculateAudioLevel(float[] samples)
    {
        var sumSquares = 0.0;
        foreach (var sample in samples)
            sumSquares += sample * sample;

        var rms = Math.Sqrt(sumSquares / samples.Length);
        var dbfs = 20.0 * Math.Log10(Math.Max(rms, 0.000001));
        return (float)Math.Clamp((dbfs + 60.0) / 60.0, 0, 1);
    }

    /// <summary>
    /// Linear-interpolation resampler writing little-endian 16-bit samples. Example: 441 samples at
    /// 44.1 kHz give ceil(441 × 24000/44100) = 240 outputs, and output i reads source position i ×
    /// 1.8375.
    /// </summary>
    private static byte[] ResampleToPcm16(float[] samples, int sourceSampleRate, int targetSampleRate)
    {
        if (sourceSampleRate <= 0 || targetSampleRate <= 0 || samples.Length == 0)
            return Array.Empty<byte>();

        var outputSampleCount = Math.Max(1, (int)Math.Ceiling(samples.Length * (targetSampleRate / (double)sourceSampleRate)));
        var output = new byte[outputSampleCount * sizeof(short)];

        for (var outputIndex = 0; outputIndex < outputSampleCount; outputIndex++)
        {
            var sourcePosition = outputIndex * (sourceSampleRate / (double)targetSampleRate);
            // Indices are clamped to the last sample, so positions near the end reuse it instead
            // of reading past the array.
            var firstIndex = Math.Min(samples.Length - 1, (int)Math.Floor(sourcePosition));
            var secondIndex = Math.Min(samples.Length - 1, firstIndex + 1);
            var fraction = sourcePosition - firstIndex;
            var sample = samples[firstIndex] + (samples[secondIndex] - samples[firstIndex]) * fraction;
            // Scaled by 32767 and clamped, so -1.0 maps to -32767 and never overflows the short
            // range.
            var intSample = (short)Math.Clamp(sample * short.MaxValue, short.MinValue, short.MaxValue);
            output[outputIndex * 2] = (byte)(intSample & 0xFF);
            output[outputIndex * 2 + 1] = (byte)((intSample >> 8) & 0xFF);
        }

        return output;
    }
}
