using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicMessage
{
    [JsonPropertyName("role")] public string Role { get; set; } = "user";

    /// <summary>
    /// Either a plain string or a list of content blocks; typed as object so both serialise as
    /// their runtime shape.
    /// </summary>
    [JsonPropertyName("content")] public object Content { get; set; } = string.Empty;
}
