using System.Collections.Concurrent;
using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Sync;

/// <summary>
/// The sync status per account, kept for this run only: the engines write it at the end of each
/// pass and the overlay reads it.
/// </summary>
public sealed class InMemorySyncStatus : ISyncStatus
{
    private readonly ConcurrentDictionary<string, SyncStatusSnapshot> _byOwner = new(StringComparer.Ordinal);

    public SyncStatusSnapshot Read(UserContext user) =>
        _byOwner.GetValueOrDefault(user.OwnerId, SyncStatusSnapshot.Idle);

    public void RecordSessionPass(UserContext user, SessionSyncOutcome outcome, int waiting) =>
        _byOwner.AddOrUpdate(user.OwnerId,
            _ => Session(SyncStatusSnapshot.Idle, outcome, waiting),
            (_, current) => Session(current, outcome, waiting));

    public void RecordProfilePass(UserContext user, ProfileSyncOutcome outcome) =>
        _byOwner.AddOrUpdate(user.OwnerId,
            _ => Profile(SyncStatusSnapshot.Idle, outcome),
            (_, current) => Profile(current, outcome));

    // Sessions still waiting keep the orb pending whatever the pass itself did.
    private static SyncStatusSnapshot Session(SyncStatusSnapshot current, SessionSyncOutcome outcome, int waiting) =>
        current with
        {
            State = waiting > 0 ? SyncState.Pending : StateOf(outcome.Failed, outcome.Refused),
            SessionsWaiting = waiting,
            LastSessionPass = outcome,
            UpdatedAt = DateTimeOffset.UtcNow,
        };

    // A quiet pass (nothing changed, nothing failed) leaves a pending or synced state as it was;
    // a failed or refused state was the last pass's result, so a clean pass replaces it.
    private static SyncStatusSnapshot Profile(SyncStatusSnapshot current, ProfileSyncOutcome outcome)
    {
        var state = StateOf(outcome.Failed, outcome.Refused);
        if (state == SyncState.Synced && !outcome.AnyChange && current.State is SyncState.Pending or SyncState.Synced)
            return current with { LastProfilePass = outcome };
        return current with { State = state, LastProfilePass = outcome, UpdatedAt = DateTimeOffset.UtcNow };
    }

    private static SyncState StateOf(int failed, int refused) =>
        refused > 0 ? SyncState.Refused : failed > 0 ? SyncState.Failed : SyncState.Synced;
}
