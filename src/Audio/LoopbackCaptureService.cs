/*
 * Captures what the default playback endpoint plays and writes it as PCM frames to a bounded
 * channel with a single reader. Start and Stop set _running and, under _gate, open or close a
 * WasapiLoopbackCapture. The capture's DataAvailable callback downmixes each buffer into the _mono
 * list, and EmitFrame resamples from it by linear interpolation. Recording errors, and endpoint
 * notifications for the device in use, schedule a delayed restart. A counter limits these
 * restarts, and each emitted frame or Start resets it.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Events;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace InterviewCopilot.Core.Audio;

/// <summary>
/// The far end of the call: WASAPI loopback of the default render endpoint, turned into the same
/// 16 kHz/16-bit/mono 20 ms frames as <see cref="MicrophoneCaptureService"/>, with the same
/// start/stop, restart and device-notification lifecycle. Every frame's level is handed to the
/// <see cref="EchoGate"/>, which is what silences the microphone while the interviewer talks.
/// </summary>
public sealed class LoopbackCaptureService : IAudioCaptureSource, IMMNotificationClient
{
    /// <summary>
    /// Allows up to three restarts in a row, delayed by 0, 400 and 800 ms (RestartBackoffMs times
    /// the attempt number minus one). A fourth request publishes the lost-capture status instead.
    /// </summary>
    const int MaxRestartAttempts = 3;
    const int RestartBackoffMs = 400;

    /// <summary>
    /// Holds 256 frames. When the reader falls behind, the oldest frame is dropped, so the writer
    /// in EmitFrame is never blocked.
    /// </summary>
    readonly Channel<AudioFrame> _frames = Channel.CreateBounded<AudioFrame>(new BoundedChannelOptions(256)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.DropOldest,
    });

    readonly IEventBus _bus;
    readonly EchoGate _echoGate;
    readonly ILogger<LoopbackCaptureService> _logger;
    /// <summary>
    /// Downmixed source samples not yet consumed. The initial capacity of 48000 is one second at a
    /// 48 kHz source.
    /// </summary>
    readonly List<float> _mono = new(48000);
    /// <summary>
    /// Guards opening and closing the capture. The methods named Unsafe expect the caller to hold
    /// it.
    /// </summary>
    readonly object _gate = new();
    readonly CancellationTokenSource _lifetime = new();

    MMDeviceEnumerator? _enumerator;
    WasapiLoopbackCapture? _capture;
    WaveFormat? _format;
    AntiAliasLowPass? _filter;
    /// <summary>
    /// Fractional index into _mono of the next output sample. It keeps its fraction between frames.
    /// </summary>
    double _readPos;
    /// <summary>
    /// Source samples per output sample, for example 48000 / 16000 = 3 for a 48 kHz device.
    /// </summary>
    double _step;
    bool _unsupportedFormatReported;
    DateTime _startedUtc;
    /// <summary>
    /// Volatile because it is read on notification, capture and restart threads, outside the lock.
    /// </summary>
    volatile bool _running;
    volatile string _deviceId = string.Empty;
    /// <summary>
    /// Consecutive restart requests since the last Start, Stop or emitted frame.
    /// </summary>
    int _restartAttempts;
    /// <summary>
    /// Set to 1 by the first DisposeAsync, so later calls return at once.
    /// </summary>
    int _disposed;
    long _totalSourceBytes;
    long _totalOutputFrames;

    public LoopbackCaptureService(IEventBus bus, EchoGate echoGate, ILogger<LoopbackCaptureService> logger)
    {
        _bus = bus;
        _echoGate = echoGate;
        _logger = logger;
    }

    public AudioSourceKind Kind => AudioSourceKind.Loopback;
    public Speaker Speaker => Speaker.Interviewer;
    public string DeviceName { get; private set; } = "(none)";
    public string SourceFormat { get; private set; } = "(none)";
    public double LastRmsDb { get; private set; } = AudioFormat.RmsFloorDb;
    public long TotalSourceBytes => Interlocked.Read(ref _totalSourceBytes);
    public long TotalOutputFrames => Interlocked.Read(ref _totalOutputFrames);

    /// <summary>
    /// Resets the restart budget, so a manual start after the budget is exhausted gets three fresh
    /// attempts.
    /// </summary>
    public void Start()
    {
        _running = true;
        lock (_gate)
        {
            Interlocked.Exchange(ref _restartAttempts, 0);
            StartCaptureUnsafe();
        }
    }

    /// <summary>
    /// Clearing _running first makes a pending restart task skip StartCaptureUnsafe. Clearing
    /// _deviceId stops removal and state notifications from matching the old device.
    /// </summary>
    public void Stop()
    {
        _running = false;
        lock (_gate)
        {
            StopCaptureUnsafe();
            _deviceId = string.Empty;
            Interlocked.Exchange(ref _restartAttempts, 0);
            LastRmsDb = AudioFormat.RmsFloorDb;
        }
    }

    /// <summary>
    /// Completes when DisposeAsync completes the writer. Only one reader is expected, matching
    /// SingleReader.
    /// </summary>
    public async IAsyncEnumerable<AudioFrame> Frames([EnumeratorCancellation] CancellationToken ct)
    {
        await foreach (var frame in _frames.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            yield return frame;
    }

    // A fresh device from the current default endpoint each time, as the microphone does.
    void StartCaptureUnsafe()
    {
        // Tears down any current capture first, so a restart does not leave the previous one
        // recording.
        StopCaptureUnsafe();
        try
        {
            // The enumerator and its notification registration are created once and kept until
            // DisposeAsync.
            if (_enumerator is null)
            {
                _enumerator = new MMDeviceEnumerator();
                _enumerator.RegisterEndpointNotificationCallback(this);
            }
            var device = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            _deviceId = device.ID;
            DeviceName = device.FriendlyName;

            var capture = new WasapiLoopbackCapture(device);
            _capture = capture;
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;
            _format = capture.WaveFormat;
            _step = _format.SampleRate / (double)AudioFormat.OutputSampleRate;
            // The low-pass filter is built only when the source rate is above the output rate,
            // that is, when the code is downsampling.
            _filter = _format.SampleRate > AudioFormat.OutputSampleRate ? new AntiAliasLowPass(_format.SampleRate) : null;
            SourceFormat = $"{_format.Encoding} {_format.SampleRate}Hz {_format.BitsPerSample}b {_format.Channels}ch";
            // Resampler state is reset for each new capture, so samples from a previous device or
            // format are not mixed in.
            _mono.Clear();
            _readPos = 0;
            _unsupportedFormatReported = false;
            _startedUtc = DateTime.UtcNow;
            capture.StartRecording();
            _logger.LogInformation("System audio started: device={Device} source={Src}", DeviceName, SourceFormat);
        }
        catch (Exception ex)
        {
            // The partly built capture is torn down, and the status asks the user to Pause and
            // Start. No restart is scheduled from here, so a failed automatic restart ends the
            // attempts.
            _logger.LogError(ex, "System-audio capture could not start on device {Device}", DeviceName);
            StopCaptureUnsafe();
            DeviceName = "(system audio unavailable)";
            _bus.Publish(new StatusEvent("audio", StatusLevel.Error,
                "System audio capture unavailable — check the output device, then press Pause and Start",
                "Status_LoopbackCaptureFailed"));
        }
    }

    void StopCaptureUnsafe()
    {
        // _capture is cleared before stopping, so OnDataAvailable, which returns on a null
        // _capture, ignores buffers that arrive late.
        if (_capture is not { } capture) return;
        _capture = null;
        try { capture.StopRecording(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Stopping system-audio capture failed"); }
        capture.DataAvailable -= OnDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        capture.Dispose();
    }

    void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Runs on the capture's thread without taking _gate.
        if (_capture is null || e.BytesRecorded <= 0 || _format is not { } format) return;
        Interlocked.Add(ref _totalSourceBytes, e.BytesRecorded);
        // A false result means the encoding, bit depth or channel count is not handled. The status
        // is published once per capture start, and later buffers are dropped silently.
        if (!PcmDownmix.TryAppendMono(_mono, e.Buffer.AsSpan(0, e.BytesRecorded), format.Encoding, format.BitsPerSample, format.Channels, _filter))
        {
            if (_unsupportedFormatReported) return;
            _unsupportedFormatReported = true;
            _bus.Publish(new StatusEvent("audio", StatusLevel.Error,
                $"System audio format {SourceFormat} unsupported — the interviewer will not be transcribed",
                "Status_LoopbackFormatUnsupported"));
            return;
        }
        // A frame is cut once every one of its 320 interpolated samples has both neighbours.
        while (_readPos + _step * AudioFormat.FrameSamples + 1 < _mono.Count) EmitFrame();
    }

    /// <summary>
    /// Worked example with _step 3 and _readPos 0.5: output sample i blends _mono[3i] and
    /// _mono[3i+1] half and half. After 320 samples, _readPos is 960.5, so 960 samples are removed
    /// and _readPos becomes 0.5.
    /// </summary>
    void EmitFrame()
    {
        var pcm = new byte[AudioFormat.FrameBytes];
        for (var i = 0; i < AudioFormat.FrameSamples; i++, _readPos += _step)
        {
            var i0 = (int)_readPos;
            var v = _mono[i0] + (_mono[i0 + 1] - _mono[i0]) * (float)(_readPos - i0);
            // Clamping before scaling makes an overshoot saturate at ±32767 instead of wrapping
            // when cast to short.
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2), (short)(Math.Clamp(v, -1f, 1f) * 32767f));
        }
        // Consumed samples go, and the read position keeps its fraction.
        var consumed = (int)_readPos;
        _mono.RemoveRange(0, consumed);
        _readPos -= consumed;

        LastRmsDb = MicrophoneCaptureService.ComputePcm16RmsDb(pcm);
        _echoGate.ObserveFarEnd(LastRmsDb);
        Interlocked.Increment(ref _totalOutputFrames);
        // Producing a frame shows the capture is working, so the restart budget is reset.
        Interlocked.Exchange(ref _restartAttempts, 0);
        // The timestamp counts from this capture's start, so it restarts at zero after each
        // restart.
        _frames.Writer.TryWrite(new AudioFrame(pcm, DateTime.UtcNow - _startedUtc));
    }

    void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A stop without an exception, such as a requested one, needs no restart.
        if (e.Exception is null) return;
        _logger.LogError(e.Exception, "System-audio recording stopped with exception");
        if (_running) RequestRestart("recording stopped", announce: true);
    }

    void RequestRestart(string reason, bool announce)
    {
        // The counter rises before the task is scheduled, so several notifications for one change
        // each use up an attempt.
        var attempt = Interlocked.Increment(ref _restartAttempts);
        if (attempt > MaxRestartAttempts)
        {
            _logger.LogError("System-audio restart budget exhausted after {Attempts} attempts ({Reason})", MaxRestartAttempts, reason);
            _bus.Publish(new StatusEvent("audio", StatusLevel.Error,
                "System audio capture stopped and could not be restarted — press Pause then Start", "Status_LoopbackCaptureLost"));
            return;
        }
        if (announce)
            _bus.Publish(new StatusEvent("audio", StatusLevel.Warning, "System audio capture interrupted — restarting", "Status_LoopbackCaptureRestarting"));
        // Off the notification thread, with the same linear backoff as the microphone.
        _ = Task.Run(async () =>
        {
            try
            {
                // The delay is cancelled through _lifetime when DisposeAsync runs.
                await Task.Delay(RestartBackoffMs * (attempt - 1), _lifetime.Token).ConfigureAwait(false);
                lock (_gate)
                {
                    // _running is checked again under the lock because Stop or DisposeAsync may
                    // have run during the delay.
                    if (_running) StartCaptureUnsafe();
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException)
            {
                // Shutting down.
            }
        }, CancellationToken.None);
    }

    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        // Only the render, multimedia default matters, which is the endpoint StartCaptureUnsafe
        // opens. A notification naming the device already in use is ignored.
        if (_running && flow == DataFlow.Render && role == Role.Multimedia && defaultDeviceId != _deviceId)
            RequestRestart("default device changed", announce: false);
    }

    void IMMNotificationClient.OnDeviceRemoved(string deviceId)
    {
        // Device IDs are compared ignoring case, both here and in the state-change handler.
        if (_running && string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
            RequestRestart("device removed", announce: false);
    }

    void IMMNotificationClient.OnDeviceStateChanged(string? deviceId, DeviceState newState)
    {
        // Any state other than Active on the current device triggers a restart, which reopens
        // whatever is now the default endpoint.
        if (_running && newState != DeviceState.Active && string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
            RequestRestart("device state changed", announce: false);
    }

    void IMMNotificationClient.OnDeviceAdded(string deviceId)
    {
    }

    void IMMNotificationClient.OnPropertyValueChanged(string? pwstrDeviceId, PropertyKey key)
    {
    }

    /// <summary>
    /// Cancels pending restarts before taking the lock. It then unregisters the notifications and
    /// completes the channel, so Frames readers finish.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _running = false;
        await _lifetime.CancelAsync().ConfigureAwait(false);
        lock (_gate)
        {
            StopCaptureUnsafe();
            _enumerator?.UnregisterEndpointNotificationCallback(this);
            _enumerator?.Dispose();
            _enumerator = null;
        }
        _frames.Writer.TryComplete();
        // A restart task that hits the disposed source catches ObjectDisposedException.
        _lifetime.Dispose();
    }
}
