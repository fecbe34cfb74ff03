namespace InterviewCopilot.Core.Abstractions;

/// The per-session transcript. The log is an in-memory ledger with a best-effort mirror
/// to disk; an `AppendTurn` is last-write-wins on (SessionId, TurnId) so a final for a pending turn
/// replaces it.
public interface IConversationLog
{
    /// Begin (or re-key) a session.
    Task StartSessionAsync(UserContext user, string sessionId, string profileId, DateTimeOffset startedAt, CancellationToken ct);

    /// Append or replace a turn.
    Task AppendTurnAsync(UserContext user, string sessionId, ConversationTurn turn, CancellationToken ct);

    /// Activity feedback from the turn pipeline: a final interviewer turn was appended, or an
    /// LLM reply finished (answered).
    Task NoteActivityAsync(UserContext user, string sessionId, DateTimeOffset at, bool answered, CancellationToken ct);

    /// Rehydrate a session for an LLM call. `RecentTurns` is the whole session (not trimmed to
    /// the model's context budget) — per-call budgeting/trimming is the assembler's job.
    Task<Conversation> LoadAsync(UserContext user, string sessionId, CancellationToken ct);
}
