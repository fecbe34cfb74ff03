using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using InterviewCopilot.Core.Cost;
using InterviewCopilot.Core.Events;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Llm;

/// <summary>
/// Parses the Anthropic Messages API SSE stream, yielding text deltas and a final
/// terminal event whose cost is computed from the reported usage.
/// </summary>
/// <remarks>
/// <para>Two guard rails sit between the HTTP stream and the caller:</para>
/// <list type="bullet">
/// <item><description>An <em>idle timeout</em>: the window is armed once the response
/// stream is open and re-armed after every received line, so the timeout measures
/// silence between SSE events. A stalled provider then surfaces as a retryable
/// <see cref="LlmRequestException"/> instead of an infinite hang.</description></item>
/// <item><description>An <em>SSE <c>error</c> event</em> — an HTTP 200 can still carry
/// an overloaded/API error mid-stream; it is mapped to an exception with the partial
/// usage logged.</description></item>
/// </list>
/// <para>The idle window is re-armed on the same token source that is linked into the
/// stream read, so cancellation interrupts a blocked read directly. The catch around
/// the read rethrows provider <em>silence</em> as a retryable
/// <see cref="LlmRequestException"/> while preserving genuine caller
/// cancellation.</para>
/// <para>Protocol reference: https://docs.claude.com/en/docs/build-with-claude/streaming</para>
/// </remarks>
internal static class AnthropicSseParser
{
    /// <summary>Reads the SSE response stream and yields token events, ending with one
    /// terminal event (<see cref="LlmTokenEvent.IsFinal"/>).</summary>
    /// <param name="idleTimeout">Maximum silence tolerated on the stream.</param>
    /// <param name="timeProvider">Clock for the idle timeout; defaults to the system
    /// clock.</param>
    public static async IAsyncEnumerable<LlmTokenEvent> ParseAsync(
        HttpResponseMessage response,
        string model,
        TimeSpan idleTimeout,
        ILogger logger,
        [EnumeratorCancellation] CancellationToken ct,
        TimeProvider? timeProvider = null)
    {
        timeProvider ??= TimeProvider.System;

        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8);

        // The idle source is created only after the response stream opens, so time spent waiting
        // for headers is not counted as silence.
        using var idleCts = new CancellationTokenSource(idleTimeout, timeProvider);
        // Linking the caller token with the idle token lets either one interrupt a blocked
        // ReadLineAsync; the catch below tells them apart by checking ct alone.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, idleCts.Token);

        var usage = new TokenUsage(0, 0, 0, 0);
        string? stopReason = null;

