namespace InterviewCopilot.Core.Abstractions;

/// Metadata-only summary of a profile (cheap to list).
public sealed record ProfileSummary(string Id, string Name, string Company);
