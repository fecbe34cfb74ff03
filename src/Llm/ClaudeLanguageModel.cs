using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Events;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Llm;

/// <summary>
/// Streams responses from the Anthropic Messages API using SSE (REST + HttpClient).
/// </summary>
public sealed class ClaudeLanguageModel : ILanguageModel
{
    private readonly HttpClient _http;
    private readonly ISecretProvider _secrets;
    private readonly ILogger<ClaudeLanguageModel> _logger;

    public ClaudeLanguageModel(
        HttpClient http,
        ISecretProvider secrets,
        ILogger<ClaudeLanguageModel> logger)
    {
        _http = http;
        _secrets = secrets;
        _logger = logger;

        // The API key is read per request, so it is not set as a default header; it's set per request below.
        if (_http.BaseAddress is null)
        {
            _http.BaseAddress = new Uri("https://api.anthropic.com/");
        }
        // Headers are only added when missing, so a shared HttpClient that already carries a
        // version is left untouched and is not given a duplicate header.
        if (!_http.DefaultRequestHeaders.Contains("anthropic-version"))
        {
            _http.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
        }
    }

    public async IAsyncEnumerable<LlmTokenEvent> StreamAsync(
        LlmRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The key is fetched on every call so that a changed or cleared secret applies without
        // rebuilding the client.
        var apiKey = await _secrets.GetAsync(UserContext.Local, "Anthropic:ApiKey", ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            _logger.LogError("Anthropic API key not configured (secret key 'Anthropic:ApiKey')");
            throw new LlmRequestException(
                LlmFailureKind.AuthMissing, retryable: false,
                "Anthropic API key not configured. Set 'Anthropic:ApiKey' via user-secrets or DPAPI.");
        }

        var body = new AnthropicRequest
        {
            Model = request.Model,
            MaxTokens = request.MaxTokens,
            Stream = true,
            System =
            [
                new AnthropicSystemBlock
                {
                    Type = "text",
                    // The system prompt (profile + JD + prep notes + resume + transcript) is identical
                    // across every ask within a session, so with caching on a follow-up question reads it
                    // from cache instead of paying to re-process it.
                    Text = request.SystemPrompt,
                    CacheControl = request.EnablePromptCache ? new AnthropicCacheControl { Type = "ephemeral" } : null,
                },
            ],
            Messages =
            [
                new AnthropicMessage
                {
                    Role = "user",
                    Content = BuildUserContent(request),
                },
            ],
        };

        // A model outside the adaptive list with thinking enabled gets neither a thinking block
        // nor an effort, so it runs on API defaults.
        if (request.EnableThinking && SupportsAdaptiveThinking(request.Model))
        {
            body.Thinking = new AnthropicThinking();
            // xhigh is only accepted by some models -- fall back to high elsewhere so a stored setting can't 400 the call.
            var effort = request.Effort == "xhigh" && !SupportsXhighEffort(request.Model) ? "high" : request.Effort;
            if (effort is not null)
            {
                body.OutputConfig = new AnthropicOutputConfig { Effort = effort };
            }
        }
        else if (!request.EnableThinking)
        {
            ApplyThinkingOff(body, request.Model);
        }

        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "v1/messages");
        // Key read per request (set/changed/cleared without restart); TryAddWithoutValidation avoids the
        // client-side key-charset validation throwing on whitespace that survived the secret read.
        httpRequest.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        // Null properties are omitted, so an unset Thinking, OutputConfig or CacheControl never
        // appears in the JSON.
        var json = JsonSerializer.Serialize(
            body,
            new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

        // Deadline on the initial request only (headers + connection); cancel it once the stream is
        // established so the idle watchdog inside AnthropicSseParser governs the rest.
        using var headersLinked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        headersLinked.CancelAfter(LlmStreamTimeouts.Headers);

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body can be streamed token
            // by token instead of buffered.
            response = await _http
                .SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, headersLinked.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // cancelled by whoever called us
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogError(ex, "Claude request produced no response headers within {Seconds}s", LlmStreamTimeouts.Headers.TotalSeconds);
            throw new LlmRequestException(LlmFailureKind.Network, retryable: true,
                $"no response headers within {LlmStreamTimeouts.Headers.TotalSeconds:F0}s", inner: ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Claude request send failed");
            throw new LlmRequestException(LlmFailureKind.Network, retryable: true,
                $"network error: {ex.Message}", inner: ex);
        }

        // Lifts the headers deadline now that the response has arrived, so a long stream isn't cut
        // off by it. The linked source still passes on the caller's cancellation.
        headersLinked.CancelAfter(Timeout.InfiniteTimeSpan);

        // Takes ownership of the response so it is disposed when the iterator finishes or is
        // abandoned, including after an error status is thrown.
        using var ownedResponse = response;

        if (!ownedResponse.IsSuccessStatusCode)
        {
            // Reads the error body with the caller's token only. The headers deadline has already
            // been lifted, so a slow error body is bounded only by the caller.
            var err = await ownedResponse.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var status = (int)ownedResponse.StatusCode;
            // Log the raw body (dev aid) but keep the user-facing message small: the parsed `error.message`
            // when the API sent one, else a terse marker. Never surface a raw HTML/JSON blob in the toast.
            _logger.LogError("Claude HTTP {Status}: {Body}", status, err);
            throw new LlmRequestException(LlmFailureKind.HttpStatus, LlmRequestException.IsRetryable(status),
                $"Claude API error {status}: {ParseErrorMessage(err) ?? "see the log for details"}", statusCode: status);
        }

        await foreach (var token in AnthropicSseParser
                           .ParseAsync(ownedResponse, request.Model, LlmStreamTimeouts.Idle, _logger, ct)
                           .ConfigureAwait(false))
        {
            yield return token;
        }
    }

