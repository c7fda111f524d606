using System.Globalization;

namespace Quavimex.Models;

public static class RewriteFeedbackRatingExtensions
{
    /// <summary>
    /// Only Disliked maps to Disliked; every other rating, including any added later, is reported
    /// as Liked.
    /// </summary>
    public static RewriteFeedbackEvent ToFeedbackEvent(this RewriteFeedbackRating rating)
        => rating == RewriteFeedbackRating.Disliked ? RewriteFeedbackEvent.Disliked : RewriteFeedbackEvent.Liked;
}

/// <summary>
/// Which result of a rewrite the user acted on: the primary result or one of the alternatives.
/// </summary>
public readonly struct RewriteResultSelection
{
    private RewriteResultSelection(int? alternativeIndex) => AlternativeIndex = alternativeIndex;

    public static RewriteResultSelection Primary => new(null);

    /// <summary>
    /// Negative indices are clamped to 0 rather than rejected, so Alternative(-3) is the first
    /// alternative.
    /// </summary>
    public static RewriteResultSelection Alternative(int index) => new(index < 0 ? 0 : index);

    /// <summary>Zero-based alternative index; null when the primary result won.</summary>
    public int? AlternativeIndex { get; }

    public bool IsPrimary => AlternativeIndex is null;

    /// <summary>Display name: "Primary", or "Alternative N" numbered from 2.</summary>
    public string Title => AlternativeIndex is not { } index ? "Primary" : $"Alternative {index + 2}";

    /// <summary>The following alternative; from the primary this is the first alternative.</summary>
    public RewriteResultSelection Next() => Alternative(AlternativeIndex is { } index ? index + 1 : 0);

    /// <summary>
    /// For index 0 this yields alternative_index "0" and alternative_title "Alternative 2". The
    /// invariant culture keeps the number free of locale digits or separators.
    /// </summary>
    public IReadOnlyDictionary<string, string> FeedbackMetadata()
    {
        if (AlternativeIndex is not { } index) return new Dictionary<string, string>(StringComparer.Ordinal) { ["selected_result"] = "primary" };
        return new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["selected_result"] = "alternative",
            ["alternative_index"] = index.ToString(CultureInfo.InvariantCulture),
            ["alternative_title"] = Title,
        };
    }
}

public static class RewriteFeedbackEventExtensions
{
    /// <summary>
    /// Any event value without a case is sent as "cancelled" instead of throwing.
    /// </summary>
    public static string ToApiValue(this RewriteFeedbackEvent feedbackEvent)
        => feedbackEvent switch
        {
            RewriteFeedbackEvent.Accepted => "accepted",
            RewriteFeedbackEvent.Copied => "copied",
            RewriteFeedbackEvent.Cancelled => "cancelled",
            RewriteFeedbackEvent.Retried => "retried",
            RewriteFeedbackEvent.Liked => "liked",
            RewriteFeedbackEvent.Disliked => "disliked",
            _ => "cancelled",
        };
}
