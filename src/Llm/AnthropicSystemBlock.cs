/*
 * Serialises one text block of a request's system list, with an optional cache marker that applies
 * to that block alone.
 */
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicSystemBlock
{
    [JsonPropertyName("type")] public string Type { get; set; } = "text";
    [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Null leaves the block uncached.
    /// </summary>
    [JsonPropertyName("cache_control")] public AnthropicCacheControl? CacheControl { get; set; }
}
