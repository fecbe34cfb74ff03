namespace InterviewCopilot.Core.Events;

/// Whether loopback capture is live or paused.
public enum CaptureState
{
    /// <summary>
    /// Zero value, so a default CaptureState means capture is live.
    /// </summary>
    Capturing,
    Paused,
}
