namespace InterviewCopilot.Core.Backend;

/// Cloud half of the profile contract (backend PROTOCOL.md §4). All methods throw
/// <see cref="RelayUnavailableException"/> when the cloud is unconfigured or unreachable,
/// <see cref="RelayAuthException"/> when the caller is not signed in, and
/// <see cref="RelayNotEntitledException"/> on 403.
public interface ICloudProfileApi
{
    Task<IReadOnlyList<CloudProfileSummary>> ListAsync(CancellationToken ct);

    /// <summary>
    /// Returns the detail directly with no outcome value; failures surface only as the exceptions
    /// listed above.
    /// </summary>
    Task<CloudProfileDetail> GetAsync(Guid id, CancellationToken ct);

    /// 201 on success; <see cref="CloudWriteOutcome.Rejected"/> when the body is unacceptable.
    Task<(CloudWriteOutcome Outcome, CloudProfileCreated? Created)> CreateAsync(CloudProfileWrite body, CancellationToken ct);

    /// PUT to <paramref name="id"/>. Replace semantics.
    Task<CloudWriteOutcome> UpdateAsync(Guid id, CloudProfileWrite body, CancellationToken ct);

    /// <summary>
    /// NotFound means the row is already gone, and the device should retire its mapping.
    /// </summary>
    Task<CloudWriteOutcome> DeleteAsync(Guid id, CancellationToken ct);

    /// Replace one sidecar. <paramref name="kind"/> is "cv"/"jd"/"role"/"notes".
    Task<CloudProfileFile> UploadFileAsync(Guid profileId, string kind, string filePath, CancellationToken ct);
}
