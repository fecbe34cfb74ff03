namespace InterviewCopilot.Core.Events;

/// <summary>Capture lifecycle transitions — used by the UI to render capture state badges.</summary>
public sealed record CaptureStateChangedEvent(CaptureState State);

