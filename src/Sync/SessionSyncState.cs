using System.Text.Json;

namespace InterviewCopilot.Core.Sync;

/// <summary>
/// The local sync registry's full state: a flat list of session links owned
/// by one signed-in user.
/// </summary>
/// <param name="SchemaVersion">The registry schema version.</param>
/// <param name="OwnerId">The user id this registry belongs to.</param>
/// <param name="Links">Every local session this device has pushed.</param>
public sealed record SessionSyncState(
    int SchemaVersion,
    string OwnerId,
    IReadOnlyList<SessionLink> Links)
{
    /// <summary>
    /// The current registry schema version.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// A brand-new, empty registry for <paramref name="ownerId"/>.
    /// </summary>
    /// <param name="ownerId">The signed-in user's id.</param>
    public static SessionSyncState Empty(string ownerId) => new(
        SchemaVersion: CurrentSchemaVersion,
        OwnerId: ownerId,
        Links: Array.Empty<SessionLink>());

    /// <summary>
    /// Looks up the link for <paramref name="localSessionId"/>, or null when
    /// this device never pushed that session.
    /// </summary>
    /// <param name="localSessionId">A session's local id.</param>
    public SessionLink? ByLocalSessionId(string localSessionId)
        => Links.FirstOrDefault(l => string.Equals(l.LocalSessionId, localSessionId, StringComparison.Ordinal));

    /// <summary>
    /// Returns a copy of this registry with <paramref name="link"/> replacing
    /// any existing link carrying the same LocalSessionId.
    /// </summary>
    /// <param name="link">The new or updated link.</param>
    public SessionSyncState WithLink(SessionLink link) => this with
    {
        Links = Links
            .Where(l => !string.Equals(l.LocalSessionId, link.LocalSessionId, StringComparison.Ordinal))
            .Append(link)
            .ToList()
    };
}
