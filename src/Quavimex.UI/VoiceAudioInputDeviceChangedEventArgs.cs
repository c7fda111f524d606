/*
 * Event data holding one device identifier string, set at construction and read-only afterwards.
 */
using System;

namespace Quavimex.UI;

public sealed class VoiceAudioInputDeviceChangedEventArgs : EventArgs
{
    public VoiceAudioInputDeviceChangedEventArgs(string deviceId)
    {
        // Stored as given, with no null or empty check.
        DeviceId = deviceId;
    }

    public string DeviceId { get; }
}
