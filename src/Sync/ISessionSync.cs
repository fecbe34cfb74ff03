using InterviewCopilot.Core.Backend;

namespace InterviewCopilot.Core.Sync;

/// <summary>
/// Carries local interview sessions to the cloud account of their data owner.
/// </summary>
public interface ISessionSync
{
    /// <param name="user">The data owner whose account decides what is uploaded.</param>
    /// <param name="localSessionId">The on-device id of the session to carry.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<SessionSyncOutcome> PushAsync(UserContext user, string localSessionId, CancellationToken ct);
}
