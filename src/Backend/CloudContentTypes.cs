namespace InterviewCopilot.Core.Backend;

/// <summary>The upload content type for the file kinds the backend accepts: PDF, text and markdown.</summary>
public static class CloudContentTypes
{
    /// <summary>Null for any other extension, so the file is never sent.</summary>
    public static string? Resolve(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".md" or ".markdown" => "text/markdown",
        _ => null,
    };
}
