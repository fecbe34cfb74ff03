using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Backend;

/// <summary>What the server returns once a session create was accepted.</summary>
/// <remarks>A 2xx whose body reads as null is reported as <see cref="CloudWriteOutcome.Rejected"/>.</remarks>
public sealed record CloudSessionCreated(Guid Id, int SchemaVersion, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);

/// <summary>
/// Client for the cloud session endpoints: creates a session and appends turns to it.
/// </summary>
public sealed class CloudSessionApiClient : ICloudSessionApi
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads for both request and response
    /// bodies.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private const string BasePath = "api/v1/sessions";

    private readonly HttpClient _http;
    private readonly ILogger<CloudSessionApiClient> _logger;

    public CloudSessionApiClient(HttpClient http, ILogger<CloudSessionApiClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<(CloudWriteOutcome Outcome, CloudSessionCreated Created)> CreateAsync(CloudSessionCreate body, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(BasePath, body, WebJson, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (await ClassifyAsync(response, $"POST {BasePath}", ct).ConfigureAwait(false), null);

            var created = await response.Content.ReadFromJsonAsync<CloudSessionCreated>(WebJson, ct).ConfigureAwait(false);
            // A 2xx whose body deserializes to null (e.g. a literal "null" body) counts as
            // Rejected, so callers only ever see Applied with a non-null record.
            return (created is null ? CloudWriteOutcome.Rejected : CloudWriteOutcome.Applied, created);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Creating a cloud session failed");
            return (CloudWriteOutcome.Failed, null);
        }
    }

    public async Task<CloudWriteOutcome> AppendTurnsAsync(Guid id, CloudSessionAppend body, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.PatchAsJsonAsync($"{BasePath}/{id}", body, WebJson, ct).ConfigureAwait(false);
            return await ClassifyAsync(response, $"PATCH {BasePath}/{id}", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Appending turns to cloud session {Id} failed", id);
            return CloudWriteOutcome.Failed;
        }
    }

    /// <summary>Maps a non-2xx status onto the write-outcome buckets.</summary>
    /// <remarks>
    /// 404 = <see cref="CloudWriteOutcome.NotFound"/>, 400 = <see cref="CloudWriteOutcome.Rejected"/>,
    /// 402 = <see cref="CloudWriteOutcome.NotEntitled"/>; every other status falls through to
    /// <see cref="CloudWriteStatus.ForUnmapped"/>.
    /// </remarks>
    private async Task<CloudWriteOutcome> ClassifyAsync(HttpResponseMessage response, string what, CancellationToken ct)
    {
        // Kept so the method maps any response, although CreateAsync only calls it after a
        // non-2xx; AppendTurnsAsync relies on it for the Applied case.
        if (response.IsSuccessStatusCode)
            return CloudWriteOutcome.Applied;

        // Only 404, 400 and 402 are fixed here; 401, 408 and 429 become Failed, 403 NotEntitled,
        // 409 Stale and other 4xx Rejected via ForUnmapped, and 5xx becomes Failed.
        CloudWriteOutcome outcome = response.StatusCode switch
        {
            HttpStatusCode.NotFound => CloudWriteOutcome.NotFound,
            HttpStatusCode.BadRequest => CloudWriteOutcome.Rejected,
            HttpStatusCode.PaymentRequired => CloudWriteOutcome.NotEntitled,
            _ => CloudWriteStatus.ForUnmapped(response.StatusCode),
        };

        // A missing entitlement is logged at Information, every other refusal at Warning.
        LogLevel level = outcome == CloudWriteOutcome.NotEntitled ? LogLevel.Information : LogLevel.Warning;
        _logger.Log(level, "{What} returned {Status} ({Outcome}): {Body}",
            what, (int)response.StatusCode, outcome, await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        return outcome;
    }
}

/// <summary>Body of a session create request.</summary>
public sealed record CloudSessionCreate(
    string Title,
    Guid? ProfileId,
    DateTimeOffset? StartedAt,
    DateTimeOffset? EndedAt,
    int? AnswerCount,
    bool? TranscriptRecorded);

/// <summary>Body of a session patch that appends turns.</summary>
public sealed record CloudSessionAppend(
    string Title,
    Guid? ProfileId,
    DateTimeOffset? StartedAt,
    DateTimeOffset? UpdatedAt,
    DateTimeOffset? EndedAt,
    int? AnswerCount,
    bool? TranscriptRecorded,
    IReadOnlyList<CloudSessionTurn> Turns);
