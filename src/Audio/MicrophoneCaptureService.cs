/*
 * Captures the default communications microphone through WASAPI, downmixes each buffer to mono,
 * resamples it by linear interpolation to the fixed output rate and queues fixed-size PCM16 frames
 * in a bounded channel that one consumer drains through Frames. Capture callbacks and endpoint
 * notifications arrive on other threads, so starting, stopping, restarting and disposing are
 * serialized on _gate, while the volatile _running flag tells notification handlers and queued
 * restarts whether to act. Stream errors, removal of the captured device, that device leaving the
 * active state and a change of default device all go through RequestRestart, which retries after a
 * growing delay within a capped budget. The budget is reset by Start, Stop or the next emitted
 * frame. Each frame also updates a smoothed RMS level and passes through the echo gate before it
 * is queued.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;

namespace InterviewCopilot.Core.Audio;

public sealed class MicrophoneCaptureService : IAudioCaptureSource, IAsyncDisposable, IMMNotificationClient
{
    const int FrameBufferCapacity = 256;
    /// <summary>
    /// RequestRestart counts attempts against this: the fourth consecutive attempt publishes an
    /// error and schedules nothing.
    /// </summary>
    const int MaxRestartAttempts = 3;
    /// <summary>
    /// QueueRestart waits this times (attempt - 1): attempt 1 restarts at once, attempt 2 after 400
    /// ms, attempt 3 after 800 ms.
    /// </summary>
    const int RestartBackoffMs = 400;

    /// <summary>
    /// With DropOldest a full channel discards its oldest frame instead of refusing the write, so
    /// EmitFrame's TryWrite keeps the newest audio while the consumer lags; frames are written only
    /// from EmitFrame and read only through Frames.
    /// </summary>
    readonly Channel<AudioFrame> _frames = Channel.CreateBounded<AudioFrame>(new BoundedChannelOptions(FrameBufferCapacity)
    {
        SingleReader = true,
        SingleWriter = true,
        FullMode = BoundedChannelFullMode.DropOldest,
    });

    readonly ILogger<MicrophoneCaptureService> _logger;
    readonly IEventBus _bus;
    readonly EchoGate _echoGate;
    /// <summary>
    /// Mono samples at the source rate waiting to be resampled; EmitFrame trims the consumed
    /// prefix.
    /// </summary>
    readonly List<float> _monoSrc = new(48000);
    /// <summary>
    /// Output frame being filled; _outOffset is the index of its next sample, and a partial frame
    /// survives between capture callbacks.
    /// </summary>
    readonly short[] _outFrame = new short[AudioFormat.FrameSamples];
    readonly object _gate = new();
    readonly CancellationTokenSource _lifetime = new();

    MMDeviceEnumerator? _enumerator;
    WasapiCapture? _capture;

    /// <summary>
    /// Fractional read position into _monoSrc; _srcStep is source samples per output sample, so a
    /// 48000 Hz source feeding a 16000 Hz output would advance 3.0 per output sample.
    /// </summary>
    double _srcReadPos;
    double _srcStep;
    int _srcChannels;
    int _srcSampleRate;
    WaveFormatEncoding _srcEncoding;
    int _srcBitsPerSample;
    AntiAliasLowPass? _filter;
    bool _unsupportedFormatReported;
    int _outOffset;
    int _disposed;
    DateTime _startedUtc;
    bool _hasRmsSample;
    int _framesSinceLog;
    int _echoSilencedFrames;
    long _totalSourceBytes;
    long _totalOutputFrames;
    /// <summary>
    /// Read without the lock by notification handlers and by queued restarts, which is why it is
    /// volatile.
    /// </summary>
    volatile bool _running;
    int _restartAttempts;
    double _rmsAvg = AudioFormat.RmsFloorDb;

    // The MMDevice ID of the device currently captured, used to recognise the default-device and
    // device-removed notifications that apply to our own capture.
    volatile string _deviceId = string.Empty;

    public double LastRmsDb { get; private set; } = AudioFormat.RmsFloorDb;
    public string DeviceName { get; private set; } = "(none)";
    public string SourceFormat { get; private set; } = "(none)";
    public AudioSourceKind Kind => AudioSourceKind.Microphone;
    public Speaker Speaker => Speaker.User;
    public long TotalSourceBytes => Interlocked.Read(ref _totalSourceBytes);
    public long TotalOutputFrames => Interlocked.Read(ref _totalOutputFrames);

    internal bool IsCapturing => _capture is not null;

    public MicrophoneCaptureService(IEventBus bus, EchoGate echoGate, ILogger<MicrophoneCaptureService> logger)
    {
        _bus = bus;
        _echoGate = echoGate;
        _logger = logger;
    }

    /// <summary>
    /// Sets _running before taking the lock and resets the restart budget; the result of
    /// StartCaptureUnsafe is ignored, so a failed start is left to the status it publishes.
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

    public void Stop()
    {
        // Cleared first so a queued restart that gets the lock afterwards sees _running false and
        // returns without recapturing.
        _running = false;
        lock (_gate)
        {
            StopCaptureUnsafe();
            _deviceId = string.Empty;
            Interlocked.Exchange(ref _restartAttempts, 0);
            ResetLevel();
        }
    }

    // Captures the capture format and opens a FRESH MMDevice from the *current* default endpoint
    // id rather than caching one. An endpoint that went missing and reappeared has a new COM
    // interface; reusing a wrapper captured at Start() would keep reading from the stale interface.
    bool StartCaptureUnsafe()
    {
        // The caller must hold _gate; tearing down any current capture first lets both Start and
        // the restart path use this method.
        StopCaptureUnsafe();
        ResetLevel();
        try
        {
            // The enumerator is created and registered for endpoint notifications once, then kept
            // across restarts until DisposeAsync unregisters it.
            if (_enumerator is null)
            {
                _enumerator = new MMDeviceEnumerator();
                _enumerator.RegisterEndpointNotificationCallback(this);
            }
            MMDevice dev = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            _deviceId = dev.ID;
            DeviceName = dev.FriendlyName;

            WasapiCapture capture = new(dev);
            _capture = capture;
            capture.DataAvailable += OnDataAvailable;
            capture.RecordingStopped += OnRecordingStopped;

            // The format is read before StartRecording so OnDataAvailable never sees the fields of
            // an older device; the low-pass filter is created only when downsampling.
            WaveFormat wf = capture.WaveFormat;
            _srcEncoding = wf.Encoding;
            _srcBitsPerSample = wf.BitsPerSample;
            _srcChannels = wf.Channels;
            _srcSampleRate = wf.SampleRate;
            _srcStep = _srcSampleRate / (double)AudioFormat.OutputSampleRate;
            _filter = _srcSampleRate > AudioFormat.OutputSampleRate ? new AntiAliasLowPass(_srcSampleRate) : null;
            SourceFormat = $"{_srcEncoding} {_srcSampleRate}Hz {_srcBitsPerSample}b {_srcChannels}ch";
            // Clearing the resampler state keeps leftover samples of the previous device out of
            // the first frames of the new one.
            _monoSrc.Clear();
            _srcReadPos = 0;
            _outOffset = 0;
            _unsupportedFormatReported = false;
            _echoSilencedFrames = 0;
            _startedUtc = DateTime.UtcNow;
            capture.StartRecording();
            _logger.LogInformation("Microphone started: device={Device} source={Src} step={Step:F4}", DeviceName, SourceFormat, _srcStep);
            return true;
        }
        catch (Exception ex)
        {
            // A failure here only logs, tears down any partial capture and publishes an error;
            // nothing is rescheduled, so a failed queued restart ends the retry chain.
            _logger.LogError(ex, "Microphone capture could not start on device {Device}", DeviceName);
            StopCaptureUnsafe();
            DeviceName = "(microphone unavailable)";
            ResetLevel();
            _bus.Publish(new StatusEvent("audio", StatusLevel.Error,
                "Microphone capture unavailable — check the input device, then press Pause and Start",
                "Status_MicCaptureFailed"));
            return false;
        }
    }

    void StopCaptureUnsafe()
    {
        if (_capture is null)
        {
            return;
        }

        WasapiCapture capture = _capture;
        // _capture is cleared before stopping so OnDataAvailable, which returns when _capture is
        // null, drops buffers arriving during teardown.
        _capture = null;
        try
        {
            capture.StopRecording();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stopping microphone capture failed");
        }

        capture.DataAvailable -= OnDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        try
        {
            capture.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Disposing microphone capture failed");
        }
    }

    void ResetLevel()
    {
        _rmsAvg = AudioFormat.RmsFloorDb;
        LastRmsDb = AudioFormat.RmsFloorDb;
        _hasRmsSample = false;
    }

    // Shared recovery path for the failure modes: the capture stream stopping with an error,
    // the captured device being removed or leaving the active state, or the default capture device
    // changing. Announces the interruption when asked and retries within a capped budget.
    void RequestRestart(string reason, bool announce)
    {
        // Incremented atomically because stream errors and several notifications can request a
        // restart concurrently; once above the budget the counter stays there until Start, Stop or
        // an emitted frame resets it.
        int attempt = Interlocked.Increment(ref _restartAttempts);
        if (attempt > MaxRestartAttempts)
        {
            _logger.LogError("Microphone capture restart budget exhausted after {Attempts} attempts ({Reason})", MaxRestartAttempts, reason);
            _bus.Publish(new StatusEvent("audio", StatusLevel.Error,
                "Microphone capture stopped and could not be restarted — press Pause then Start",
                "Status_MicCaptureLost"));
            return;
        }
        if (announce)
        {
            _bus.Publish(new StatusEvent("audio", StatusLevel.Warning,
                "Microphone capture interrupted — restarting",
                "Status_MicCaptureRestarting"));
        }
        QueueRestart(reason, attempt);
    }

    void QueueRestart(string reason, int attempt)
    {
        // Runs on the thread pool so the notification or capture callback returns without taking
        // _gate; the backoff delay is cancelled through _lifetime during disposal.
        _ = Task.Run(async () =>
        {
            try
            {
                if (attempt > 1)
                {
                    await Task.Delay(RestartBackoffMs * (attempt - 1), _lifetime.Token).ConfigureAwait(false);
                }
                lock (_gate)
                {
                    // Rechecked under the lock so a Stop or DisposeAsync that ran during the delay
                    // wins over the pending restart.
                    if (!_running)
                    {
                        return;
                    }
                    StartCaptureUnsafe();
                }
            }
            catch (OperationCanceledException)
            {
                // Shutting down.
            }
            catch (ObjectDisposedException)
            {
                // Lifetime source disposed during shutdown.
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Microphone capture restart failed ({Reason})", reason);
            }
        }, CancellationToken.None);
    }

    public async IAsyncEnumerable<AudioFrame> Frames([EnumeratorCancellation] CancellationToken ct)
    {
        // Ends when DisposeAsync completes the writer; cancelling ct ends the enumeration with
        // OperationCanceledException.
        await foreach (AudioFrame frame in _frames.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            yield return frame;
        }
    }

    void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // After each callback's samples are appended, the loop produces as many whole frames as
        // the buffered samples allow and keeps the remainder for the next callback.
        if (_capture is null || e.BytesRecorded <= 0)
        {
            return;
        }
        Interlocked.Add(ref _totalSourceBytes, e.BytesRecorded);
        AppendMono(e.Buffer.AsSpan(0, e.BytesRecorded));
        while (TryProduceFrame())
        {
        }
    }

    void AppendMono(ReadOnlySpan<byte> raw)
    {
        // Unsupported formats append nothing, and ReportUnsupportedFormat raises the error only
        // once per capture start.
        if (PcmDownmix.TryAppendMono(_monoSrc, raw, _srcEncoding, _srcBitsPerSample, _srcChannels, _filter))
        {
            return;
        }
        ReportUnsupportedFormat();
    }

    void ReportUnsupportedFormat()
    {
        if (_unsupportedFormatReported)
        {
            return;
        }

        _unsupportedFormatReported = true;
        _logger.LogError("Microphone source format {SourceFormat} is not supported by the downmix; no audio will be transcribed", SourceFormat);
        _bus.Publish(new StatusEvent("audio", StatusLevel.Error,
            $"Microphone format {SourceFormat} unsupported — your side will not be transcribed",
            "Status_MicFormatUnsupported"));
    }

    bool TryProduceFrame()
    {
        // Last source index interpolation will touch to finish the current frame; the count must
        // exceed it so the i1 neighbour exists, e.g. readPos 0, step 3 and 10 samples left need
        // more than 30 buffered samples.
        int needed = (int)Math.Ceiling(_srcReadPos + _srcStep * (AudioFormat.FrameSamples - _outOffset));
        if (_monoSrc.Count <= needed)
        {
            return false;
        }
        while (_outOffset < AudioFormat.FrameSamples)
        {
            int i0 = (int)_srcReadPos;
            int i1 = i0 + 1;
            if (i1 >= _monoSrc.Count)
            {
                return false;
            }
            // Linear interpolation between neighbours: at readPos 2.25 with a = 0.2 and b = 0.6
            // the output is 0.2 + 0.4 × 0.25 = 0.3.
            double frac = _srcReadPos - i0;
            float a = _monoSrc[i0];
            float b = _monoSrc[i1];
            float v = (float)(a + (b - a) * frac);
            // Clamping keeps v × 32767 within short range so the cast cannot wrap; 1.0 maps to
            // 32767.
            if (v > 1f)
            {
                v = 1f;
            }
            else if (v < -1f)
            {
                v = -1f;
            }
            _outFrame[_outOffset++] = (short)(v * 32767f);
            _srcReadPos += _srcStep;
        }

        EmitFrame();
        return true;
    }

    void EmitFrame()
    {
        // Writes each sample little-endian, low byte first: -2 (0xFFFE) becomes 0xFE, 0xFF.
        Span<byte> bytes = stackalloc byte[AudioFormat.FrameBytes];
        for (int i = 0; i < AudioFormat.FrameSamples; i++)
        {
            short s = _outFrame[i];
            bytes[i * 2] = (byte)(s & 0xFF);
            bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
        }

        double rms = ComputePcm16RmsDb(bytes);
        // The first frame after a reset sets the level directly; later frames weigh 10 percent, so
        // an average of -40 dB and a frame of -20 dB give -38 dB. The level is measured before the
        // echo gate.
        _rmsAvg = _hasRmsSample ? _rmsAvg * 0.9 + rms * 0.1 : rms;
        _hasRmsSample = true;
        LastRmsDb = _rmsAvg;
        Interlocked.Increment(ref _totalOutputFrames);
        // An emitted frame is proof the capture recovered, so the consecutive-restart
        // budget starts fresh only once audio actually flows again.
        if (_restartAttempts != 0)
        {
            Interlocked.Exchange(ref _restartAttempts, 0);
        }
        if (++_framesSinceLog >= 100)
        {
            _framesSinceLog = 0;
            _logger.LogDebug("Microphone RMS {Rms:F1} dBFS device={Device}", _rmsAvg, DeviceName);
        }

        // Counts consecutive frames the gate reports as silenced and logs once when a frame passes
        // again.
        if (_echoGate.TrySilence(bytes))
        {
            _echoSilencedFrames++;
        }
        else if (_echoSilencedFrames > 0)
        {
            _logger.LogInformation("Microphone echo gate released after {Frames} silenced frames", _echoSilencedFrames);
            _echoSilencedFrames = 0;
        }

        // Copied into an array because bytes is stack memory that ends with this call.
        byte[] frameBytes = bytes.ToArray();
        // Timestamps count from the latest capture start, so they restart at zero after each
        // recapture.
        TimeSpan ts = DateTime.UtcNow - _startedUtc;
        _frames.Writer.TryWrite(new AudioFrame(frameBytes, ts));
        _outOffset = 0;

        // Keeps four samples before the read position and trims only past 1024 to avoid shifting
        // the list every frame: readPos 2000.5 removes 1996 samples and leaves readPos 4.5.
        int consumed = (int)_srcReadPos - 4;
        if (consumed > 1024)
        {
            _monoSrc.RemoveRange(0, consumed);
            _srcReadPos -= consumed;
        }
    }

    /// <summary>
    /// Mean square of little-endian PCM16 samples expressed in dBFS against 32768; fewer than two
    /// bytes or a mean square of at most 1 returns the floor. A constant 3277 gives about 0.1
    /// normalized, which is -20 dB.
    /// </summary>
    internal static double ComputePcm16RmsDb(ReadOnlySpan<byte> pcm16)
    {
        if (pcm16.Length < 2)
        {
            return AudioFormat.RmsFloorDb;
        }

        long sumSquares = 0;
        int sampleCount = pcm16.Length / 2;
        for (int i = 0; i < pcm16.Length; i += 2)
        {
            short sample = (short)(pcm16[i] | (pcm16[i + 1] << 8));
            sumSquares += sample * sample;
        }

        double rms = sumSquares / (double)sampleCount;
        if (rms <= 1)
        {
            return AudioFormat.RmsFloorDb;
        }

        double normalizedRms = Math.Sqrt(rms) / 32768.0;
        return 20 * Math.Log10(Math.Max(normalizedRms, 1e-6));
    }

    internal void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // Stops caused by StopRecording carry no exception and are ignored; only a faulted stream
        // leads to a restart, and the level is reset even when not running.
        if (e.Exception is null)
        {
            return;
        }
        // The capture stream died mid-session (e.g. a Bluetooth headset switching profile).
        // Begin a managed stream restart so the mic keeps flowing without app restart.
        _logger.LogError(e.Exception, "Microphone recording stopped with exception");
        ResetLevel();
        if (!_running)
        {
            return;
        }
        RequestRestart("recording stopped", announce: true);
    }

    // The Windows default capture device changed (e.g. plugging or switching headphones). If the
    // new default differs from the device we are capturing from, recapture from the new default.
    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string? defaultDeviceId)
    {
        if (!_running)
        {
            return;
        }
        // Only the capture/communications default matters because that is the endpoint
        // StartCaptureUnsafe opens.
        if (flow != DataFlow.Capture || role != Role.Communications)
        {
            return;
        }
        if (defaultDeviceId == _deviceId)
        {
            return;
        }
        _logger.LogInformation("Default capture device changed: {Old} -> {New}. Restarting microphone.", _deviceId, defaultDeviceId);
        RequestRestart("default device changed", announce: false);
    }

    // The captured device was unplugged or disabled: recapture from the new default endpoint.
    void IMMNotificationClient.OnDeviceRemoved(string deviceId)
    {
        if (!_running)
        {
            return;
        }
        if (!string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _logger.LogWarning("Captured microphone {Device} was removed. Restarting microphone.", deviceId);
        RequestRestart("device removed", announce: false);
    }

    // A device reconfigured away from the active state (exclusive-mode takeover, driver swap).
    // Windows may not deliver OnDeviceRemoved in that case — recapture from the current default.
    void IMMNotificationClient.OnDeviceStateChanged(string? deviceId, DeviceState newState)
    {
        if (!_running)
        {
            return;
        }
        if (newState == DeviceState.Active)
        {
            return;
        }
        // Only leaving the active state for the device being captured triggers a restart; other
        // devices and returns to Active are ignored.
        if (!string.Equals(deviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _logger.LogWarning("Captured microphone {Device} left the active state ({State}). Restarting microphone.", deviceId, newState);
        RequestRestart("device state changed", announce: false);
    }

    void IMMNotificationClient.OnDeviceAdded(string deviceId)
    {
    }

    void IMMNotificationClient.OnPropertyValueChanged(string? pwstrDeviceId, PropertyKey key)
    {
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes a second call return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _running = false;
        // Cancelling first ends any pending backoff delay, so a queued restart leaves without
        // touching the stopped capture.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        lock (_gate)
        {
            StopCaptureUnsafe();
            if (_enumerator is not null)
            {
                try
                {
                    _enumerator.UnregisterEndpointNotificationCallback(this);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Unregistering capture endpoint notifications failed");
                }
                _enumerator.Dispose();
                _enumerator = null;
            }
        }
        // Completing the writer ends the Frames enumeration; disposing _lifetime afterwards can
        // make a late restart task throw ObjectDisposedException, which QueueRestart catches.
        _frames.Writer.TryComplete();
        _lifetime.Dispose();
    }
}
