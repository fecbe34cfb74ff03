namespace InterviewCopilot.Core.Sync;

/// <summary>What the overlay's status orb shows for one account.</summary>
public enum SyncState
{
    /// No pass has finished yet.
    Idle,

    /// The last pass carried everything.
    Synced,

    /// Sessions are recorded here and not yet in the cloud.
    Pending,

    /// The last pass failed for a reason that may pass; the next pass retries.
    Failed,

    /// The service refused the writes (for instance, the plan does not include syncing).
    Refused,
}

/// <summary>
/// An account's sync status as the engines last recorded it.
/// </summary>
/// <param name="State">The state the orb shows.</param>
/// <param name="SessionsWaiting">Local sessions not yet created in the cloud.</param>
/// <param name="LastProfilePass">The last recorded profile pass, if any.</param>
/// <param name="LastSessionPass">The last recorded session pass, if any.</param>
/// <param name="UpdatedAt">When the status last changed.</param>
public sealed record SyncStatusSnapshot(
    SyncState State,
    int SessionsWaiting,
    ProfileSyncOutcome? LastProfilePass,
    SessionSyncOutcome? LastSessionPass,
    DateTimeOffset? UpdatedAt)
{
    public static readonly SyncStatusSnapshot Idle = new(SyncState.Idle, 0, null, null, null);
}
