/*
 * Tracks, per normalized app id, how often previews were accepted and whether the same rewrite
 * target keeps being chosen, and decides when to offer two one-time hints. RecordPreviewAcceptance
 * updates the counters, and the ShouldOffer methods read them together with the set of presented
 * hint ids. MarkHintPresented adds to that set, and RewriteCoachingHint builds hints whose ids
 * come from the same helpers, so a presented hint is recognized later.
 */
using System;
using System.Collections.Generic;

namespace Quavimex.Models;

/// <summary>
/// Lightweight local coaching state. Every decision uses per-app counters
/// and targets and avoids prompt/generated/user content.
/// </summary>
public sealed class RewriteCoachingState
{
    /// <summary>
    /// Values written by RecordPreviewAcceptance are capped at these thresholds, so they never
    /// exceed them however many acceptances occur.
    /// </summary>
    public const int RememberTargetThreshold = 2;
    public const int InstantRewriteThreshold = 3;

    public Dictionary<string, int> PreviewAcceptanceCounts { get; set; } =
        new(StringComparer.Ordinal);
    public Dictionary<string, RewriteCoachingTargetStreak> TargetStreaks { get; set; } =
        new(StringComparer.Ordinal);
    public HashSet<string> PresentedHintIds { get; set; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Excluded from JSON and derived from the set; reports 0 if the set is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int PresentedHintCount => PresentedHintIds?.Count ?? 0;

    /// <summary>Record one accepted generated Preview and its completion target.</summary>
    public void RecordPreviewAcceptance(string appId, AppRewriteTargetPreference? target)
    {
        var normalizedAppId = AppRewriteTargetPreference.NormalizeAppId(appId);
        if (normalizedAppId.Length == 0)
        {
            return;
        }

        var counts = Counts();
        counts.TryGetValue(normalizedAppId, out var count);
        // Counts every accepted preview, even when no usable target is given; a fourth acceptance
        // leaves the count at 3.
        counts[normalizedAppId] = Math.Min(count + 1, InstantRewriteThreshold);

        if (target is not { IsUsable: true })
        {
            return;
        }

        var streaks = Streaks();
        // A target that Matches the stored one extends the streak up to 2; otherwise the streak
        // restarts at 1 with the new target.
        if (streaks.TryGetValue(normalizedAppId, out var streak) &&
            target.Matches(streak?.Target))
        {
            streak!.Count = Math.Min(streak.Count + 1, RememberTargetThreshold);
            return;
        }

        streaks[normalizedAppId] = new RewriteCoachingTargetStreak
        {
            Target = target,
            Count = 1
        };
    }

    public bool ShouldOfferRememberTarget(
        string appId,
        AppRewriteTargetPreference? target)
    {
        if (target is not { IsUsable: true })
        {
            return false;
        }

        var normalizedAppId = AppRewriteTargetPreference.NormalizeAppId(appId);
        // The hint id includes the target kind and id, so presenting the hint for one target does
        // not suppress it for a different target in the same app.
        if (normalizedAppId.Length == 0 ||
            Presented().Contains(RememberTargetHintId(appId, target)))
        {
            return false;
        }

        return Streaks().TryGetValue(normalizedAppId, out var streak) &&
               streak is not null &&
               target.Matches(streak.Target) &&
               streak.Count >= RememberTargetThreshold;
    }

    public bool ShouldOfferInstantRewrite(string appId)
    {
        var normalizedAppId = AppRewriteTargetPreference.NormalizeAppId(appId);
        if (normalizedAppId.Length == 0 ||
            Presented().Contains(InstantRewriteHintId(appId)))
        {
            return false;
        }

        return Counts().TryGetValue(normalizedAppId, out var count) &&
               count >= InstantRewriteThreshold;
    }

    public static string RememberTargetHintId(string appId, AppRewriteTargetPreference target)
    {
        // Any kind other than Workflow is labeled "prompt" in the id.
        var kind = target.Kind == RewriteOptionKind.Workflow ? "workflow" : "prompt";
        return $"remember:{AppRewriteTargetPreference.NormalizeAppId(appId)}:{kind}:{target.TargetId}";
    }

    public static string InstantRewriteHintId(string appId) =>
        "instant:" + AppRewriteTargetPreference.NormalizeAppId(appId);

    /// <summary>
    /// Blank ids are ignored, and duplicates are absorbed by the set.
    /// </summary>
    public void MarkHintPresented(string hintId)
    {
        if (!string.IsNullOrWhiteSpace(hintId))
        {
            Presented().Add(hintId);
        }
    }

    /// <summary>Clear presentation counters only; never delete working data.</summary>
    public bool ResetPresentedHints()
    {
        // Reports whether any ids were actually cleared.
        var presented = Presented();
        if (presented.Count == 0)
        {
            return false;
        }

        presented.Clear();
        return true;
    }

    /// <summary>
    /// These accessors recreate a collection that was left null through the public setters, so the
    /// methods above never work on a null dictionary or set.
    /// </summary>
    private Dictionary<string, int> Counts() =>
        PreviewAcceptanceCounts ??= new(StringComparer.Ordinal);

    private Dictionary<string, RewriteCoachingTargetStreak> Streaks() =>
        TargetStreaks ??= new(StringComparer.Ordinal);

    private HashSet<string> Presented() =>
        PresentedHintIds ??= new(StringComparer.Ordinal);
}

public sealed class RewriteCoachingTargetStreak
{
    public AppRewriteTargetPreference? Target { get; set; }
    public int Count { get; set; }
}

public sealed class RewriteCoachingHint
{
    /// <summary>
    /// Construction goes through the two factories, which fill Id from the same helpers that
    /// RewriteCoachingState checks. Passing Id to MarkHintPresented therefore stops the matching
    /// ShouldOffer method from returning true.
    /// </summary>
    private RewriteCoachingHint(
        string id,
        RewriteCoachingHintKind kind,
        string title,
        string message,
        string primaryActionTitle,
        string appId,
        AppRewriteTargetPreference? targetPreference)
    {
        Id = id;
        Kind = kind;
        Title = title;
        Message = message;
        PrimaryActionTitle = primaryActionTitle;
        AppId = appId;
        TargetPreference = targetPreference;
    }

    public string Id { get; }
    public RewriteCoachingHintKind Kind { get; }
    public string Title { get; }
    public string Message { get; }
    public string PrimaryActionTitle { get; }
    public string AppId { get; }
    public AppRewriteTargetPreference? TargetPreference { get; }

    public static RewriteCoachingHint RememberTarget(
        string appId,
        string appName,
        AppRewriteTargetPreference target) =>
        new(
            RewriteCoachingState.RememberTargetHintId(appId, target),
            RewriteCoachingHintKind.RememberTarget,
            $"Remember {target.Title} for {appName}?",
            $"Use this target automatically for future rewrites in {appName}. Stored only on this PC.",
            "Remember",
            appId,
            target);

    /// <summary>
    /// Carries no target preference, and its id depends only on the app.
    /// </summary>
    public static RewriteCoachingHint InstantRewrite(
        string appId,
        string appName,
        string shortcut) =>
        new(
            RewriteCoachingState.InstantRewriteHintId(appId),
            RewriteCoachingHintKind.InstantRewrite,
            $"Rewrite faster in {appName}",
            $"Press {shortcut} to replace selected text without opening this preview.",
            "Got it",
            appId,
            null);
}
