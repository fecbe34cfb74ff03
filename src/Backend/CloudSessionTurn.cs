namespace InterviewCopilot.Core.Backend;

/// <summary>One transcript turn as the session endpoints take it; Index is its place in the local session.</summary>
public sealed record CloudSessionTurn(int Index, string Speaker, string Text, DateTimeOffset At, decimal? CostUsd);
