using System.Text;
using InterviewCopilot.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// Builds a profile's system prompt: who the candidate is and what they are interviewing for, how
/// to answer, and the CV and knowledge-base text to answer from.
/// </summary>
public sealed class SystemPromptBuilder : ISystemPromptBuilder
{
    private readonly ICvParser _parser;
    private readonly IProfileStore _store;
    private readonly ILogger<SystemPromptBuilder> _logger;

    public SystemPromptBuilder(ICvParser parser, IProfileStore store, ILogger<SystemPromptBuilder> logger)
    {
        _parser = parser;
        _store = store;
        _logger = logger;
    }

    public async Task<AssembledSystemPrompt> BuildAsync(Profile profile, CancellationToken ct)
    {
        var sb = new StringBuilder(PromptTemplates.FallbackSystemPrompt()).Append("\n\n");
        sb.Append("Candidate profile: ").Append(profile.Name).Append('\n');
        AppendLine(sb, "Target role", profile.Role);
        AppendLine(sb, "Target company", profile.Company);
        sb.Append("Interview mode: ").Append(profile.InterviewMode ?? PromptTemplates.CycleOrder[0]).Append('\n');
        sb.Append("Answer length: ").Append(profile.Verbosity ?? PromptTemplates.VerbosityCycleOrder[0]).Append('\n');
        sb.Append("Answer in ").Append(LanguageCatalog.DisplayName(profile.RespondLanguage ?? "en")).Append(".\n");
        AppendSection(sb, "Job description", profile.JobDescription);
        AppendSection(sb, "Extra instructions", profile.ExtraInstructions);

        // With no CV file of its own, a profile answers from the CV text the cloud sync cached.
        var cvPath = profile.CvPath ?? _store.GetCvTextPath(new UserContext(profile.OwnerId ?? UserContext.Local.OwnerId), profile.Id);
        if (profile.CvPath is not null || File.Exists(cvPath))
            AppendSection(sb, "Candidate CV", await ReadAsync(cvPath, ct).ConfigureAwait(false));
        foreach (var path in profile.KnowledgeBasePaths ?? [])
            AppendSection(sb, "Knowledge base: " + Path.GetFileName(path), await ReadAsync(path, ct).ConfigureAwait(false));

        var text = sb.ToString().TrimEnd();
        return new AssembledSystemPrompt(profile.Id, text, text.Length / 4, DateTimeOffset.UtcNow);
    }

    /// <summary>An unreadable file is left out: the parser's contract is that unreadable means none.</summary>
    private async Task<string?> ReadAsync(string path, CancellationToken ct)
    {
        try
        {
            return await _parser.ExtractTextAsync(path, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Leaving {Path} out of the system prompt: it could not be read", path);
            return null;
        }
    }

    private static void AppendLine(StringBuilder sb, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) sb.Append(label).Append(": ").Append(value).Append('\n');
    }

    private static void AppendSection(StringBuilder sb, string title, string? text)
    {
        if (!string.IsNullOrWhiteSpace(text)) sb.Append("\n## ").Append(title).Append('\n').Append(text.Trim()).Append('\n');
    }
}
