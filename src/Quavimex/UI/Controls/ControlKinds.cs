/*
 * Defines the enums that UI controls use to choose an icon and whether it is drawn regular or
 * filled, the tone of a status badge, and the visual treatment of a settings group.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Quavimex.UI.Controls;

public enum AppIconKind
{
    Edit,
    Keyboard,
    Microphone,
    BrainCircuit,
    PlugConnected,
    Settings,
    Flash,
    DocumentEdit,
    Sparkle,
    BranchFork,
    TextEffects,
    Gauge,
    Person,
    SignOut,
    ArrowSync,
    Save,
    Delete,
    Dismiss,
    CheckmarkCircle,
    Pause,
    Play,
    Stop,
    Power,
    Rocket,
    Info,
    Chat,
    Lightbulb,
    Pin,
    Clock,
    ChevronLeft,
    ChevronRight,
    Add,
    Warning,
    ThumbLike,
    ThumbDislike,
    CloudOff,
    ShieldLock,
    DismissCircle
}

/// <summary>
/// Regular is value 0, so it is the default for an unset field of this type.
/// </summary>
public enum AppIconVariant
{
    Regular,
    Filled
}

/// <summary>
/// Neutral is value 0, so it is the default badge tone when none is set.
/// </summary>
public enum StatusBadgeKind
{
    Neutral,
    Info,
    Success,
    Warning,
    Error
}

public enum SettingsGroupTreatment
{
    Standard,
    Elevated,
    Attention
}
