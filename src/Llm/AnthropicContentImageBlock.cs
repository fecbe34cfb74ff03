/*
 * JSON shape of an image content block: fixed type "image" plus its source.
 */
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicContentImageBlock
{
    [JsonPropertyName("type")] public string Type { get; } = "image";
    [JsonPropertyName("source")] public AnthropicImageSource Source { get; set; } = new();
}
