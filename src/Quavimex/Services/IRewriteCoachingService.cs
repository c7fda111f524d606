using Quavimex.Models;

namespace Quavimex.Services;

/// <summary>
/// Owns the rare non-blocking rewrite-flow teaching hints.
/// </summary>
public interface IRewriteCoachingService
{
    /// <summary>
    /// Called when a rewrite preview is accepted for this app and target.
    /// </summary>
    Task RecordPreviewAcceptanceAsync(string appId, AppRewriteTargetPreference target);
    /// <summary>
    /// Returns null when no hint is presented; hints are optional and must not block the rewrite.
    /// </summary>
    Task<RewriteCoachingHint?> TryPresentHintAsync(string appId, string appName, AppRewriteTargetPreference target, string instantShortcut);
    Task AcceptHintAsync(RewriteCoachingHint hint);

    /// <summary>True when any learning hint has been presented.</summary>
    Task<bool> HasPresentedHintsAsync();
    Task ResetAsync();
}
