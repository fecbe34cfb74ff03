using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// Builds the default profile for a user.
/// </summary>
internal static class DefaultProfileSeed
{
    /// <summary>
    /// A fixed id, so every user's default profile shares it and is told apart by UserId.
    /// </summary>
    public const string Id = "default";

    /// <summary>
    /// CreatedAt and UpdatedAt both take the passed time, so a new profile reads as never updated.
    /// </summary>
    public static Profile Build(UserContext user, DateTimeOffset now) =>
        new(
            SchemaVersion: 1,
            Id: Id,
            UserId: user.OwnerId,
            Name: "Default",
            Role: "Senior Full-Stack Engineer",
            Company: "(no specific target)",
            TargetUrl: null,
            CvPath: null,
            CvText: string.Empty,
            KnownTech: [],
            ModelAudio: "claude-sonnet-5-5",
            Language: "en",
            ResponseLanguage: "en",
            Approach: "general",
            ShortFormat: "standard",
            DevMode: false,
            ExecutiveMode: false,
            ModelLight: "claude-haiku-5-5",
            UseAutoClassifier: true,
            CreatedAt: now,
            UpdatedAt: now);
}
