/*
 * An immutable pair of an audio input device's identifier and display name, both set through the
 * constructor.
 */
namespace Quavimex.Services
{
    public sealed class VoiceAudioInputDevice
    {
        public VoiceAudioInputDevice(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
    }
}
