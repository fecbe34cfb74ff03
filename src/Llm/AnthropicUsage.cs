using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

/// <summary>
/// Token counts as the stream reports them; an absent count reads as zero.
/// </summary>
internal sealed class AnthropicUsage
{
    [JsonPropertyName("input_tokens")] public int InputTokens { get; set; }
    [JsonPropertyName("output_tokens")] public int OutputTokens { get; set; }
    [JsonPropertyName("cache_creation_input_tokens")] public int CacheCreationInputTokens { get; set; }
    [JsonPropertyName("cache_read_input_tokens")] public int CacheReadInputTokens { get; set; }
}
