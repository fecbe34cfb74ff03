namespace InterviewCopilot.Core.Auth;

/// <summary>The signed-in user's profile, usage quota and credits.</summary>
public sealed record MeSnapshot(string? Sub, string? Email, QuotaSnapshot? Quota, CreditsSnapshot? Credits, string? Tier);

/// <summary>LLM spend against its cap, in US dollars.</summary>
public sealed record QuotaSnapshot(decimal LlmSpentUsd, decimal LlmCapUsd);

/// <summary>Credit balances; each is absent when not reported.</summary>
public sealed record CreditsSnapshot(decimal? Remaining, decimal? Granted, decimal? Plan, decimal? TopUp);
