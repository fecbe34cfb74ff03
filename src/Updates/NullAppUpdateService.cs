namespace InterviewCopilot.Core.Updates;

/// <summary>
/// The inert updater: no network, nothing ever available, and
/// <see cref="ApplyAndRestart"/> never fires. It always reports that updates are
/// not checked in this mode.
/// </summary>
public sealed class NullAppUpdateService : IAppUpdateService
{
    /// <summary>
    /// Built once: the false mode flag makes every other argument irrelevant, so State is always
    /// NotCheckedInThisMode with no available version.
    /// </summary>
    private static readonly AppUpdateSnapshot Inert =
        AppUpdateSnapshot.Resolve(AppVersion.Informational, false, false, null, false, null);

    public AppUpdateSnapshot Read() => Inert;

    /// <summary>
    /// Completes synchronously and never observes the token.
    /// </summary>
    public Task<AppUpdateSnapshot> CheckAsync(CancellationToken ct) => Task.FromResult(Inert);

    public Task<AppUpdateSnapshot> DownloadAsync(IProgress<int>? progress, CancellationToken ct) => Task.FromResult(Inert);

    public bool ApplyAndRestart() => false;

    public bool ApplyPendingOnExit() => false;
}
