namespace Quavimex.Models;

/// <summary>Snippet shown for a pending voice action: the text plus the area to highlight.</summary>
public sealed record VoiceTranscriptSnippet(string Text, int HighlightStart, int HighlightLength)
{
    /// <summary>
    /// Start -1 keeps HasHighlight false for the empty snippet.
    /// </summary>
    public static readonly VoiceTranscriptSnippet Empty = new(string.Empty, -1, 0);

    /// <summary>
    /// A zero length means no highlight, even when the start is valid.
    /// </summary>
    public bool HasHighlight => HighlightStart >= 0 && HighlightLength > 0;
}
