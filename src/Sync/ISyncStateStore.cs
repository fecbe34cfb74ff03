using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Sync;

/// The sync-state seam. User-partitioned; the real implementation is a JSON file per account.
public interface ISyncStateStore
{
    /// <summary>
    /// Profile sync state, kept per account and separate from session sync state.
    /// </summary>
    Task<ProfileSyncState> LoadAsync(UserContext user, CancellationToken ct);
    Task SaveAsync(UserContext user, ProfileSyncState state, CancellationToken ct);
}
