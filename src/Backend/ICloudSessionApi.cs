namespace InterviewCopilot.Core.Backend;

/// Cloud session-mirror transport (PROTOCOL.md §13). 404 (a session the cloud never saw) →
/// NotFound; the cloud rejects an oversized turn atomically with 400 (→ Rejected).
public interface ICloudSessionApi
{
    Task<(CloudWriteOutcome Outcome, CloudSessionCreated? Created)> CreateAsync(CloudSessionCreate body, CancellationToken ct);

    /// <summary>
    /// The append is atomic: one oversized turn gives Rejected and no turn from the body is
    /// applied.
    /// </summary>
    Task<CloudWriteOutcome> AppendTurnsAsync(Guid id, CloudSessionAppend body, CancellationToken ct);
}
