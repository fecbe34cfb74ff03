/*
 * Serialises a cache_control object whose type defaults to "ephemeral".
 */
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicCacheControl
{
    [JsonPropertyName("type")] public string Type { get; set; } = "ephemeral";
}
