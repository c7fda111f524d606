// Stand-in for NAudio.Wasapi's WasapiCapture: records from the stand-in microphone, i.e. delivers the WAV file's data
// in real time in ~100 ms DataAvailable chunks in the file's own format, then silence, until StopRecording
// (silence only, 48 kHz IEEE float stereo like a shared-mode WASAPI device, when no file is set or there is none).
// Events are raised on the capture thread, as WASAPI capture does.
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiCapture : IDisposable
{
    private readonly MMDevice _device;
    private Thread? _thread;
    private volatile bool _stopRequested;

    public WasapiCapture()
        : this(MMDevice.StandInMicrophone())
    {
    }

    public WasapiCapture(MMDevice captureDevice)
    {
        _device = captureDevice;
        if (_device.WavePath is null)
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        }
        else
        {
            using var reader = new WaveFileReader(_device.WavePath);
            WaveFormat = reader.WaveFormat;
        }
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public WaveFormat WaveFormat { get; }

    public void StartRecording()
    {
        if (_thread is not null)
            throw new InvalidOperationException("Previous recording still in progress");
        var reader = _device.WavePath is null ? null : new WaveFileReader(_device.WavePath);
        _stopRequested = false;
        _thread = new Thread(() => CaptureThread(reader)) { IsBackground = true, Name = "WasapiCapture (stand-in)" };
        _thread.Start();
    }

    public void StopRecording() => _stopRequested = true;

    private void CaptureThread(WaveFileReader? reader)
    {
        Exception? error = null;
        try
        {
            var chunkBytes = Math.Max(WaveFormat.BlockAlign, WaveFormat.AverageBytesPerSecond / 10 / WaveFormat.BlockAlign * WaveFormat.BlockAlign);
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (long chunk = 1; !_stopRequested; chunk++)
            {
                var wait = chunk * 100 - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
                if (_stopRequested)
                    break;
                var buffer = new byte[chunkBytes];
                var read = 0;
                while (reader is not null && read < chunkBytes)
                {
                    var n = reader.Read(buffer, read, chunkBytes - read);
                    if (n <= 0)
                    {
                        reader.Dispose();
                        reader = null;
                    }
                    read += Math.Max(n, 0);
                }
                // After the file: zero bytes of the same format, i.e. silence (PCM and IEEE float alike).
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, chunkBytes));
            }
        }
        catch (Exception ex)
        {
            error = ex;
        }
        finally
        {
            reader?.Dispose();
            _thread = null;
        }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose()
    {
        StopRecording();
        var thread = _thread;
        if (thread is not null && thread != Thread.CurrentThread)
            thread.Join(1000);
    }
}
