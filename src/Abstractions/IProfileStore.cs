namespace InterviewCopilot.Core.Abstractions;

/// <summary>
/// Every call is keyed by UserContext, so one profile id under two users refers to two separate
/// profiles.
/// </summary>
public interface IProfileStore
{
    /// <summary>
    /// The return type is non-nullable, so an unknown id is not reported as null.
    /// </summary>
    Task<Profile> GetAsync(UserContext user, string id, CancellationToken ct);

    Task<IReadOnlyList<ProfileSummary>> ListAsync(UserContext user, CancellationToken ct);

    /// Create or replace a profile. The Profile.Id is the primary key.
    Task SaveAsync(UserContext user, Profile profile, CancellationToken ct);

    Task DeleteAsync(UserContext user, string id, CancellationToken ct);

    /// Per-user "last active profile id". Persisted so the overlay can restore the
    /// same profile the user had selected last time.
    Task<string?> GetActiveIdAsync(UserContext user, CancellationToken ct);

    /// <summary>
    /// Writes the id that GetActiveIdAsync returns on the next start.
    /// </summary>
    Task SetActiveIdAsync(UserContext user, string profileId, CancellationToken ct);

    /// Path resolution helpers callers can use without poking File I/O directly.
    string GetCvTextPath(UserContext user, string profileId);

    /// Returns the per-user profiles directory (created lazily). Useful for the future
    /// Settings window "Show in folder" button.
    string DirectoryFor(UserContext user);
}
