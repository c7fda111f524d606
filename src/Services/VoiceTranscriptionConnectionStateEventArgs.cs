/*
 * Event data reporting a voice transcription connection state together with an attempt number.
 * Callers that omit the attempt get zero, and both values are read-only.
 */
using System;

namespace Quavimex.Services
{
    public sealed class VoiceTranscriptionConnectionStateEventArgs : EventArgs
    {
        public VoiceTranscriptionConnectionStateEventArgs(
            VoiceTranscriptionConnectionState state,
            int attempt = 0)
        {
            State = state;
            Attempt = attempt;
        }

        public VoiceTranscriptionConnectionState State { get; }
        public int Attempt { get; }
    }
}
