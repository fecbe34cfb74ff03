using InterviewCopilot.Core.Events;

namespace InterviewCopilot.Core.Abstractions;

/// Whether a source is the far-end (loopback) or the local user (microphone).
public enum AudioSourceKind
{
    /// <summary>
    /// Loopback is the zero value, so an unset AudioSourceKind reads as Loopback.
    /// </summary>
    Loopback,
    Microphone,
}

/// A stream of 16 kHz/16-bit/mono 20 ms frames coming out of one Windows capture endpoint.
public interface IAudioCaptureSource : IAsyncDisposable
{
    AudioSourceKind Kind { get; }

    /// Who this source's transcript turns are presented as. Today loopback → `Interviewer`
    /// and microphone → `User` (see <see cref="Speaker"/>).
    Speaker Speaker { get; }

    string DeviceName { get; }

    /// "48000 Hz 2ch Float" or similar — for diagnostics.
    string SourceFormat { get; }

    double LastRmsDb { get; }

    // Debug counters: cumulative bytes the source read from its device and frames it
    // emitted. Zero output frames with a non-zero byte count means the device delivers
    // audio but the in-pipeline resample yields nothing for it.
    long TotalSourceBytes { get; }

    /// <summary>
    /// Each frame is 16000 × 20 / 1000 = 320 samples × 2 bytes = 640 bytes, so frames × 640 gives
    /// output bytes.
    /// </summary>
    long TotalOutputFrames { get; }

    void Start();
    void Stop();

    /// Async stream of frames. Cancelling `ct` is the way to stop publishing; call
    /// `DisposeAsync` to release the device.
    IAsyncEnumerable<AudioFrame> Frames(CancellationToken ct);
}