    /// <summary>Extracts a clean, bounded message from an Anthropic error body: `{"error":{"message":"…"}}` → its
    /// `message`; anything else (HTML, non-JSON) → null. Keeps the toast one-line and never leaks a blob.</summary>
    private static string? ParseErrorMessage(string body)
    {
        try
        {
            // Reuses the stream event type for the error shape. A body that is valid JSON but has
            // no error.message yields null here.
            var msg = JsonSerializer
                .Deserialize<AnthropicStreamEvent>(body)?.Error?.Message;
            if (string.IsNullOrWhiteSpace(msg))
            {
                return null;
            }
            // Caps the message at 200 characters plus an ellipsis. For example, a 250-character
            // message becomes its first 200 characters followed by "…".
            return msg.Length <= 200 ? msg : msg[..200] + "…";
        }
        catch (JsonException)
        {
            return null; // not JSON (e.g. an HTML error page) -- the log keeps the raw body for debugging
        }
    }

    /// <summary>
    /// Matching is an ordinal substring test, so any model id containing one of these fragments
    /// qualifies, whatever its prefix or date suffix.
    /// </summary>
    private static bool SupportsAdaptiveThinking(string model) =>
        model.Contains("opus-4-6", StringComparison.Ordinal)
        || model.Contains("opus-4-7", StringComparison.Ordinal)
        || model.Contains("opus-4-8", StringComparison.Ordinal)
        || model.Contains("sonnet-4-6", StringComparison.Ordinal)
        || model.Contains("opus-5-5", StringComparison.Ordinal)
        || model.Contains("sonnet-5-5", StringComparison.Ordinal)
        || model.Contains("haiku-5-5", StringComparison.Ordinal)
        || model.Contains("fable-5", StringComparison.Ordinal)
        || model.Contains("mythos-5", StringComparison.Ordinal);

    // Models that accept xhigh as output_config.effort; sending it elsewhere 400s.
    private static bool SupportsXhighEffort(string model) =>
        model.Contains("opus-4-7", StringComparison.Ordinal)
        || model.Contains("opus-4-8", StringComparison.Ordinal)
        || model.Contains("opus-5-5", StringComparison.Ordinal)
        || model.Contains("sonnet-5-5", StringComparison.Ordinal)
        || model.Contains("haiku-5-5", StringComparison.Ordinal)
        || model.Contains("fable-5", StringComparison.Ordinal)
        || model.Contains("mythos-5", StringComparison.Ordinal);

    /// <summary>Thinking turned off: each model's explicit opt-out knob differs — sonnet-5-5 takes
    /// "between_tools", haiku-5-5 takes "disabled", opus-5-5 drops effort to "low".</summary>
    private static void ApplyThinkingOff(AnthropicRequest body, string model)
    {
        if (model.Contains("sonnet-5-5", StringComparison.Ordinal))
        {
            body.Thinking = new AnthropicThinking { Type = "between_tools" };
            return;
        }
        if (model.Contains("haiku-5-5", StringComparison.Ordinal))
        {
            body.Thinking = new AnthropicThinking { Type = "disabled" };
            return;
        }
        if (model.Contains("opus-5-5", StringComparison.Ordinal))
        {
            body.OutputConfig = new AnthropicOutputConfig { Effort = "low" };
        }
    }

    /// <summary>
    /// Returns a plain string when there are no images, otherwise a list of blocks. The API accepts
    /// either shape for user content.
    /// </summary>
    private static object BuildUserContent(LlmRequest request)
    {
        if (request.Images is null || request.Images.Count == 0)
        {
            return request.UserPrompt;
        }

        var blocks = new List<object>(request.Images.Count + 1);
        foreach (var image in request.Images)
        {
            blocks.Add(new AnthropicContentImageBlock
            {
                Source = new AnthropicImageSource
                {
                    Type = "base64",
                    MediaType = image.MediaType,
                    Data = image.Base64Data,
                },
            });
        }
        // Images come first and the text prompt last, in the order the images were supplied.
        blocks.Add(new AnthropicContentTextBlock { Text = request.UserPrompt });

        return blocks;
    }
}
