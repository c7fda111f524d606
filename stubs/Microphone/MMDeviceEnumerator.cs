// Stand-in for NAudio.Wasapi's Core Audio device enumeration (MMDeviceEnumerator, MMDeviceCollection, MMDevice,
// DataFlow, DeviceState): one active capture device, the stand-in microphone of QUAVIMEX_STANDIN_MICROPHONE.
using System.Collections;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Capture = 1,
}

[Flags]
public enum DeviceState
{
    Active = 1,
}

public class MMDeviceEnumerator : IDisposable
{
    public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
    {
        return new MMDeviceCollection(dataFlow == DataFlow.Capture && dwStateMask.HasFlag(DeviceState.Active) ? [MMDevice.StandInMicrophone()] : []);
    }

    public void Dispose()
    {
    }
}

public class MMDeviceCollection : IEnumerable<MMDevice>
{
    private readonly List<MMDevice> _devices;

    internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;

    public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MMDevice
{
    private MMDevice(string? wavePath) => WavePath = wavePath;

    public string ID => "standin-microphone";

    public string FriendlyName => WavePath is null ? "Stand-in microphone" : $"Stand-in microphone ({Path.GetFileName(WavePath)})";

    // The WAV file this microphone hears; null (unset, or no such file) = silence.
    internal string? WavePath { get; }

    internal static MMDevice StandInMicrophone()
    {
        var path = Environment.GetEnvironmentVariable("QUAVIMEX_STANDIN_MICROPHONE");
        return new MMDevice(string.IsNullOrEmpty(path) || !File.Exists(path) ? null : path);
    }
}
