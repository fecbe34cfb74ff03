using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Stt;

/// <summary>
/// One message of Deepgram's live socket: a <c>Results</c> frame, an <c>Error</c> frame, or
/// another type the receive loop skips.
/// </summary>
internal sealed class DeepgramResultMessage
{
    [JsonPropertyName("type")] public string? Type { get; set; }
    [JsonPropertyName("variant")] public string? Variant { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("channel")] public DeepgramChannel? Channel { get; set; }
    [JsonPropertyName("is_final")] public bool IsFinal { get; set; }
    [JsonPropertyName("speech_final")] public bool SpeechFinal { get; set; }
    [JsonPropertyName("start")] public double Start { get; set; }
}

internal sealed class DeepgramChannel
{
    [JsonPropertyName("alternatives")] public List<DeepgramAlternative>? Alternatives { get; set; }
    [JsonPropertyName("detected_language")] public string? DetectedLanguage { get; set; }
}

internal sealed class DeepgramAlternative
{
    [JsonPropertyName("transcript")] public string? Transcript { get; set; }
}
