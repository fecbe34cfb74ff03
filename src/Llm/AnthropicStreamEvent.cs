using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Llm;

/// <summary>
/// One SSE data payload. Only the fields of the event kinds the parser handles are mapped; the
/// same shape reads an HTTP error body, which carries only <see cref="Error"/>.
/// </summary>
internal sealed class AnthropicStreamEvent
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("error")] public AnthropicStreamError? Error { get; set; }
    [JsonPropertyName("message")] public AnthropicStreamMessage? Message { get; set; }
    [JsonPropertyName("delta")] public AnthropicStreamDelta? Delta { get; set; }
    [JsonPropertyName("usage")] public AnthropicUsage? Usage { get; set; }
}

internal sealed class AnthropicStreamError
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("message")] public string? Message { get; set; }
}

internal sealed class AnthropicStreamDelta
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("stop_reason")] public string? StopReason { get; set; }
}