        while (true)
        {
            string? line;
            try
            {
                line = await reader.ReadLineAsync(linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Caller is NOT cancelling, so the linked token must have fired
                // via the idle timeout — provider silence, not user intent.
                LogAbnormalEnd(logger, model, usage, "stalled");
                // retryable is true because silence is treated as a transient provider fault;
                // nothing has been promised to the caller beyond the deltas already yielded.
                throw new LlmRequestException(
                    LlmFailureKind.StreamInterrupted, retryable: true,
                    $"stream stalled — no data for {idleTimeout.TotalSeconds:F0}s");
            }

            if (line is null)
            {
                // A null line means the provider closed the stream; leaving the loop without
                // message_stop ends in the retryable "closed before message_stop" exception below.
                break;
            }

            // Any received line proves the provider is alive; push the deadline out.
            idleCts.CancelAfter(idleTimeout);

            // Lines such as "event:", comments and blank separators are skipped; only the data
            // line carries the JSON, and its "type" field decides the event.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // Skips the five characters of "data:" plus optional leading whitespace, so "data:
            // {...}" and "data:{...}" parse alike.
            var payload = line[5..].TrimStart();
            if (string.IsNullOrEmpty(payload) || payload == "[DONE]")
            {
                continue;
            }

            AnthropicStreamEvent? evt;
            try
            {
                evt = JsonSerializer.Deserialize<AnthropicStreamEvent>(payload);
            }
            catch (JsonException ex)
            {
                // One malformed event is logged and dropped rather than failing the whole reply;
                // the stream continues with the next line.
                logger.LogWarning(ex, "SSE JSON parse failed: {Payload}", payload);
                continue;
            }

            if (evt is null)
            {
                continue;
            }

            switch (evt.Type)
            {
                case "error":
                    var errorType = evt.Error?.Type;
                    var errorMessage = evt.Error?.Message ?? "unknown";
                    logger.LogError(
                        "Claude stream error: type={Type} message={Message} input={In} output={Out} partialCost=${Cost:F4}",
                        errorType ?? "unknown", errorMessage, usage.InputTokens, usage.OutputTokens,
                        CostCalculator.Compute(model, usage));
                    // The retry flag follows the provider error type, so overloaded, api and
                    // rate-limit errors can be retried while every other type is treated as
                    // permanent.
                    throw new LlmRequestException(
                        LlmFailureKind.StreamInterrupted, IsRetryableErrorType(errorType),
                        $"provider stream error ({errorType ?? "unknown"}): {errorMessage}");

                case "message_start":
                {
                    var cacheUsage = evt.Message?.Usage;
                    if (cacheUsage is not null)
                    {
                        // message_start carries the input-side counts; output tokens stay zero
                        // here and are filled in later by message_delta.
                        usage = usage with
                        {
                            InputTokens = cacheUsage.InputTokens,
                            CacheCreationInputTokens = cacheUsage.CacheCreationInputTokens,
                            CacheReadInputTokens = cacheUsage.CacheReadInputTokens,
                        };
                    }
                    break;
                }

                case "content_block_delta" when evt.Delta?.Type == "text_delta":
                    // Empty text deltas are dropped so the caller never receives a non-final event
                    // without text.
                    if (!string.IsNullOrEmpty(evt.Delta.Text))
                    {
                        yield return new LlmTokenEvent(evt.Delta.Text, false, 0m);
                    }
                    break;

                case "message_delta":
                {
                    var deltaUsage = evt.Usage;
                    if (deltaUsage is not null)
                    {
                        // Only OutputTokens is replaced, and it is overwritten rather than added,
                        // so several message_delta events leave the last reported count.
                        usage = usage with { OutputTokens = deltaUsage.OutputTokens };
                    }
                    // A message_delta without a stop reason keeps any reason seen earlier.
                    stopReason = evt.Delta?.StopReason ?? stopReason;
                    break;
                }

                case "message_stop":
                {
                    // Cost is worked out once, from the usage collected so far, and is attached
                    // only to the terminal event; text events always carry 0.
                    var cost = CostCalculator.Compute(model, usage);
                    logger.LogInformation(
                        "Claude usage: model={Model} input={In} output={Out} cacheWrite={CW} cacheRead={CR} cost=${Cost:F4} hitRate={HR:P0}",
                        model, usage.InputTokens, usage.OutputTokens,
                        usage.CacheCreationInputTokens, usage.CacheReadInputTokens,
                        cost, CostCalculator.CacheHitRate(usage));

                    if (stopReason == "refusal")
                    {
                        logger.LogWarning(
                            "Claude declined to answer (stop_reason=refusal, model={Model})", model);
                    }

                    // The terminal event has empty text, IsFinal true, the full cost and the stop
                    // reason, and it is always the last event yielded.
                    yield return new LlmTokenEvent("", true, cost, stopReason);
                    yield break;
                }
            }
        }

        LogAbnormalEnd(logger, model, usage, "closed before message_stop");
        throw new LlmRequestException(
            LlmFailureKind.StreamInterrupted, retryable: true,
            "provider closed the stream before message_stop");
    }

    /// <summary>SSE <c>error</c> event types whose retry class matches the HTTP status
    /// it replaces (<c>overloaded_error</c> → 529, <c>api_error</c> → 500,
    /// <c>rate_limit_error</c> → 429 — see the streaming docs). Anything else — a
    /// malformed request, an auth problem mid-stream — is permanent.</summary>
    private static bool IsRetryableErrorType(string? type)
        => type is "overloaded_error" or "api_error" or "rate_limit_error";

    /// <summary>
    /// Logs partial usage and cost for any end that never reaches message_stop, so tokens already
    /// consumed are still recorded.
    /// </summary>
    private static void LogAbnormalEnd(ILogger logger, string model, TokenUsage usage, string reason)
        => logger.LogWarning(
            "Claude stream ended abnormally ({Reason}): model={Model} input={In} output={Out} cacheWrite={CW} cacheRead={CR} partialCost=${Cost:F4}",
            reason, model, usage.InputTokens, usage.OutputTokens,
            usage.CacheCreationInputTokens, usage.CacheReadInputTokens,
            CostCalculator.Compute(model, usage));
}
