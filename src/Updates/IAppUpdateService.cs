namespace InterviewCopilot.Core.Updates;

/// <summary>
/// The whole update process, behind one interface, so every caller sees the
/// same shape; <see cref="NullAppUpdateService"/> exists so nothing is ever null.
/// </summary>
/// The status-first app-update seam. In Local mode the service reports
/// `NotCheckedInThisMode` and reaches nothing.
public interface IAppUpdateService
{
    /// <summary>
    /// Returns the current state without starting any work.
    /// </summary>
    AppUpdateSnapshot Read();

    /// <summary>
    /// Runs one check and returns the resulting state; a failure surfaces as CheckFailed in the
    /// snapshot.
    /// </summary>
    /// The update check over the network. In Local mode returns `NotCheckedInThisMode` without any network.
    Task<AppUpdateSnapshot> CheckAsync(CancellationToken ct);

    /// <summary>
    /// Downloads and applies the update, reporting progress as a whole percent.
    /// </summary>
    /// Stage the cached target's package: download (Range-resumable) → verify size+SHA-256 →
    /// commit atomically. `progress` reports whole percent (0–100); the state reports percent
    /// too. Already-staged/already-committed targets return without bytes. Throws on
    /// failure — the caller logs and the next check/restart retries.
    Task<AppUpdateSnapshot> DownloadAsync(IProgress<int>? progress, CancellationToken ct);

    /// <summary>
    /// Relaunches straight into the staged update. False when nothing is staged.
    /// </summary>
    /// Clicking **Restart**: when a committed update is pending, launch its versioned installer
    /// stub — which waits for this process to exit, then reinstalls and relaunches — and return
    /// true so the caller exits. False when nothing is pending or the configuration dir is
    /// unresolved (nowhere to launch from).
    bool ApplyAndRestart();

    /// <summary>
    /// Applies whatever was staged when the app closes. False when nothing is staged.
    /// </summary>
    /// The on-exit install hook: launch the pending stub if one is committed. True when a launch
    /// was started (the caller should then exit). Does NOT clear the pending marker.
    bool ApplyPendingOnExit();
}
