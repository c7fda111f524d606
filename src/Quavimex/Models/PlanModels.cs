/*
 * JSON models for a plan-and-usage response, plus derived flags that decide whether and how a plan
 * status row is shown. PlanSnapshot combines a PlanUsage and a PlanState and computes urgency and
 * the row title from them. PlanNoticeState holds persisted flags kept apart from the response.
 */
using System;
using System.Text.Json.Serialization;

namespace Quavimex.Models;

public sealed class PlanUsage
{
    [JsonPropertyName("used")]   public int Used { get; set; }
    [JsonPropertyName("limit")]  public int? Limit { get; set; }

    /// <summary>
    /// Null when there is no limit; otherwise clamped at zero, so 12 used of a limit of 10 gives 0.
    /// </summary>
    [JsonIgnore] public int? Remaining => Limit is { } limit ? Math.Max(0, limit - Used) : null;
}

public sealed class PlanState
{
    public const string FreeType = "free";

    [JsonPropertyName("type")]              public string Type { get; set; } = FreeType;
    [JsonPropertyName("trialing")]          public bool Trialing { get; set; }
    [JsonPropertyName("trial_days_left")]   public int? TrialDaysLeft { get; set; }
    [JsonPropertyName("trial_ends_at")]     public string? TrialEndsAt { get; set; }
    [JsonPropertyName("trial_name")]        public string? TrialName { get; set; }
    [JsonPropertyName("character_limit")]   public int? CharacterLimit { get; set; }
    [JsonPropertyName("seat_limit")]        public int? SeatLimit { get; set; }

    /// <summary>
    /// The comparison ignores case, so "Free" or "FREE" also count as free.
    /// </summary>
    [JsonIgnore] public bool IsFree => string.Equals(Type, FreeType, StringComparison.OrdinalIgnoreCase);
    [JsonIgnore] public string DisplayTrialName =>
        !string.IsNullOrWhiteSpace(TrialName) ? TrialName! : "Team trial";
}

public sealed class PlanSnapshot
{
    [JsonPropertyName("usage")] public PlanUsage? Usage { get; set; }
    [JsonPropertyName("plan")]  public PlanState? Plan { get; set; }
    /// <summary>
    /// Not read from JSON; it is set to the current UTC time whenever an instance is created,
    /// including during deserialization.
    /// </summary>
    [JsonIgnore] public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;

    [JsonIgnore] public bool ShowsRow => Plan is { Trialing: true } or { IsFree: true };

    public const int PreWallRemaining = 5;
    public const int TrialEndingDays = 3;
    [JsonIgnore] public bool IsTrialEnding =>
        Plan is { Trialing: true, TrialDaysLeft: { } days } && days <= TrialEndingDays;

    /// <summary>
    /// True only for a free plan that is not trialing, has a known limit not yet reached, and has
    /// at most five rewrites left. With a limit of 50, 46 used is near and 50 used is not.
    /// </summary>
    [JsonIgnore] public bool IsNearFreeLimit =>
        Plan is { Trialing: false } state &&
        state.IsFree &&
        Usage?.Limit is { } limit &&
        Usage.Used < limit &&
        (limit - Usage.Used) <= PreWallRemaining;

    /// True when the trial is ending or the free limit is near.
    [JsonIgnore] public bool IsUrgent => IsTrialEnding || IsNearFreeLimit;

    [JsonIgnore] public string RowTitle
    {
        get
        {
            if (Plan is null) return string.Empty;
            if (Plan.Trialing)
            {
                // A missing day count shows as "0 days", and exactly 1 uses the singular.
                var days = Plan.TrialDaysLeft ?? 0;
                return $"{Plan.DisplayTrialName} · {days} {(days == 1 ? "day" : "days")} left";
            }
            if (Usage?.Limit is { } limit)
            {
                return $"Free · {Usage.Used} of {limit} rewrites this month";
            }
            return "Free plan";
        }
    }
}

public sealed class PlanResponse
{
    [JsonPropertyName("data")] public PlanSnapshot? Data { get; set; }
}

/// <summary>
/// Persisted once-flags for the plan status block.
/// </summary>
public sealed class PlanNoticeState
{
    public bool TrialSeen { get; set; }
    public bool TrialEndingNotified { get; set; }
    public bool TrialEndedNotified { get; set; }
    public string? PreWallNotifiedMonth { get; set; }
}
