/*
 * Turns a CV file into plain text: the path is checked, the lowercased extension picks PDF page
 * extraction or a UTF-8 text read, and both results pass through Normalize, which unifies line
 * endings, collapses blank-line runs and trims whitespace. Unsupported extensions throw before any
 * file content is read.
 */
using System.Text;
using System.Text.RegularExpressions;
using InterviewCopilot.Core.Abstractions;
using Microsoft.Extensions.Logging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// Pure-managed CV extractor: PdfPig for .pdf, direct UTF-8 read for .txt /
/// .md / .markdown. The extracted text is normalized (line endings unified,
/// runs of blank lines collapsed, trailing whitespace trimmed).
/// </summary>
public sealed partial class CvParser : ICvParser
{
    private readonly ILogger<CvParser> _logger;

    public CvParser(ILogger<CvParser> logger)
    {
        _logger = logger;
    }

    public async Task<string> ExtractTextAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Path is empty", nameof(path));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("CV file not found", path);
        }

        // Lowercasing makes ".PDF" and ".Md" match; a path with no extension gives an empty string
        // and falls to the NotSupportedException arm.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        // PDF parsing is synchronous, so it runs on the thread pool; the token can only stop that
        // work before it starts.
        return ext switch
        {
            ".pdf" => Normalize(await Task.Run(() => ExtractPdf(path), ct).ConfigureAwait(false)),
            ".txt" or ".md" or ".markdown" => Normalize(await File.ReadAllTextAsync(path, Encoding.UTF8, ct).ConfigureAwait(false)),
            _ => throw new NotSupportedException($"CV extension '{ext}' not supported. Use .pdf, .txt, .md, or .markdown."),
        };
    }

    private string ExtractPdf(string path)
    {
        var sb = new StringBuilder();
        using var doc = PdfDocument.Open(path);
        foreach (var page in doc.GetPages())
        {
            sb.Append(page.Text);
            // Each page is followed by a blank line so pages stay apart in the text; the final
            // trailing one is removed by the Trim in Normalize.
            sb.Append("\n\n");
        }

        _logger.LogDebug("Extracted {Pages} PDF pages from {Path}", doc.NumberOfPages, path);

        return sb.ToString();
    }

    private static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        // Collapse runs of blank lines, strip per-line trailing whitespace, drop
        // leading/trailing space.
        var normalized = raw
            .Replace("\r\n", "\n")
            .Replace("\r", "\n");
        // For example "a\r\n\r\n\r\nb" becomes "a\n\n\nb" after the replaces above and "a\n\nb"
        // here.
        normalized = TripleNewline().Replace(normalized, "\n\n");

        var lines = normalized.Split('\n')
            .Select(line => line.TrimEnd())
            .ToArray();
        return string.Join("\n", lines).Trim();
    }

    [GeneratedRegex(@"\n{3,}")]
    private static partial Regex TripleNewline();
}
