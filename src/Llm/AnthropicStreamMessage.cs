/*
 * Maps only the optional usage object from a streamed message's JSON.
 */
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicStreamMessage
{
    [JsonPropertyName("usage")] public AnthropicUsage? Usage { get; set; }
}
