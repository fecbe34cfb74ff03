/*
 * Defines two immutable profile records: a full detail shape, and a write shape that leaves out
 * Id, SchemaVersion, CreatedAt and Files.
 */
namespace InterviewCopilot.Core.Backend;

/// <summary>
/// Only Model and FallbackModel may be null here; every other string field is non-nullable.
/// </summary>
public sealed record CloudProfileDetail(
    Guid Id,
    string Name,
    string Role,
    string Company,
    string JobDescription,
    string ExtraInstructions,
    string? Model,
    string? FallbackModel,
    string ListenLanguage,
    string RespondLanguage,
    string InterviewMode,
    string Verbosity,
    bool AutoTrigger,
    bool MultiLanguage,
    bool LogConversation,
    int SchemaVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    IReadOnlyList<CloudProfileFile> Files);

/// <summary>
/// Unlike the detail record, Role, Company, JobDescription, ExtraInstructions and UpdatedAt are
/// nullable here.
/// </summary>
public sealed record CloudProfileWrite(
    string Name,
    string? Role,
    string? Company,
    string? JobDescription,
    string? ExtraInstructions,
    string? Model,
    string? FallbackModel,
    string ListenLanguage,
    string RespondLanguage,
    string InterviewMode,
    string Verbosity,
    bool AutoTrigger,
    bool MultiLanguage,
    bool LogConversation,
    DateTimeOffset? UpdatedAt);
