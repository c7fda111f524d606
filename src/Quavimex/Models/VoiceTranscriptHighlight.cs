namespace Quavimex.Models;

/// <summary>
/// The still-changing part of a live dictation transcript: the current segment inside
/// <c>committed + SegmentSeparator + current</c>, as shown by the voice HUD and dialog.
/// </summary>
public sealed record VoiceTranscriptHighlight(int Start, int Length)
{
    /// <summary>Joins committed and current dictation segments.</summary>
    public const string SegmentSeparator = " ";

    private const string Ellipsis = "…";

    /// <summary>
    /// The range of the current segment in the displayed transcript (both parts trimmed,
    /// joined by <see cref="SegmentSeparator"/>); null when the current segment is blank.
    /// </summary>
    public static VoiceTranscriptHighlight? ForLiveTranscript(
        string committedTranscript,
        string currentSegmentTranscript)
    {
        var current = currentSegmentTranscript?.Trim() ?? string.Empty;
        if (current.Length == 0)
        {
            return null;
        }

        var committed = committedTranscript?.Trim() ?? string.Empty;
        var start = committed.Length == 0 ? 0 : committed.Length + SegmentSeparator.Length;
        return new VoiceTranscriptHighlight(start, current.Length);
    }

    /// <summary>
    /// The tail of <paramref name="transcript"/> that fits in <paramref name="maxLength"/>
    /// characters (prefixed with "…" when cut), with the highlight moved into the snippet.
    /// </summary>
    public static VoiceTranscriptSnippet ForCompactDisplay(
        string transcript,
        VoiceTranscriptHighlight? highlight,
        int maxLength)
    {
        if (string.IsNullOrWhiteSpace(transcript) || maxLength <= 0)
        {
            return VoiceTranscriptSnippet.Empty;
        }

        var text = transcript;
        var offset = 0;
        var truncated = text.Length > maxLength;
        if (truncated)
        {
            var keep = Math.Max(maxLength - Ellipsis.Length, 1);
            var cut = text.Length - keep;
            if (char.IsLowSurrogate(text[cut]) && cut + 1 < text.Length)
            {
                cut++;
            }

            var tail = text[cut..].TrimStart();
            offset = Ellipsis.Length - (text.Length - tail.Length);
            text = Ellipsis + tail;
        }

        if (highlight is null || highlight.Length <= 0)
        {
            return new VoiceTranscriptSnippet(text, -1, 0);
        }

        // Clamp to the visible text; the ellipsis itself is never highlighted.
        var visibleStart = truncated ? Ellipsis.Length : 0;
        var start = Math.Max(highlight.Start + offset, visibleStart);
        var end = Math.Min(highlight.Start + highlight.Length + offset, text.Length);
        return end > start
            ? new VoiceTranscriptSnippet(text, start, end - start)
            : new VoiceTranscriptSnippet(text, -1, 0);
    }
}
