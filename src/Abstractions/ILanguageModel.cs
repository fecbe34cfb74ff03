/*
 * Streams a language model's reply to one request as token events.
 */
using InterviewCopilot.Core.Events;

namespace InterviewCopilot.Core.Abstractions;

public interface ILanguageModel
{
    IAsyncEnumerable<LlmTokenEvent> StreamAsync(LlmRequest request, CancellationToken ct);
}
