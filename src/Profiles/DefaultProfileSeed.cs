using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// Builds the default profile for a user.
/// </summary>
internal static class DefaultProfileSeed
{
    /// <summary>
    /// A fixed id, so every user's default profile shares it and is told apart by OwnerId.
    /// </summary>
    public const string Id = "default";

    /// <summary>
    /// CreatedAt and UpdatedAt both take the passed time, so a new profile reads as never updated.
    /// </summary>
    public static Profile Build(UserContext user, DateTimeOffset now) =>
        new(
            SchemaVersion: 1,
            Id: Id,
            OwnerId: user.OwnerId,
            Name: "Default",
            Role: "Senior Full-Stack Engineer",
            Company: "(no specific target)",
            CvPath: null,
            JobDescription: null,
            ExtraInstructions: null,
            KnowledgeBasePaths: [],
            Model: "claude-sonnet-5-5",
            ListenLanguage: "en",
            RespondLanguage: "en",
            InterviewMode: "general",
            Verbosity: "standard",
            AutoTrigger: true,
            MultiLanguage: false,
            FallbackModel: "claude-haiku-5-5",
            LogConversation: false,
            CreatedAt: now,
            UpdatedAt: now);
}
