using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Backend;

namespace InterviewCopilot.Core.Sync;

/// <summary>
/// Carries local interview sessions to the cloud account of their data owner.
/// </summary>
/// The seam the shell's gates call; the only implementation is <see cref="CloudSessionSync"/> (no mock/placeholder exists
/// — pointed at a dead backend it fails soft to a Failure). Does NOT implement IDisposable.
public interface ISessionSync
{
    /// Mirror a freshly ended local session into the waiting registry and arm the session peer;
    /// caller-awaited Q&A-end lifecycle step. No-op for an empty session / non-Relay.
    Task TrackAsync(UserContext user, string localSessionId, CancellationToken ct);

    /// Session start / reconnect: reconcile phantoms → drain. Never throws; in a local build the
    /// Relay-mode gate makes it a cheap `Skipped`.
    Task<SessionSyncOutcome> SyncAsync(UserContext user, CancellationToken ct);

    /// Immediate apply: make a sent/resumed local session current in the cloud.
    /// Declines while reconcile is unresolved.
    /// <param name="user">The data owner whose account decides what is uploaded.</param>
    /// <param name="localSessionId">The on-device id of the session to carry.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<SessionSyncOutcome> PushAsync(UserContext user, string localSessionId, CancellationToken ct);
}
