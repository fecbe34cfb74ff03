namespace InterviewCopilot.Core.Sync;

/// <summary>
/// One local session's place in the cloud: its cloud id once created, how many of its turns were
/// appended, and the profile and revision stamp last sent.
/// </summary>
public sealed record SessionLink(
    string LocalSessionId,
    Guid? CloudId,
    int PushedTurnCount,
    Guid? PushedProfileId = null,
    DateTimeOffset? LastPushedUpdatedAt = null);
