/*
 * Tracks, per owner, which local profiles were imported and how each is linked to a cloud id;
 * every With method returns a modified copy and leaves the original untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InterviewCopilot.Core.Sync;

public sealed record ProfileSyncState(
    int SchemaVersion,
    string OwnerId,
    bool ImportCompleted,
    DateTimeOffset? ImportCompletedAt,
    IReadOnlyList<string> ImportedLocalIds,
    IReadOnlyList<ProfileLink> Links)
{
    public const int CurrentSchemaVersion = 1;

    public static ProfileSyncState Empty(string ownerId) => new(CurrentSchemaVersion, ownerId, false, null, Array.Empty<string>(), Array.Empty<ProfileLink>());

    /// <summary>
    /// Local ids match ordinally, so case matters; the result is null when no link has that id.
    /// </summary>
    public ProfileLink? ByLocalId(string localId) => Links.FirstOrDefault(l => string.Equals(l.LocalId, localId, StringComparison.Ordinal));
    public ProfileLink? ByCloudId(Guid cloudId) => Links.FirstOrDefault(l => l.CloudId == cloudId);

    /// <summary>
    /// Drops every link sharing either the cloud id or the local id before appending, so each id
    /// appears in at most one link; relinking local "a" to a new cloud id removes its old entry.
    /// </summary>
    public ProfileSyncState WithLink(ProfileLink link) => this with
    {
        Links = Links.Where(l => l.CloudId != link.CloudId && !string.Equals(l.LocalId, link.LocalId, StringComparison.Ordinal)).Append(link).ToList(),
    };

    public ProfileSyncState WithoutLink(string localId) => this with
    {
        Links = Links.Where(l => !string.Equals(l.LocalId, localId, StringComparison.Ordinal)).ToList(),
    };

    /// <summary>
    /// An already-listed id returns this same instance, so the list never gains duplicates.
    /// </summary>
    public ProfileSyncState WithImported(string localId) => ImportedLocalIds.Contains(localId, StringComparer.Ordinal)
        ? this
        : this with { ImportedLocalIds = ImportedLocalIds.Append(localId).ToList() };

    public ProfileSyncState WithImportCompleted(DateTimeOffset at) => this with { ImportCompleted = true, ImportCompletedAt = at };
}

public sealed record ProfileLink(
    string LocalId,
    Guid CloudId,
    DateTimeOffset? LastPulledUpdatedAt,
    DateTimeOffset? LastPushedUpdatedAt,
    int LastKnownFileCount,
    bool DeletePending,
    IReadOnlyList<CloudFileLink> Files);
