/*
 * Converts streamed audio frames into transcript events using the supplied speech options.
 */
using InterviewCopilot.Core.Events;

namespace InterviewCopilot.Core.Abstractions;

public interface ISpeechToText
{
    IAsyncEnumerable<TranscriptEvent> StreamAsync(
        IAsyncEnumerable<AudioFrame> audio,
        SttOptions options,
        CancellationToken ct);
}
