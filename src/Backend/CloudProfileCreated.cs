namespace InterviewCopilot.Core.Backend;

/// <summary>What the server returns once a profile create was accepted.</summary>
public sealed record CloudProfileCreated(Guid Id, int SchemaVersion, DateTimeOffset CreatedAt, DateTimeOffset UpdatedAt);
