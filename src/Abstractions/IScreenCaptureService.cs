using InterviewCopilot.Core.Screenshots;

namespace InterviewCopilot.Core.Abstractions;

/// Capture the ACTIVE display — whichever monitor the foreground
/// window lives on — into a PNG under the data owner's screenshot directory (re-resolved per
/// capture, so it follows a mid-session owner switch). Because the capture-exclusion flag
/// (`WDA_EXCLUDEFROMCAPTURE`) can be ignored by Windows-native capture, the capture temporarily
/// hides and restores the overlay around the grab.
public interface IScreenCaptureService
{
    /// Hide/capture/unhide → PNG on disk. Throws if the service is not configured (no
    /// consent / no overlay handle) — the caller maps that to a Status notice.
    Task<Screenshot> CaptureActiveMonitorAsync(CancellationToken ct);
}
