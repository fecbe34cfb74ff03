/*
 * Immutable records describing a stored conversation session and its timestamped speaker turns,
 * each with an optional cost.
 */
namespace InterviewCopilot.Core.Abstractions;

public sealed record ConversationTurn(
    DateTimeOffset At,
    string Speaker,
    string Text,
    decimal? CostUsd = null);

public sealed record Conversation(
    int SchemaVersion,
    string SessionId,
    string OwnerId,
    string ProfileId,
    DateTimeOffset StartedAt,
    IReadOnlyList<ConversationTurn> Turns,
    DateTimeOffset? EndedAt,
    int? AnswerCount);
