namespace Quavimex.Models;

/// <summary>
/// How a dropped voice stream is retried: a bounded number of attempts with growing delays and a
/// cap on pending audio. Pure policy values so every service shares one pacing.
/// </summary>
public static class VoiceReconnectPolicy
{
    /// <summary>Consecutive retries allowed for one utterance before it gives up.</summary>
    public const int MaxAttempts = 5;

    /// <summary>First retry delay; doubles per attempt up to MaxDelaySeconds.</summary>
    public const double BaseDelaySeconds = 0.35;
    public const double MaxDelaySeconds = 2.5;

    /// <summary>
    /// Cap on PCM buffered while a stream is down. At 16 kHz mono 16-bit this is under a minute of
    /// speech — more than enough to bridge an outage, small enough to never grow without bound
    /// during a long one.
    /// </summary>
    public const int MaxBufferedAudioBytes = 1_500_000;

    /// <summary>True while another attempt is allowed, given how many retries already ran.</summary>
    public static bool CanRetry(int completedAttempts) => completedAttempts < MaxAttempts;

    public static TimeSpan DelayForAttempt(int attempt)
    {
        var n = Math.Max(1, attempt);
        // Attempt 1 waits 0.35s, attempt 2 0.7s and attempt 3 1.4s. Attempt 4 would be 2.8s, so it
        // is capped at 2.5s. Zero and negative attempts are treated as attempt 1.
        return TimeSpan.FromSeconds(Math.Min(MaxDelaySeconds, BaseDelaySeconds * Math.Pow(2, n - 1)));
    }
}
