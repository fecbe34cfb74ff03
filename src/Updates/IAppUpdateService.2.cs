namespace InterviewCopilot.Core.Updates;

/// The status-first app-update seam. In Local mode the service reports
/// `NotCheckedInThisMode` and reaches nothing.
public interface IAppUpdateService
{
    AppUpdateSnapshot Read();

    /// The update check over the network. In Local mode returns `NotCheckedInThisMode` without any network.
    Task<AppUpdateSnapshot> CheckAsync(CancellationToken ct);

    /// Stage the cached target's package: download (Range-resumable) → verify size+SHA-256 →
    /// commit atomically. `progress` reports whole percent (0–100); the state reports percent
    /// too. Already-staged/already-committed targets return without bytes. Throws on
    /// failure — the caller logs and the next check/restart retries.
    Task<AppUpdateSnapshot> DownloadAsync(IProgress<int> progress, CancellationToken ct);

    /// Clicking **Restart**: when a committed update is pending, launch its versioned installer
    /// stub — which waits for this process to exit, then reinstalls and relaunches — and return
    /// true so the caller exits. False when nothing is pending or the configuration dir is
    /// unresolved (nowhere to launch from).
    bool ApplyAndRestart();

    /// The on-exit install hook: launch the pending stub if one is committed. True when a launch
    /// was started (the caller should then exit). Does NOT clear the pending marker.
    bool ApplyPendingOnExit();
}
