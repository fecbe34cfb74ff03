/*
 * Output settings serialized to JSON, holding one optional effort string.
 */
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicOutputConfig
{
    [JsonPropertyName("effort")] public string? Effort { get; set; }
}
