using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

/// <summary>
/// Turns the relay's error answer (<c>{"error":{"code","message"}}</c>) into the typed failure
/// the overlay buckets by <see cref="LlmFailureKind"/>.
/// </summary>
internal static class RelayErrorReader
{
    /// <summary>Codes the relay uses when the model declined to answer.</summary>
    private static readonly HashSet<string> RefusalCodes = new(StringComparer.Ordinal) { "refusal", "refused" };

    public static LlmRequestException Read(int status, string body, TimeSpan? retryAfter)
    {
        var error = Parse(body);
        var message = string.IsNullOrWhiteSpace(error?.Message) ? $"Relay error {status}" : error.Message;
        if (status == 401)
            return new LlmRequestException(LlmFailureKind.AuthMissing, retryable: false, message, status);
        if (error?.Code is { } code && RefusalCodes.Contains(code))
            return new LlmRequestException(LlmFailureKind.Refused, retryable: false, message, status);
        return new LlmRequestException(LlmFailureKind.HttpStatus, LlmRequestException.IsRetryable(status), message, status,
            retryAfter: retryAfter);
    }

    /// <summary>The Retry-After wait as a delta, or a date less now, never negative; null when absent.</summary>
    public static TimeSpan? ToWait(RetryConditionHeaderValue? retryAfter)
    {
        if (retryAfter?.Delta is { } delta) return delta < TimeSpan.Zero ? TimeSpan.Zero : delta;
        if (retryAfter?.Date is { } date)
        {
            var wait = date - DateTimeOffset.UtcNow;
            return wait < TimeSpan.Zero ? TimeSpan.Zero : wait;
        }
        return null;
    }

    // A body that is not the relay's JSON (a proxy page, an empty body) reads as no details.
    private static RelayError? Parse(string body)
    {
        try { return JsonSerializer.Deserialize<RelayErrorBody>(body)?.Error; }
        catch (JsonException) { return null; }
    }

    private sealed record RelayErrorBody([property: JsonPropertyName("error")] RelayError? Error);

    private sealed record RelayError(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("message")] string? Message);
}
