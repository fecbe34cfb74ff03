namespace InterviewCopilot.Core.Events;

/// <summary>Capture lifecycle transitions — used by the UI to render capture state badges.</summary>
public sealed record CaptureStateChangedEvent(CaptureState State);

/// <summary>
/// Numeric values are explicit, so reordering members does not change stored or compared values.
/// </summary>
public enum CaptureState
{
    Stopped = 0,
    Starting = 1,
    Active = 2,
    Failed = 3,
}
