using InterviewCopilot.Core.Screenshots;

namespace InterviewCopilot.Core.Events;

/// <summary>The screenshot queue after a change, oldest first.</summary>
public sealed record ScreenshotsChangedEvent(IReadOnlyList<Screenshot> Screenshots);
