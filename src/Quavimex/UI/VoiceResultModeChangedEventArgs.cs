/*
 * Carries the voice result mode picked in the text improvement dialog's mode picker.
 */
using Quavimex.Models;

namespace Quavimex.UI;

public sealed class VoiceResultModeChangedEventArgs : EventArgs
{
    public VoiceResultModeChangedEventArgs(VoiceResultMode mode)
    {
        Mode = mode;
    }

    public VoiceResultMode Mode { get; }
}
