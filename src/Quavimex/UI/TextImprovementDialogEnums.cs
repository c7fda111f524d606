/*
 * Defines the voice phases a text improvement dialog can show and the action it ends with; None is
 * the zero default.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Quavimex.Services;

namespace Quavimex.UI;

public enum TextImprovementDialogVoiceState
{
    Preparing,
    Recording,
    Reconnecting,
    Pausing,
    Paused,
    Transcribing,
    Error
}

public enum TextImprovementDialogAction
{
    None,
    Cancel,
    Copy,
    Replace
}
