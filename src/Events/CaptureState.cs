namespace InterviewCopilot.Core.Events;

/// Stage 4: whether loopback capture is live or paused.
public enum CaptureState
{
    Capturing,
    Paused,
}
