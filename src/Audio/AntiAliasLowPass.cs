using NAudio.Dsp;

namespace InterviewCopilot.Core.Audio;

/// <summary>
/// 6-pole (3 biquad sections) Butterworth anti-alias low-pass applied at the source sample rate,
/// ahead of decimation to 16 kHz, so content above the corner does not fold into the speech band.
/// </summary>
internal sealed class AntiAliasLowPass
{
    /// <summary>Corner frequency, below the 8 kHz Nyquist limit of the 16 kHz output.</summary>
    internal const float CutoffHz = 7200f;

    // 6-pole Butterworth section Qs: 1/(2·sin((2k−1)π/12)), k = 1..3. Three 2-pole sections
    // in series with these Qs form the 6-pole Butterworth response.
    private static readonly float[] SectionQ = { 0.5176f, 0.7071f, 1.9319f };

    private readonly BiQuadFilter[] _stages;

    internal AntiAliasLowPass(int sourceSampleRate)
    {
        // A zero or negative rate would give meaningless coefficients.
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(sourceSampleRate, 0);
        // One filter per Q, so each section keeps its own state between samples.
        _stages = new BiQuadFilter[SectionQ.Length];
        for (int i = 0; i < SectionQ.Length; i++)
            _stages[i] = BiQuadFilter.LowPassFilter(sourceSampleRate, CutoffHz, SectionQ[i]);
    }
    /// <summary>
    /// Call once per sample in order at the source rate, since each stage depends on the samples
    /// before it.
    /// </summary>
    internal float Process(float sample)
    {
        float y = sample;
        // Sections run in series, and each feeds its output to the next.
        for (int i = 0; i < _stages.Length; i++) y = _stages[i].Transform(y);
        return y;
    }
}
