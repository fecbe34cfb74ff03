namespace InterviewCopilot.Core.Events;

/// <summary>
/// Live transcript event from the STT provider.
/// </summary>
/// <param name="Text">Transcript text, may be empty (silence heartbeat).</param>
/// <param name="IsFinal">True when the STT engine has locked down this phrase.</param>
/// <param name="SpeechFinal">True when this is the final segment of an utterance (used by
/// the downstream question detector as a pause-based trigger).</param>
/// <param name="LanguageDetected">ISO code reported by the provider (e.g., <c>"vi"</c>, <c>"ja"</c>, <c>"en"</c>).</param>
/// <param name="StartedAt">Offset from the start of the session (approximate).</param>
/// <param name="Speaker">Who spoke this segment.</param>
public sealed record TranscriptEvent(
    string Text,
    bool IsFinal,
    bool SpeechFinal,
    string LanguageDetected,
    TimeSpan StartedAt,
    Speaker Speaker = Speaker.Interviewer);
