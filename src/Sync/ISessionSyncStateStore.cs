using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Sync;

/// The sync-state seam. User-partitioned; the real implementation is a JSON file per account.
public interface ISessionSyncStateStore
{
    /// <summary>
    /// State is kept per account; pass the UserContext that owns it.
    /// </summary>
    Task<SessionSyncState> LoadAsync(UserContext user, CancellationToken ct);
    Task SaveAsync(UserContext user, SessionSyncState state, CancellationToken ct);
}
