namespace InterviewCopilot.Core.Llm;

/// <summary>
/// A typed failure from an LLM provider call, expressed once at the transport choke point instead of being
/// string-matched at every call site.
/// Thrown by the provider clients so each consumer can react to the error class without parsing exception text.
/// </summary>
public sealed class LlmRequestException : Exception
{
    /// <param name="kind">The normalized failure class.</param>
    /// <param name="retryable">Whether retrying the same request may succeed.</param>
    /// <param name="statusCode">The upstream HTTP status, when there is one.</param>
    /// <param name="retryAfter">The server-provided backoff (HTTP 429 with a Retry-After header), when present.</param>
    public LlmRequestException(
        LlmFailureKind kind,
        bool retryable,
        string message,
        int? statusCode = null,
        Exception? inner = null,
        TimeSpan? retryAfter = null) : base(message, inner)
    {
        // Kind and Retryable are set independently, so a caller can mark any kind retryable; the
        // fallback wrapper looks only at Retryable.
        Kind = kind;
        Retryable = retryable;
        StatusCode = statusCode;
        RetryAfter = retryAfter;
    }

    /// <summary>The upstream HTTP status, when there is one.</summary>
    public int? StatusCode { get; }

    /// <summary>Whether retrying the same request may succeed.</summary>
    public bool Retryable { get; }

    /// <summary>The normalized failure class.</summary>
    public LlmFailureKind Kind { get; }

    /// <summary>The server-provided backoff, when present.</summary>
    public TimeSpan? RetryAfter { get; }

    /// <summary>HTTP status codes that are worth retrying: 429 (rate limit — honors Retry-After) and transient 5xx.
    /// Anything else (401/403/400/404) is a definitive answer a retry can only repeat.</summary>
    public static bool IsRetryable(int status) => status is 429 or 500 or 502 or 503 or 504 or 529;
}

