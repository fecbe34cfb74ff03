using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Profiles;

namespace InterviewCopilot.Core.Sync;

/// <summary>The profile links, one JSON file per account: <c>{baseDir}/{owner}.profiles.json</c>.</summary>
public sealed class JsonSyncStateStore(string baseDir) : ISyncStateStore
{
    public async Task<ProfileSyncState> LoadAsync(UserContext user, CancellationToken ct) =>
        await JsonFile.ReadAsync<ProfileSyncState>(PathFor(user), ct).ConfigureAwait(false)
        ?? ProfileSyncState.Empty(user.OwnerId);

    public Task SaveAsync(UserContext user, ProfileSyncState state, CancellationToken ct) =>
        JsonFile.WriteAsync(PathFor(user), state, ct);

    private string PathFor(UserContext user) =>
        Path.Combine(baseDir, JsonFileProfileStore.Sanitize(user.OwnerId) + ".profiles.json");
}

/// <summary>The session links, one JSON file per account: <c>{baseDir}/{owner}.sessions.json</c>.</summary>
public sealed class JsonSessionSyncStateStore(string baseDir) : ISessionSyncStateStore
{
    public async Task<SessionSyncState> LoadAsync(UserContext user, CancellationToken ct) =>
        await JsonFile.ReadAsync<SessionSyncState>(PathFor(user), ct).ConfigureAwait(false)
        ?? SessionSyncState.Empty(user.OwnerId);

    public Task SaveAsync(UserContext user, SessionSyncState state, CancellationToken ct) =>
        JsonFile.WriteAsync(PathFor(user), state, ct);

    private string PathFor(UserContext user) =>
        Path.Combine(baseDir, JsonFileProfileStore.Sanitize(user.OwnerId) + ".sessions.json");
}
