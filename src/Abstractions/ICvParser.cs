namespace InterviewCopilot.Core.Abstractions;

/// Plain-text extraction from a `Profile.CvPath`.
public interface ICvParser
{
    /// Return the CV text; null if the profile has no CV or the file is unreadable
    /// (treated as "no CV" by the prompt builder).
    Task<string?> ExtractTextAsync(string path, CancellationToken ct);
}
