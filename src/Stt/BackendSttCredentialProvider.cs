using System.Net.Http.Json;
using System.Text.Json;
using InterviewCopilot.Core.Auth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace InterviewCopilot.Core.Stt;

/// <summary>
/// Reads the backend's status-first <c>POST v1/stt/credentials</c>: a status, and with "ok" the
/// scheme, token, host and expiry of a short-lived Deepgram credential, kept in memory only.
/// In Local mode there is no broker, so cloud STT is declined without a request.
/// </summary>
public sealed class BackendSttCredentialProvider : ISttCredentialProvider
{
    private const string Path = "v1/stt/credentials";

    /// <summary>A credential is dropped this long before it expires, so a reconnect never carries a lapsing one.</summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly BackendOptions _backend;
    private readonly ILogger<BackendSttCredentialProvider> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private (SttCredential Credential, DateTimeOffset ExpiresAt)? _cached;

    public BackendSttCredentialProvider(HttpClient http, IOptions<BackendOptions> backend, ILogger<BackendSttCredentialProvider> logger)
    {
        _http = http;
        _backend = backend.Value;
        _logger = logger;
    }

    /// <summary>Transport failures and unexpected statuses throw, so the STT session loop retries.</summary>
    public async Task<SttCredentialResult> GetAsync(CancellationToken ct)
    {
        if (_backend.Mode != BackendMode.Relay)
            return new SttCredentialResult(null, SttCredentialFailure.NotConfigured,
                "Live transcription needs a signed-in account; it is off in Local mode.");

        // Both speakers ask at once; the gate makes the second one read the first one's answer.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_cached is { } c && DateTimeOffset.UtcNow < c.ExpiresAt - ExpirySkew)
                return new SttCredentialResult(c.Credential, SttCredentialFailure.None, null);

            using var response = await _http.PostAsync(Path, content: null, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var answer = await response.Content.ReadFromJsonAsync<CredentialAnswer>(WebJson, ct).ConfigureAwait(false)
                         ?? throw new InvalidDataException("Empty STT credential answer");
            var failure = answer.Status switch
            {
                "ok" => SttCredentialFailure.None,
                "not_entitled" => SttCredentialFailure.NotEntitled,
                "quota_exhausted" => SttCredentialFailure.QuotaExhausted,
                "not_configured" => SttCredentialFailure.NotConfigured,
                _ => throw new InvalidDataException($"Unknown STT credential status '{answer.Status}'"),
            };
            if (failure != SttCredentialFailure.None)
            {
                _logger.LogWarning("The backend declined an STT credential: {Status}", answer.Status);
                return new SttCredentialResult(null, failure, MessageFor(failure));
            }

            var credential = new SttCredential(answer.Scheme ?? "Token", answer.Token ?? string.Empty, answer.Host);
            _cached = (credential, answer.ExpiresAt ?? DateTimeOffset.UtcNow);
            return new SttCredentialResult(credential, SttCredentialFailure.None, null);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Invalidate() => _cached = null;

    private static string MessageFor(SttCredentialFailure failure) => failure switch
    {
        SttCredentialFailure.NotEntitled => "Live transcription is not included in your plan.",
        SttCredentialFailure.QuotaExhausted => "You have used up your transcription allowance.",
        _ => "Live transcription is not set up on the server.",
    };

    private sealed record CredentialAnswer(string? Status, string? Scheme, string? Token, string? Host, DateTimeOffset? ExpiresAt);
}
