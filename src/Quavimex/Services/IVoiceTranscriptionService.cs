/*
 * Declares a contract for turning microphone audio into a transcript. Callers can list the input
 * devices and optionally choose a preferred one. They then start listening with an auth token, and
 * later stop, pause or cancel. Progress comes back only through the events: listening started,
 * partial text, audio level, connection state, paused, finished, failed and canceled. The enums at
 * the end name the connection states and the kinds of failure.
 */
namespace Quavimex.Services;

/// <summary>
/// Streams microphone audio to a transcription session and reports progress through events.
/// </summary>
public interface IVoiceTranscriptionService
{
    event EventHandler? ListeningStarted;
    event EventHandler<VoiceTranscriptionTextEventArgs>? PartialTranscriptUpdated;
    event EventHandler<VoiceTranscriptionAudioLevelEventArgs>? AudioLevelUpdated;
    event EventHandler<VoiceTranscriptionConnectionStateEventArgs>? ConnectionStateChanged;
    event EventHandler<VoiceTranscriptionTextEventArgs>? Paused;
    event EventHandler<VoiceTranscriptionTextEventArgs>? Finished;
    event EventHandler<VoiceTranscriptionFailedEventArgs>? Failed;
    event EventHandler? Canceled;

    bool IsListening { get; }
    string? PreferredAudioInputDeviceId { get; set; }

    IReadOnlyList<VoiceAudioInputDevice> GetAudioInputDevices();
    Task StartListeningAsync(string authToken);
    void StopListening();
    void PauseListening();
    /// <summary>
    /// With the defaults, a plain call has notify true and closeDialog false; what each flag
    /// changes is left to the implementation.
    /// </summary>
    void CancelListening(bool notify = true, bool closeDialog = false);
}

public enum VoiceTranscriptionConnectionState
{
    Connected,
    Reconnecting
}

public enum VoiceTranscriptionErrorKind
{
    MicrophonePermissionDenied,
    AudioInputUnavailable,
    RecordingStartFailed,
    RecognitionFailed,
    NoSpeechDetected,
    TranscriptionSessionFailed,
    RealtimeConnectionFailed
}
