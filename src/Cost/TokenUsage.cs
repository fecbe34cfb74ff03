namespace InterviewCopilot.Core.Cost;

/// <summary>
/// Token counts of one model call, split the way they are priced.
/// </summary>
public sealed record TokenUsage(
    int InputTokens,
    int OutputTokens,
    int CacheCreationInputTokens,
    int CacheReadInputTokens);
