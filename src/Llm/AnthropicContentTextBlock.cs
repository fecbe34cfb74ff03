using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicContentTextBlock
{
    /// <summary>
    /// Get-only, so serialisation always writes "text".
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; } = "text";
    [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
}
