/*
 * Canonical audio output format: 16 kHz mono 16-bit PCM in 20 ms frames.
 */
namespace InterviewCopilot.Core.Audio;

/// Public constants for the canonical output format.
public static class AudioFormat
{
    public const int OutputSampleRate = 16_000;
    public const int OutputChannels = 1;
    public const int OutputBitsPerSample = 16;
    public const int FrameMilliseconds = 20;
    /// <summary>
    /// 16000 × 20 / 1000 = 320 samples per frame.
    /// </summary>
    public const int FrameSamples = OutputSampleRate * FrameMilliseconds / 1_000;
    /// <summary>
    /// 320 samples × 2 bytes × 1 channel = 640 bytes per frame.
    /// </summary>
    public const int FrameBytes = FrameSamples * (OutputBitsPerSample / 8) * OutputChannels;
    public const double RmsFloorDb = -120.0;
}
