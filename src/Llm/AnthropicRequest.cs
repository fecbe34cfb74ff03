using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

/// <summary>
/// The Messages API request body. Thinking and OutputConfig stay null unless the model takes
/// them, and the serialiser leaves null properties out.
/// </summary>
internal sealed class AnthropicRequest
{
    [JsonPropertyName("model")] public string Model { get; set; } = string.Empty;
    [JsonPropertyName("max_tokens")] public int MaxTokens { get; set; }
    [JsonPropertyName("stream")] public bool Stream { get; set; }
    [JsonPropertyName("system")] public List<AnthropicSystemBlock> System { get; set; } = [];
    [JsonPropertyName("messages")] public List<AnthropicMessage> Messages { get; set; } = [];
    [JsonPropertyName("thinking")] public AnthropicThinking? Thinking { get; set; }
    [JsonPropertyName("output_config")] public AnthropicOutputConfig? OutputConfig { get; set; }
}
