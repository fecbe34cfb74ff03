using System.Threading;

namespace InterviewCopilot.Core.Audio;

/// <summary>
/// Whole-frame mic gate driven by the system loopback track: when the far end is talking, the mic
/// picks up echo, so the mic frame is silenced instead.
///
/// <para><see cref="ObserveFarEnd"/> arms the gate when a loopback frame's level reaches the
/// threshold; <see cref="TrySilence"/> zeroes mic frames while the gate is armed.</para>
/// </summary>
public sealed class EchoGate
{
    internal static readonly TimeSpan Hold = TimeSpan.FromMilliseconds(300);
    internal const double ThresholdDb = -50.0;

    private TimeProvider _clock;

    // Deadline in the clock's timestamp units, read and written with Volatile.
    private long _deadline;
    // Hold converted to the clock's timestamp units.
    private readonly long _holdTimestampTicks;

    public EchoGate(TimeProvider clock)
    {
        _clock = clock;
        // Converts 300 ms into timestamp units, e.g. 3,000,000 ticks at a 10 MHz frequency.
        _holdTimestampTicks = Hold.Ticks * _clock.TimestampFrequency / TimeSpan.TicksPerSecond;
    }

    /// <summary>Called per loopback frame; arms the gate while the far end is talking.</summary>
    public void ObserveFarEnd(double frameRmsDb)
    {
        // Quiet loopback frames never shorten a hold that is already running.
        if (frameRmsDb < ThresholdDb) return;
        // Each loud frame pushes the deadline out again, so the gate stays armed until 300 ms
        // after the last one.
        Volatile.Write(ref _deadline, _clock.GetTimestamp() + _holdTimestampTicks);
    }

    /// <summary>Called per mic frame. True ⇒ <paramref name="pcm"/> was zeroed because the far end
    /// was heard within the hold time.</summary>
    public bool TrySilence(Span<byte> pcm)
    {
        // Until the first loud loopback frame the deadline is zero, so mic frames pass through.
        if (_clock.GetTimestamp() >= Volatile.Read(ref _deadline)) return false;
        pcm.Clear();
        return true;
    }
}
