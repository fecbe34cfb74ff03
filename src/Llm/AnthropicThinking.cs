/*
 * Thinking setting for JSON, whose type defaults to "adaptive" unless reassigned.
 */
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicThinking
{
    [JsonPropertyName("type")] public string Type { get; set; } = "adaptive";
}
