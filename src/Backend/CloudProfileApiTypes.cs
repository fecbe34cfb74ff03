namespace InterviewCopilot.Core.Backend;

/// <summary>
/// One row from <c>GET /api/v1/profiles</c>.
/// </summary>
public sealed record CloudProfileSummary(
    Guid Id,
    string Name,
    string Role,
    string Company,
    string Model,
    string InterviewMode,
    int SchemaVersion,
    int FileCount,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// One uploaded file, with the text extracted from it in
/// <see cref="ExtractedText"/>.
/// </summary>
public sealed record CloudProfileFile(
    Guid Id,
    string Kind,
    string FileName,
    string ContentType,
    long SizeBytes,
    string ExtractedText,
    DateTimeOffset CreatedAt);
