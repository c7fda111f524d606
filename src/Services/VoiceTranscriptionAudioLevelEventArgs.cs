/*
 * Event data carrying one audio level value, fixed at construction and read-only afterwards.
 */
using System;

namespace Quavimex.Services
{
    public sealed class VoiceTranscriptionAudioLevelEventArgs : EventArgs
    {
        public VoiceTranscriptionAudioLevelEventArgs(float level)
        {
            Level = level;
        }

        public float Level { get; }
    }
}
