namespace InterviewCopilot.Core.Updates;

/// <summary>
/// The whole update process, behind one interface, so every caller sees the
/// same shape; <see cref="NullAppUpdateService"/> exists so nothing is ever null.
/// </summary>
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
    Task<AppUpdateSnapshot> CheckAsync(CancellationToken ct);

    /// <summary>
    /// Downloads and applies the update, reporting progress as a whole percent.
    /// </summary>
    Task<AppUpdateSnapshot> DownloadAsync(IProgress<int>? progress, CancellationToken ct);

    /// <summary>
    /// Relaunches straight into the staged update. False when nothing is staged.
    /// </summary>
    bool ApplyAndRestart();

    /// <summary>
    /// Applies whatever was staged when the app closes. False when nothing is staged.
    /// </summary>
    bool ApplyPendingOnExit();
}
