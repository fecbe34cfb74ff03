/*
 * Immutable data for one language-model call; images, fallback model, thinking and effort are
 * optional and default to null or false.
 */
using System.Text.Json.Nodes;

namespace InterviewCopilot.Core.Abstractions;

public sealed record LlmRequest(
    string Model,
    string SystemPrompt,
    string UserPrompt,
    int MaxTokens,
    bool EnablePromptCache,
    IReadOnlyList<LlmImage>? Images = null,
    string? FallbackModel = null,
    bool EnableThinking = false,
    string? Effort = null
);

/// <summary>
/// Each image carries its media type, Base64 text, pixel size and an estimated token count.
/// </summary>
public sealed record LlmImage(
    string MediaType,
    string Base64Data,
    int Width,
    int Height,
    int EstimatedTokens
);
