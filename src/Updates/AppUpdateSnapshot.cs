namespace InterviewCopilot.Core.Updates;

/// <summary>
/// An immutable view of the update state for the footer and the About panel.
/// A record, so the UI can tell "still checking" from "checked and current", and
/// so HttpClient/Velopack types never reach a ViewModel through it.
/// </summary>
public sealed record AppUpdateSnapshot(
    AppUpdateState State,
    string RunningVersion,
    string? AvailableVersion)
{
    /// <summary>
    /// Collapses the fetch / check / download flags into the one state the UI reads.
    /// Severity order, most decisive first: <paramref name="stagedVersion"/> (an applied
    /// update waiting on a relaunch), then an in-flight download, then the check result
    /// itself — which is the only place a failure is observable.
    /// </summary>
    public static AppUpdateSnapshot Resolve(
        string runningVersion,
        bool checksInThisMode,
        bool hasChecked,
        string? availableVersion,
        bool downloadInProgress,
        string? stagedVersion,
        bool lastCheckFailed = false)
    {
        // This gate comes before everything, so a mode without checks hides even a staged version.
        if (!checksInThisMode)
            return new(AppUpdateState.NotCheckedInThisMode, runningVersion, null);
        // A staged version outranks an in-flight download or a fresh check result.
        if (stagedVersion is not null)
            return new(AppUpdateState.ReadyToRestart, runningVersion, stagedVersion); // staged ⇒ that's what restarting lands
        if (downloadInProgress)
            return new(AppUpdateState.Downloading, runningVersion, availableVersion);
        // Before any completed check, a failure reads as CheckFailed; without one it reads as
        // NeverChecked. Once a check has completed, lastCheckFailed is ignored.
        if (!hasChecked)
            return new(lastCheckFailed ? AppUpdateState.CheckFailed : AppUpdateState.NeverChecked, runningVersion, null);
        // Any non-null version, even an empty one, counts as available; the caller decides what
        // null means.
        if (availableVersion is not null)
            return new(AppUpdateState.UpdateAvailable, runningVersion, availableVersion);
        return new(AppUpdateState.UpToDate, runningVersion, null);
    }
}
