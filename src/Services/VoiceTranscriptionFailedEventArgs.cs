/*
 * Event data for a failed transcription: an error kind plus a title and a message. All three are
 * supplied to the constructor and cannot change afterwards.
 */
using System;

namespace Quavimex.Services
{
    public sealed class VoiceTranscriptionFailedEventArgs : EventArgs
    {
        public VoiceTranscriptionFailedEventArgs(
            VoiceTranscriptionErrorKind kind,
            string title,
            string message)
        {
            Kind = kind;
            Title = title;
            Message = message;
        }

        public VoiceTranscriptionErrorKind Kind { get; }
        public string Title { get; }
        public string Message { get; }
    }
}
