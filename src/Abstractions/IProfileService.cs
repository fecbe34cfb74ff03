namespace InterviewCopilot.Core.Abstractions;

/// Profile management + active selection + prompt-assembly cache. The service is `UserContext`-agnostic:
/// it tracks "the profile the next turn uses"; the App shell owns the (single-user owner
/// resolution) decision and calls `SetActiveAsync` once at startup.
public interface IProfileService
{
    /// The active profile (null until `SetActiveAsync` or `RefreshActiveAsync` has run).
    Profile? Active { get; }

    /// Cached assembled system prompt for `Active`; null until `RefreshActiveAsync` has run.
    AssembledSystemPrompt? ActivePrompt { get; }

    /// <summary>
    /// Metadata only. There is no UserContext parameter, so the service, not the caller, decides
    /// whose profiles are listed.
    /// </summary>
    Task<IReadOnlyList<ProfileSummary>> ListAsync(CancellationToken ct);

    /// Set the active profile and rebuild `ActivePrompt`. No-op if `profileId` is unknown
    /// (Active is cleared; ActivePrompt is null). Safe to call repeatedly.
    Task SetActiveAsync(string profileId, CancellationToken ct);

    /// Re-load + re-assemble the cached prompt for the current Active. No-op if Active is
    /// null. Used after edits to the active profile or its CV.
    Task RefreshActiveAsync(CancellationToken ct);

    /// Clear the active profile (e.g. profile deletion). ActivePrompt is nulled.
    Task ClearActiveAsync(CancellationToken ct);

    /// Advance to the NEXT profile (alphabetical order, wraparound) and make it
    /// active. The host persists the newly active id. No-op when the store has no profiles.
    Task CycleActiveAsync(CancellationToken ct);

    /// Toggle the active profile between Interview and MockInterview and rebuild
    /// `ActivePrompt`. No-op while no profile is active.
    Task CycleModeAsync(CancellationToken ct);

    /// Settings control: advance the ACTIVE profile's response verbosity
    /// (Balanced → Concise → Detailed) through the same save/invalidate/rebuild path as
    /// CycleModeAsync.
    Task CycleVerbosityAsync(CancellationToken ct);
}
