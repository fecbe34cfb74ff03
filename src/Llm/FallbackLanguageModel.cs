using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Events;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Llm;

/// <summary>
/// Wraps the active provider with a single-attempt fallback: when the primary model fails with a retryable transport error
/// (429 / timeout / connection reset), the same request is retried once with the configured fallback model. The switch is
/// one-way and per-request — the next question starts from the primary again.
/// Limitation (documented): a failure that arrives AFTER some tokens were already streamed cannot be cleanly replayed as a
/// new model, so a partial answer followed by a fallback answer is possible (with a warning in the meeting log).
/// </summary>
public sealed class FallbackLanguageModel : ILanguageModel
{
    private readonly ILanguageModel _inner;
    private readonly IEventBus _bus;
    private readonly ILogger<FallbackLanguageModel> _logger;

    public FallbackLanguageModel(ILanguageModel inner, IEventBus bus, ILogger<FallbackLanguageModel> logger)
    {
        _inner = inner;
        _bus = bus;
        _logger = logger;
    }

    public async IAsyncEnumerable<LlmTokenEvent> StreamAsync(
        LlmRequest request, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // A blank fallback, or one naming the primary model (case-insensitive), disables the retry
        // so the same model is never called twice.
        var fallback = request.FallbackModel;
        var fallbackAvailable = !string.IsNullOrWhiteSpace(fallback)
            && !string.Equals(fallback, request.Model, StringComparison.OrdinalIgnoreCase);

        LlmRequestException? failure = null;
        // The primary enumerator is disposed before the fallback stream opens, so both provider
        // streams never stay open at once.
        await using (var primary = _inner.StreamAsync(request, ct).GetAsyncEnumerator(ct))
        {
            // The catch wraps MoveNextAsync only; C# forbids yield return inside a try that
            // has a catch, which is why the failure is stored and handled after the loop.
            while (true)
            {
                try
                {
                    if (!await primary.MoveNextAsync().ConfigureAwait(false)) break;
                }
                catch (LlmRequestException ex) when (ex.Retryable && fallbackAvailable)
                {
                    failure = ex;
                    break;
                }
                yield return primary.Current;
            }
        }

        if (failure is not null)
        {
            _logger.LogWarning(failure,
                "Primary model {Model} failed ({Kind}, status {Status}); falling back to {Fallback}",
                request.Model, failure.Kind, failure.StatusCode, fallback);
            _bus.Publish(new StatusEvent("llm", StatusLevel.Warning,
                $"Primary model unavailable; switched to fallback ({fallback})",
                "Status_LlmFallback"));
            // The fallback call is not wrapped, so its own failure propagates; there is at most
            // one switch per request.
            await foreach (var token in _inner.StreamAsync(request with { Model = fallback! }, ct))
                yield return token;
        }
    }
}
