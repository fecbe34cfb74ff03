namespace InterviewCopilot.Core.Events;

/// <summary>
/// Single captured audio chunk (PCM bytes plus the offset at which it was captured).
/// </summary>
public sealed record AudioFrame(
    ReadOnlyMemory<byte> Pcm,
    TimeSpan At);
