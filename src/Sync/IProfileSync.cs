using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Sync;

/// The seam the shell's gates call; the only implementation is <see cref="CloudProfileSync"/> (no
/// mock/placeholder exists — pointed at a dead backend it fails soft to a queued outcome).
public interface IProfileSync
{
    /// Post-sign-in init: import (pending marker) → pull → push, then retry a remembered
    /// rename prompt for the new account.
    Task<ProfileSyncOutcome> InitializeAsync(UserContext user, CancellationToken ct);

    /// Session start / reconnect: pull → push. Declines while initialization is unresolved.
    Task<ProfileSyncOutcome> SyncAsync(UserContext user, CancellationToken ct);

    /// Push exactly one local profile immediately after its user-initiated write.
    Task<ProfileSyncOutcome> PushAsync(UserContext user, string localProfileId, CancellationToken ct);

    /// Cloud-delete a tombstoned profile before/independent of its local hard-delete.
    Task<ProfileSyncOutcome> PushDeleteAsync(UserContext user, string localProfileId, CancellationToken ct);
}
