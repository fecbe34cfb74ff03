/*
 * Carries one image inline for the request: base64-encoded bytes in Data, tagged with their media
 * type.
 */
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

internal sealed class AnthropicImageSource
{
    [JsonPropertyName("type")] public string Type { get; set; } = "base64";
    [JsonPropertyName("media_type")] public string MediaType { get; set; } = string.Empty;
    [JsonPropertyName("data")] public string Data { get; set; } = string.Empty;
}
