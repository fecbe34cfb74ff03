// Stand-in for NAudio.Wasapi's WasapiCapture and WasapiLoopbackCapture (see Devices.cs): a capture
// delivers the device file's audio in its own format, in about 10 ms buffers at real-time pace on
// a background thread, then silence in the same format until it is stopped.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public class WasapiCapture : IDisposable
{
    private const int BufferMilliseconds = 10;

    private readonly byte[] _audio;
    private Thread? _thread;
    private volatile bool _stopping;

    public WasapiCapture(MMDevice captureDevice)
    {
        using var reader = new WaveFileReader(captureDevice.ID);
        // WASAPI hands out its mix format as a standard PCM or IEEE-float format.
        WaveFormat = reader.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : reader.WaveFormat;
        _audio = new byte[reader.Length];
        reader.ReadExactly(_audio);
    }

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        _stopping = false;
        _thread = new Thread(Pump) { IsBackground = true, Name = "Stand-in WASAPI capture" };
        _thread.Start();
    }

    public void StopRecording()
    {
        _stopping = true;
        if (_thread is { } thread && thread != Thread.CurrentThread) thread.Join();
        _thread = null;
        RecordingStopped?.Invoke(this, new StoppedEventArgs());
    }

    public void Dispose() => _stopping = true;

    private void Pump()
    {
        var chunk = Math.Max(WaveFormat.BlockAlign, WaveFormat.AverageBytesPerSecond / 1000 * BufferMilliseconds / WaveFormat.BlockAlign * WaveFormat.BlockAlign);
        var clock = System.Diagnostics.Stopwatch.StartNew();
        for (long sent = 0, buffers = 0; !_stopping; buffers++)
        {
            var buffer = new byte[chunk];
            var fromFile = (int)Math.Clamp(_audio.Length - sent, 0, chunk);
            Array.Copy(_audio, sent, buffer, 0, fromFile);
            sent += fromFile;
            DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, chunk));

            var due = TimeSpan.FromMilliseconds((buffers + 1) * BufferMilliseconds) - clock.Elapsed;
            if (due > TimeSpan.Zero) Thread.Sleep(due);
        }
    }
}

/// <summary>Records what the default render endpoint plays: here, the system-audio file.</summary>
public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture(MMDevice captureDevice)
        : base(captureDevice)
    {
    }
}
