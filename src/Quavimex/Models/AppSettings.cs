using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Quavimex.Services;

namespace Quavimex.Models;

/// <summary>
/// Local app settings, persisted as <c>settings.json</c> under
/// <c>%APPDATA%\Quavimex</c> by the settings service. Local-only state:
/// property names stay PascalCase (no wire format).
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Persisted writing style: a prompt id, <see cref="RewriteOption.WorkflowWritingStyle"/>
    /// or <see cref="RewriteOption.AutoWritingStyle"/>.
    /// </summary>
    public string WritingStyle { get; set; } = RewriteOption.AutoWritingStyle;

    /// <summary>Workflow id; only meaningful when <see cref="WritingStyle"/> is "workflow".</summary>
    public string? SelectedWorkflowId { get; set; }

    /// <summary>Review rewrite shortcut (Ctrl+Shift+P).</summary>
    public HotkeyConfig Hotkey { get; set; } = CtrlShift(Keys.P);

    /// <summary>Instant rewrite shortcut (Ctrl+Shift+O).</summary>
    public HotkeyConfig InstantRewriteHotkey { get; set; } = CtrlShift(Keys.O);

    /// <summary>Canvas rewrite shortcut (Ctrl+Shift+K).</summary>
    public HotkeyConfig CanvasRewriteHotkey { get; set; } = CtrlShift(Keys.K);

    /// <summary>Voice dictation shortcut (Ctrl+Shift+Space).</summary>
    public HotkeyConfig VoiceHotkey { get; set; } = CtrlShift(Keys.Space);

    /// <summary>Mirrored into the HKCU Run registry value on every start.</summary>
    public bool LaunchAtStartup { get; set; } = true;

    /// <summary>Null in files written before onboarding existed; a new settings file writes true.</summary>
    public bool? ShowOnboarding { get; set; }

    public GettingStartedState GettingStarted { get; set; } = new();

    /// <summary>Speed preset; null means the backend default.</summary>
    [JsonConverter(typeof(RewriteReasoningEffortJsonConverter))]
    public RewriteReasoningEffort? RewriteReasoningEffort { get; set; }

    public string? CustomInstructions { get; set; }

    /// <summary>"Send app context" (Auto Context); off by default.</summary>
    public bool SendAppContext { get; set; }

    /// <summary>Off until the user turns it on or accepts the coaching hint.</summary>
    public bool RememberRewriteTargetsPerApp { get; set; }

    /// <summary>Keyed by <see cref="AppRewriteTargetPreference.NormalizeAppId"/>; created lazily.</summary>
    public Dictionary<string, AppRewriteTargetPreference>? AppRewriteTargets { get; set; }

    /// <summary>Created lazily by the coaching service.</summary>
    public RewriteCoachingState? RewriteCoaching { get; set; }

    public PlanNoticeState PlanNotices { get; set; } = new();

    /// <summary>Local mirror of the server's <c>memory_mode</c>.</summary>
    public MemoryMode MemoryLearningMode { get; set; } = MemoryMode.Off;

    public MemoryActivationMode MemoryLearningActivationMode { get; set; } = MemoryActivationMode.Suggest;

    public bool MemoryLearningDisclosureDismissed { get; set; }

    /// <summary><see cref="MemoryCandidate.CanonicalKey"/> values the user declined or already saved.</summary>
    public HashSet<string> SuppressedMemoryCandidateKeys { get; set; } = new(StringComparer.Ordinal);

    public VoiceResultMode VoiceResultMode { get; set; } = VoiceResultMode.Rewrite;

    /// <summary>Preferred capture device id; null means the system default device.</summary>
    public string? SelectedAudioInputDeviceId { get; set; }

    /// <summary>Random GUID for client events, created lazily.</summary>
    public string? TelemetryDeviceId { get; set; }

    /// <summary>"major.minor.build" of the last launched build.</summary>
    public string? LastLaunchedAppVersion { get; set; }

    public string? LastUpdateInstallAttemptVersion { get; set; }

    public DateTimeOffset? LastUpdateInstallAttemptAt { get; set; }

    private static HotkeyConfig CtrlShift(Keys key) => new()
    {
        Key = key,
        Modifiers = ModifierKeys.Control | ModifierKeys.Shift
    };
}
