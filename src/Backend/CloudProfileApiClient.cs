/*
 * Wraps the backend's profile endpoints: listing, fetching, creating, updating and deleting
 * profiles, and uploading files to a profile. Reads and the upload log a warning and return null
 * for a non-success status or any exception except cancellation. Writes pass non-success responses
 * to ClassifyAsync, which maps the status code onto CloudWriteOutcome and logs the response body.
 * Every catch filter lets OperationCanceledException through, so cancellation reaches the caller
 * as an exception. One static serializer options instance is used for every JSON read and write.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Backend;

/// <summary>
/// HTTP calls against <c>/api/v1/profiles</c>, made through the injected client.
///
/// Reads return <c>null</c> on any failure: a caller's fallback is "show
/// what is cached locally", never part of its own error handling. Writes
/// return a <see cref="CloudWriteOutcome"/> because their callers need to
/// know whether the account limit was hit, not merely that something failed.
/// </summary>
public sealed class CloudProfileApiClient : ICloudProfileApi
{
    /// <summary>
    /// The path has no leading slash, so each request URI is relative and HttpClient resolves it
    /// against its BaseAddress.
    /// </summary>
    private const string BasePath = "api/v1/profiles";

    // Web defaults: camelCase property names, case-insensitive reads.
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The client is injected and this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger<CloudProfileApiClient> _logger;

    public CloudProfileApiClient(HttpClient http, ILogger<CloudProfileApiClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<IReadOnlyList<CloudProfileSummary>?> ListAsync(CancellationToken ct)
    {
        try
        {
            // The using declaration disposes the response when the method exits, on every return
            // and throw path.
            using var response = await _http.GetAsync(BasePath, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("GET {Path} returned {Status}", BasePath, (int)response.StatusCode);
                return null;
            }

            // A success whose body is literal JSON null also yields null; malformed JSON throws a
            // JsonException, which the catch below turns into null.
            return await response.Content
                .ReadFromJsonAsync<List<CloudProfileSummary>>(WebJson, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // HttpClient reports a timeout as TaskCanceledException, which derives from
            // OperationCanceledException, so timeouts propagate just like explicit cancellation.
            _logger.LogWarning(ex, "Listing cloud profiles failed");
            return null;
        }
    }

    public async Task<CloudProfileDetail?> GetAsync(Guid id, CancellationToken ct)
    {
        try
        {
            // The Guid is interpolated in its default hyphenated form to build the resource path.
            using var response = await _http.GetAsync($"{BasePath}/{id}", ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("GET {Path}/{Id} returned {Status}", BasePath, id, (int)response.StatusCode);
                return null;
            }

            return await response.Content
                .ReadFromJsonAsync<CloudProfileDetail>(WebJson, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Reading cloud profile {Id} failed", id);
            return null;
        }
    }

    public async Task<(CloudWriteOutcome Outcome, CloudProfileCreated? Created)> CreateAsync(
        CloudProfileWrite body,
        CancellationToken ct)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(BasePath, body, WebJson, ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // This is reached only for non-success codes, so the 402 distinction made in
                // ClassifyAsync reaches the caller.
                var outcome = await ClassifyAsync(response, "POST api/v1/profiles", ct).ConfigureAwait(false);
                return (outcome, null);
            }

            var created = await response.Content
                .ReadFromJsonAsync<CloudProfileCreated>(WebJson, ct)
                .ConfigureAwait(false);

            // A 200 with no parseable body is a contract change, not a
            // success — report it as one rather than pushing null upward.
            return created is null
                ? (CloudWriteOutcome.Failed, null)
                : (CloudWriteOutcome.Applied, created);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Creating a cloud profile failed");
            return (CloudWriteOutcome.Failed, null);
        }
    }

    public async Task<CloudWriteOutcome> UpdateAsync(
        Guid id,
        CloudProfileWrite body,
        CancellationToken ct)
    {
        try
        {
            using var response = await _http
                .PutAsJsonAsync($"{BasePath}/{id}", body, WebJson, ct)
                .ConfigureAwait(false);

            // Every response, including 2xx, goes to ClassifyAsync, which returns Applied for
            // success without reading the body.
            return await ClassifyAsync(response, $"PUT {BasePath}/{id}", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Updating cloud profile {Id} failed", id);
            return CloudWriteOutcome.Failed;
        }
    }

    public async Task<CloudWriteOutcome> DeleteAsync(Guid id, CancellationToken ct)
    {
        try
        {
            using var response = await _http.DeleteAsync($"{BasePath}/{id}", ct).ConfigureAwait(false);

            // Gone is the destination for "delete this profile", whether or
            // not the document was ever stored.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return CloudWriteOutcome.Applied;

            // Because 404 is answered above, the NotFound mapping in ClassifyAsync is never
            // reached from a delete.
            return await ClassifyAsync(response, $"DELETE {BasePath}/{id}", ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Deleting cloud profile {Id} failed", id);
            return CloudWriteOutcome.Failed;
        }
    }

    public async Task<CloudProfileFile?> UploadFileAsync(
        Guid profileId,
        string kind,
        string filePath,
        CancellationToken ct)
    {
        // The content type is resolved before the file is opened, so an unsupported path returns
        // null without any I/O or request.
        var contentType = CloudContentTypes.Resolve(filePath);
        if (contentType is null)
        {
            _logger.LogWarning(
                "Not uploading {Path}: the backend does not accept this file type",
                filePath);
            return null;
        }

        try
        {
            // The using scopes end only after PostAsync returns, so the file stream stays open for
            // as long as the multipart body is being sent.
            using var form = new MultipartFormDataContent();

            // A missing or unreadable file throws here, and the catch below turns that into a
            // logged warning and null.
            await using var stream = File.OpenRead(filePath);

            using var fileContent = new StreamContent(stream);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The file part is sent under the form field "file" with only the file name, not the
            // full local path.
            form.Add(fileContent, "file", Path.GetFileName(filePath));
            form.Add(new StringContent(kind), "kind");

            using var response = await _http
                .PostAsync($"{BasePath}/{profileId}/files", form, ct)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                // Unlike the write methods, the upload logs the error body but returns plain null,
                // so callers cannot tell an account-limit refusal from any other failure.
                var reason = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                _logger.LogWarning(
                    "Uploading {Path} to profile {Id} returned {Status}: {Body}",
                    filePath, profileId, (int)response.StatusCode, reason);
                return null;
            }

            // As with the reads, a literal JSON null body yields null and unparseable JSON is
            // caught as a failure.
            return await response.Content
                .ReadFromJsonAsync<CloudProfileFile>(WebJson, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Uploading {Path} to profile {Id} failed", filePath, profileId);
            return null;
        }
    }

    /// <summary>
    /// Maps a write response onto <see cref="CloudWriteOutcome"/> and logs
    /// any non-success status with the response body.
    /// </summary>
    private async Task<CloudWriteOutcome> ClassifyAsync(
        HttpResponseMessage response,
        string what,
        CancellationToken ct)
    {
        // Success returns early, so 2xx bodies are neither read nor logged.
        if (response.IsSuccessStatusCode)
            return CloudWriteOutcome.Applied;

        // For example, 409 maps to Stale and 400 to Rejected; any code not listed, such as 500, is
        // handed to CloudWriteStatus.ForUnmapped.
        var outcome = response.StatusCode switch
        {
            HttpStatusCode.NotFound => CloudWriteOutcome.NotFound,
            HttpStatusCode.Conflict => CloudWriteOutcome.Stale,
            HttpStatusCode.BadRequest => CloudWriteOutcome.Rejected,

            // 402 is the account limit.
            HttpStatusCode.PaymentRequired => CloudWriteOutcome.NotEntitled,

            _ => CloudWriteStatus.ForUnmapped(response.StatusCode),
        };

        // Stale and NotEntitled are logged at Information and every other outcome at Warning, so a
        // 402 logs at Information while a 400 logs at Warning.
        var level = outcome is CloudWriteOutcome.Stale or CloudWriteOutcome.NotEntitled
            ? LogLevel.Information
            : LogLevel.Warning;

        // The whole body is read into memory for the log entry; if this read throws, the exception
        // propagates to the calling method's catch, which returns Failed.
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        _logger.Log(level, "{What} returned {Status} ({Outcome}): {Body}",
            what, (int)response.StatusCode, outcome, body);

        return outcome;
    }
}
