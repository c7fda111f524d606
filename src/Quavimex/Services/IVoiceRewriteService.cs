namespace Quavimex.Services;

/// <summary>
/// Coordinates the voice-to-rewrite flow: microphone capture, transcription,
/// then rewrite and paste.
/// </summary>
public interface IVoiceRewriteService
{
    bool IsVoiceCaptureActive { get; }
    bool IsRecording { get; }
    bool IsPaused { get; }
    bool IsFinalizing { get; }
    bool HasTranscript { get; }

    /// <summary>
    /// Starts a voice rewrite for the given target window.
    /// </summary>
    Task StartVoiceRewriteAsync(string writingStyle, IntPtr targetWindow = default);
    /// <summary>
    /// Stop, pause and cancel return at once; resume and record again are asynchronous and should
    /// be awaited.
    /// </summary>
    void StopVoiceRecording();
    void PauseVoiceRecording();
    Task ResumeVoiceRecordingAsync();
    Task RecordVoiceAgainAsync();
    void CancelVoiceRecording();
    void PresentVoiceWindow();
}
