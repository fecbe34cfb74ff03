/*
 * Keeps each session's conversation record in memory and in a file. StartSessionAsync,
 * AppendTurnAsync and NoteActivityAsync all go through UpdateAsync. Under one semaphore, it loads
 * the record (memory first, then disk), applies the given transform, caches the result and
 * rewrites the whole JSON file. Turns and activity need a started session; otherwise the transform
 * throws and nothing is stored.
 */
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Profiles;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Conversations;

/// <summary>
/// The per-session transcript: an in-memory ledger per (owner, session), mirrored after every
/// change to <c>{baseDir}/{owner}/{session}.json</c> and read back from there when it is not in
/// memory (a restart, or a session of an earlier run being uploaded).
/// </summary>
public sealed class JsonFileConversationLog : IConversationLog
{
    /// <summary>
    /// Stamped into each new record by StartSessionAsync.
    /// </summary>
    public const int SchemaVersion = 1;

    private readonly string _baseDir;
    private readonly ILogger<JsonFileConversationLog> _logger;
    // Read and written only under _gate.
    private readonly Dictionary<(string Owner, string Session), Conversation> _ledger = new();
    /// <summary>
    /// A single gate covers every owner and session, so writes to different sessions are also
    /// serialized.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonFileConversationLog(string baseDir, ILogger<JsonFileConversationLog> logger)
    {
        _baseDir = baseDir;
        _logger = logger;
    }

    /// <summary>
    /// Starting a session that already exists keeps its stored record unchanged, though the file is
    /// still rewritten.
    /// </summary>
    public Task StartSessionAsync(UserContext user, string sessionId, string profileId, DateTimeOffset startedAt, CancellationToken ct) =>
        UpdateAsync(user, sessionId, existing => existing ?? new Conversation(
            SchemaVersion, sessionId, user.OwnerId, profileId, startedAt, [], EndedAt: null, AnswerCount: null), ct);

    /// <summary>
    /// The turns are copied into a new collection, so the cached record is replaced rather than
    /// mutated.
    /// </summary>
    public Task AppendTurnAsync(UserContext user, string sessionId, ConversationTurn turn, CancellationToken ct) =>
        UpdateAsync(user, sessionId, existing => Started(existing, sessionId) with { Turns = [.. existing!.Turns, turn] }, ct);

    /// <summary>
    /// EndedAt moves to each activity time. AnswerCount goes null, 1, 2 and so on with answered
    /// activity, and unanswered activity leaves it as it is.
    /// </summary>
    public Task NoteActivityAsync(UserContext user, string sessionId, DateTimeOffset at, bool answered, CancellationToken ct) =>
        UpdateAsync(user, sessionId, existing => Started(existing, sessionId) with
        {
            EndedAt = at,
            AnswerCount = answered ? (existing!.AnswerCount ?? 0) + 1 : existing!.AnswerCount,
        }, ct);

    /// <summary>Null for a session this owner never started.</summary>
    public async Task<Conversation?> LoadAsync(UserContext user, string sessionId, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { return await LoadLockedAsync(user, sessionId, ct).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task UpdateAsync(UserContext user, string sessionId, Func<Conversation?, Conversation> change, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // If the transform throws, the ledger and file keep their previous state.
            var updated = change(await LoadLockedAsync(user, sessionId, ct).ConfigureAwait(false));
            _ledger[(user.OwnerId, sessionId)] = updated;
            await JsonFile.WriteAsync(PathFor(user, sessionId), updated, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task<Conversation?> LoadLockedAsync(UserContext user, string sessionId, CancellationToken ct)
    {
        if (_ledger.TryGetValue((user.OwnerId, sessionId), out var cached)) return cached;
        // A record read from disk is cached, so later calls skip the file. A missing file is not
        // cached and is looked up again on each call.
        var stored = await JsonFile.ReadAsync<Conversation>(PathFor(user, sessionId), ct).ConfigureAwait(false);
        if (stored is not null) _ledger[(user.OwnerId, sessionId)] = stored;
        return stored;
    }

    private Conversation Started(Conversation? existing, string sessionId)
    {
        if (existing is not null) return existing;
        _logger.LogWarning("Session {SessionId} was written to before it was started", sessionId);
        throw new InvalidOperationException($"Session {sessionId} has not been started");
    }

    /// <summary>
    /// The owner and session IDs pass through the profile store's Sanitize before they become path
    /// segments.
    /// </summary>
    private string PathFor(UserContext user, string sessionId) =>
        Path.Combine(_baseDir, JsonFileProfileStore.Sanitize(user.OwnerId), JsonFileProfileStore.Sanitize(sessionId) + ".json");
}
