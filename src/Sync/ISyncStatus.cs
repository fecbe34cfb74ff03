using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Sync;

/// Read seam the overlay status orb binds through (read + refresh only), written by the sync
/// engines at the end of each pass.
public interface ISyncStatus
{
    /// <summary>
    /// Returns a snapshot for one user; to refresh, call Read again after a sync pass records new
    /// state.
    /// </summary>
    SyncStatusSnapshot Read(UserContext user);

    /// Overlap = force pending (the gated invariant); otherwise drives state/error.
    void RecordSessionPass(UserContext user, SessionSyncOutcome outcome, int waiting);

    /// Detection only rewrites when it changes what's recorded, so a quiet account's
    /// `pending`/`queued` survives ordinary passes.
    void RecordProfilePass(UserContext user, ProfileSyncOutcome outcome);
}
