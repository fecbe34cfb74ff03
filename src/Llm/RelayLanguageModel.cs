using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Events;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Llm;

/// <summary>
/// <see cref="ILanguageModel"/> backed by our metering relay rather than Anthropic
/// directly: identical upstream wiring, but every byte flows through the relay so
/// usage can be metered.
///
/// The relay holds the upstream key on its own host. The client therefore sends no
/// credential of its own.
///
/// The request body is the same <see cref="LlmRequest"/> the engine already builds
/// and hands to <see cref="ClaudeLanguageModel"/>, so this class contains no
/// Anthropic-shaped code at all: it serializes the request, hands it to the relay,
/// and parses the resulting SSE with the protocol-oblivious <see cref="AnthropicSseParser"/>.
/// </summary>
public sealed class RelayLanguageModel : ILanguageModel
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly ILogger<RelayLanguageModel> _logger;

    public RelayLanguageModel(HttpClient http, ILogger<RelayLanguageModel> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async IAsyncEnumerable<LlmTokenEvent> StreamAsync(
        LlmRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Relative path: it resolves against the HttpClient's base address, so that must point at
        // the relay.
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "v1/llm/stream");
        httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        var json = JsonSerializer.Serialize(request, JsonOptions);
        httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        HttpResponseMessage response;
        // The linked source starts with the headers bound only; it is lifted once headers arrive,
        // so this deadline never covers the body read.
        cts.CancelAfter(LlmStreamTimeouts.Headers);
        try
        {
            response = await _http
                .SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException ex)
        {
            _logger.LogError(ex,
                "Relay request produced no response headers within {Seconds}s",
                LlmStreamTimeouts.Headers.TotalSeconds);
            throw new LlmRequestException(LlmFailureKind.Network, retryable: true,
                $"no response headers within {LlmStreamTimeouts.Headers.TotalSeconds:F0}s", inner: ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Relay request send failed");
            throw new LlmRequestException(LlmFailureKind.Network, retryable: true,
                $"network error: {ex.Message}", inner: ex);
        }

        // Relax the deadline for body streaming: it inherits `cts`, so if it stays at
        // the headers bound the long-running SSE read below is killed mid-stream.
        cts.CancelAfter(Timeout.InfiniteTimeSpan);

        using (response)
        {
            // A non-success status is turned into a relay error before anything is yielded,
            // passing along any Retry-After wait.
            if (!response.IsSuccessStatusCode)
            {
                // Read the body lazily — only on the failure path — and throw before any
                // yield so the caller's try/foreach still observes the failure.
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var status = (int)response.StatusCode;
                _logger.LogError("Relay HTTP {Status}: {Body}", status, body);
                throw RelayErrorReader.Read(status, body, RelayErrorReader.ToWait(response.Headers.RetryAfter));
            }

            // From here only the per-event idle bound and the caller's token can end the stream;
            // the parser gets the caller's token, not the linked one.
            var events = AnthropicSseParser.ParseAsync(response, request.Model, LlmStreamTimeouts.Idle, _logger, ct);
            await foreach (var ev in events.ConfigureAwait(false))
            {
                yield return ev;
            }
        }
    }
}
