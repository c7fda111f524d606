using System;
using System.Text.Json.Serialization;
using Quavimex.Models;

// Root namespace on purpose: both Quavimex.Services (IAppRewriteTargetService) and
// Quavimex.Models (RewriteCoaching) name this type without a using directive.
namespace Quavimex;

/// <summary>
/// A rewrite target remembered for one app (prompt or workflow; Auto is never remembered).
/// Persisted locally in <see cref="AppSettings.AppRewriteTargets"/> and in the coaching streaks.
/// </summary>
public sealed class AppRewriteTargetPreference
{
    public RewriteOptionKind Kind { get; set; }

    /// <summary>Prompt slug or workflow id; compared ordinally with <see cref="RewriteOption.Id"/>.</summary>
    public string TargetId { get; set; } = string.Empty;

    /// <summary>Display title, e.g. for "Remember {Title} for {app}?".</summary>
    public string Title { get; set; } = string.Empty;

    [JsonIgnore]
    public bool IsUsable => Kind != RewriteOptionKind.Auto && !string.IsNullOrWhiteSpace(TargetId);

    /// <summary>Same target: same kind and same id. The title is only a label.</summary>
    public bool Matches(AppRewriteTargetPreference? other) =>
        other is not null
        && Kind == other.Kind
        && string.Equals(TargetId, other.TargetId, StringComparison.Ordinal);

    /// <summary>Lower-case, trimmed app id (e.g. "slack.exe"); "" for a blank id.</summary>
    public static string NormalizeAppId(string? appId) =>
        string.IsNullOrWhiteSpace(appId) ? string.Empty : appId.Trim().ToLowerInvariant();

    public static AppRewriteTargetPreference FromOption(RewriteOption option) =>
        Create(option.Kind, option.Id, option.Title);

    public static AppRewriteTargetPreference Create(RewriteOptionKind kind, string id, string title) => new()
    {
        Kind = kind,
        TargetId = id ?? string.Empty,
        Title = string.IsNullOrWhiteSpace(title) ? id ?? string.Empty : title
    };
}
