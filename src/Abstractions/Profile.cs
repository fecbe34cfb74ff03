/*
 * Immutable profile holding interview context, model and language choices, behaviour flags, and
 * creation and update times.
 */
using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Abstractions;

/// <summary>
/// Any field typed with ? may be null, including the KnowledgeBasePaths list; the three bool flags
/// must always be given.
/// </summary>
public sealed record Profile(
    int SchemaVersion,
    string Id,
    string? OwnerId,
    string Name,
    string? Role,
    string? Company,
    string? CvPath,
    string? JobDescription,
    string? ExtraInstructions,
    IReadOnlyList<string>? KnowledgeBasePaths,
    string? Model,
    string? ListenLanguage,
    string? RespondLanguage,
    string? InterviewMode,
    string? Verbosity,
    bool AutoTrigger,
    bool MultiLanguage,
    string? FallbackModel,
    bool LogConversation,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt
);
