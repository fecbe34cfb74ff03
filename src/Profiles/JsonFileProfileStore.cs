using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Secrets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// One JSON file a profile, <c>{root}/{owner}/{id}.json</c>, with the owner's remembered active
/// id beside them in <see cref="ActiveMarkerName"/> and the cloud sync's cached CV text in
/// <c>{id}.cv.txt</c>.
/// </summary>
public sealed class JsonFileProfileStore : IProfileStore
{
    /// <summary>Not a .json name, so listing the profiles never reads the marker as one.</summary>
    private const string ActiveMarkerName = ".active-profile";

    private readonly string _root;
    private readonly ILogger<JsonFileProfileStore> _logger;

    public JsonFileProfileStore(IOptions<ProfileStoreOptions> options, ILogger<JsonFileProfileStore> logger)
    {
        _root = options.Value.RootDirectory;
        _logger = logger;
    }

    /// <summary>An id or owner as a file name: characters a file name cannot hold become '_'.</summary>
    public static string Sanitize(string value) => DpapiFileSecretProvider.Sanitize(value);

    /// <summary>Null for an id this owner has no profile under.</summary>
    public async Task<Profile?> GetAsync(UserContext user, string id, CancellationToken ct)
    {
        var profile = await JsonFile.ReadAsync<Profile>(PathFor(user, id), ct).ConfigureAwait(false);
        // Older files and cloud mirrors may omit the list; the sync enumerates it.
        return profile is { KnowledgeBasePaths: null } ? profile with { KnowledgeBasePaths = [] } : profile;
    }

    /// <summary>Sorted by name, so cycling through profiles is alphabetical.</summary>
    public async Task<IReadOnlyList<ProfileSummary>> ListAsync(UserContext user, CancellationToken ct)
    {
        var summaries = new List<ProfileSummary>();
        foreach (var file in Directory.EnumerateFiles(DirectoryFor(user), "*.json"))
        {
            var profile = await JsonFile.ReadAsync<Profile>(file, ct).ConfigureAwait(false);
            if (profile is not null) summaries.Add(new ProfileSummary(profile.Id, profile.Name, profile.Company ?? string.Empty));
        }
        return summaries
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Id, StringComparer.Ordinal)
            .ToList();
    }

    public Task SaveAsync(UserContext user, Profile profile, CancellationToken ct) =>
        JsonFile.WriteAsync(PathFor(user, profile.Id), profile, ct);

    public Task DeleteAsync(UserContext user, string id, CancellationToken ct)
    {
        File.Delete(PathFor(user, id));
        _logger.LogInformation("Deleted profile {Id} for owner {Owner}", id, user.OwnerId);
        return Task.CompletedTask;
    }

    public async Task<string?> GetActiveIdAsync(UserContext user, CancellationToken ct) =>
        await JsonFile.ReadAsync<string>(Path.Combine(DirectoryFor(user), ActiveMarkerName), ct).ConfigureAwait(false);

    /// <summary>A null id clears the marker.</summary>
    public Task SetActiveIdAsync(UserContext user, string? profileId, CancellationToken ct)
    {
        var path = Path.Combine(DirectoryFor(user), ActiveMarkerName);
        if (profileId is not null) return JsonFile.WriteAsync(path, profileId, ct);
        File.Delete(path);
        return Task.CompletedTask;
    }

    public string GetCvTextPath(UserContext user, string profileId) =>
        Path.Combine(DirectoryFor(user), Sanitize(profileId) + ".cv.txt");

    public string DirectoryFor(UserContext user)
    {
        var dir = Path.Combine(_root, Sanitize(user.OwnerId));
        Directory.CreateDirectory(dir);
        return dir;
    }

    private string PathFor(UserContext user, string id) => Path.Combine(DirectoryFor(user), Sanitize(id) + ".json");
}
