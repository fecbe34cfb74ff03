namespace InterviewCopilot.Core.Sync;

/// <summary>
/// What one profile-sync pass changed, for the settings screen and the log. User data never appears
/// here: these are counts, nothing more.
/// </summary>
/// <param name="Pulled">Profiles created or updated on this machine from the cloud.</param>
/// <param name="Pushed">Profiles written (created, renamed or edited) to the cloud.</param>
/// <param name="Created">Cloud profiles created from this machine's profiles that had no link yet.</param>
/// <param name="DeletedLocally">Profiles removed here because they were deleted in the cloud.</param>
/// <param name="DeletedRemotely">Profiles removed in the cloud because they were deleted here.</param>
/// <param name="Conflicts">Profiles changed on both sides since the last sync.</param>
/// <param name="Failed">Profiles that could not be synced this pass, for any transient reason.</param>
/// <param name="Refused">
/// Profiles the service rejected outright and that will not sync. Kept separate from
/// <paramref name="Failed"/> so a refusal can be reported apart from transient failures.
/// </param>
public sealed record ProfileSyncOutcome(
    int Pulled,
    int Pushed,
    int Created,
    int DeletedLocally,
    int DeletedRemotely,
    int Conflicts,
    int Failed,
    int Refused = 0)
{
    /// <summary>
    /// Refused takes its default of zero here.
    /// </summary>
    public static readonly ProfileSyncOutcome None = new(0, 0, 0, 0, 0, 0, 0);

    /// <summary>
    /// Failed, Refused and Conflicts are left out, so a pass that only failed counts as no change.
    /// </summary>
    public bool AnyChange => Pulled > 0 || Pushed > 0 || Created > 0 || DeletedLocally > 0 || DeletedRemotely > 0;
}
