namespace InterviewCopilot.Core.Stt;

/// Live cloud-STT credential source. Reads the backend's status-first
/// POST /v1/stt/credentials contract and caches the session token only
/// in memory.
public interface ISttCredentialProvider
{
    Task<SttCredentialResult> GetAsync(CancellationToken ct);

    /// <summary>
    /// Drops the in-memory session token so the next GetAsync fetches a fresh one.
    /// </summary>
    void Invalidate();
}

public enum SttCredentialFailure
{
    None,
    NotConfigured,
    NotEntitled,
    QuotaExhausted,
}
