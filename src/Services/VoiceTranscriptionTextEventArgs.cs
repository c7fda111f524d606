/*
 * Event data carrying one transcript string, set in the constructor and exposed read-only.
 */
using System;

namespace Quavimex.Services
{
    public sealed class VoiceTranscriptionTextEventArgs : EventArgs
    {
        public VoiceTranscriptionTextEventArgs(string transcript)
        {
            Transcript = transcript;
        }

        public string Transcript { get; }
    }
}
