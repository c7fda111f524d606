/*
 * Chooses whether voice input is rewritten or returned only as a transcript.
 */
using NAudio.Wave;
using System.Text.Json;

namespace Quavimex.Models;

public enum VoiceResultMode
{
    Rewrite,
    TranscriptOnly
}
