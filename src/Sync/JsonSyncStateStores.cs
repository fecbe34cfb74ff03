/*
 * Keeps both sync engines' per-account link state as JSON files, with one class serving both store
 * interfaces through explicit implementations, since both LoadAsync methods take the same
 * parameters. Saves go through JsonFile's side-file move.
 */
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Profiles;

namespace InterviewCopilot.Core.Sync;

/// <summary>
/// The sync links, a JSON file per account for each engine: <c>{baseDir}/{owner}.profiles.json</c>
/// and <c>{baseDir}/{owner}.sessions.json</c>. A missing file loads as the empty state.
/// </summary>
public sealed class JsonSyncStateStore(string baseDir) : ISyncStateStore, ISessionSyncStateStore
{
    Task<ProfileSyncState> ISyncStateStore.LoadAsync(UserContext user, CancellationToken ct) =>
        LoadAsync(user, "profiles", ProfileSyncState.Empty, ct);

    Task ISyncStateStore.SaveAsync(UserContext user, ProfileSyncState state, CancellationToken ct) =>
        JsonFile.WriteAsync(PathFor(user, "profiles"), state, ct);

    Task<SessionSyncState> ISessionSyncStateStore.LoadAsync(UserContext user, CancellationToken ct) =>
        LoadAsync(user, "sessions", SessionSyncState.Empty, ct);

    Task ISessionSyncStateStore.SaveAsync(UserContext user, SessionSyncState state, CancellationToken ct) =>
        JsonFile.WriteAsync(PathFor(user, "sessions"), state, ct);

    /// <summary>
    /// Falls back to the empty state built for this owner when the file is absent or holds JSON
    /// null.
    /// </summary>
    private async Task<T> LoadAsync<T>(UserContext user, string kind, Func<string, T> empty, CancellationToken ct) =>
        await JsonFile.ReadAsync<T>(PathFor(user, kind), ct).ConfigureAwait(false) ?? empty(user.OwnerId);

    /// <summary>
    /// Sanitizing the owner keeps the id a single file name inside baseDir.
    /// </summary>
    private string PathFor(UserContext user, string kind) =>
        Path.Combine(baseDir, $"{JsonFileProfileStore.Sanitize(user.OwnerId)}.{kind}.json");
}
