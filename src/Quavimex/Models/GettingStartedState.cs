using System.Text.Json.Serialization;

namespace Quavimex.Models;

/// <summary>
/// Persisted progress of the tray's first-run "Getting started" checklist.
/// </summary>
public sealed class GettingStartedState
{
    /// <summary>A result was shown for text selected in an app other than Quavimex.</summary>
    public bool RewroteInRealApp { get; set; }

    /// <summary>A rewrite was accepted or copied.</summary>
    public bool AcceptedRewrite { get; set; }

    /// <summary>A starter rule was added during onboarding.</summary>
    public bool AddedStarterRule { get; set; }

    /// <summary>The user chose "Hide this list".</summary>
    public bool Dismissed { get; set; }

    /// <summary>Set when onboarding completes; the checklist never shows before that.</summary>
    public bool Armed { get; set; }

    /// <summary>Armed, not dismissed, and at least one step still open.</summary>
    [JsonIgnore]
    public bool ShouldShow =>
        Armed && !Dismissed && !(RewroteInRealApp && AcceptedRewrite && AddedStarterRule);
}
