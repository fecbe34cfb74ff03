using System.Text;

namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// The fixed prompt texts and the per-mode request settings. Mode and verbosity ids are the ones
/// stored on <see cref="Abstractions.Profile"/>: "general" is what a new profile starts in, and
/// "coding" is the mode the orchestrator keeps screenshots and the previous answer for.
/// </summary>
public static class PromptTemplates
{
    public const string CodingMode = "coding";

    /// <summary>Interview modes in the order the mode hotkey steps through them.</summary>
    public static IReadOnlyList<string> CycleOrder { get; } = ["general", CodingMode];

    /// <summary>Verbosity levels in hotkey order; "standard" is what a blank verbosity means.</summary>
    public static IReadOnlyList<string> VerbosityCycleOrder { get; } = ["standard", "concise", "detailed"];

    /// <summary>
    /// The turn's user message: earlier dialogue as context only, the fresh dialogue as what to
    /// answer now, how many screenshots come with it, and in coding mode the answer being built on.
    /// </summary>
    public static string BuildTranscriptUserPrompt(
        string earlier, bool hasEarlier, string fresh, bool hasFresh, int imageCount, string? previousAnswer)
    {
        var sb = new StringBuilder();
        if (hasEarlier)
            sb.Append("Earlier in the conversation (context only, already answered):\n").Append(earlier).Append("\n\n");
        if (hasFresh)
            sb.Append("Just said — answer this now:\n").Append(fresh).Append("\n\n");
        else
            sb.Append("Nothing new was said since the last answer; answer from the context and screenshots.\n\n");
        if (imageCount > 0)
            sb.Append(imageCount).Append(imageCount == 1 ? " screenshot is" : " screenshots are").Append(" attached; use what they show.\n\n");
        if (!string.IsNullOrWhiteSpace(previousAnswer))
            sb.Append("Your previous answer, to build on rather than repeat:\n").Append(previousAnswer).Append("\n\n");
        return sb.ToString().TrimEnd();
    }

    /// <summary>Used while no profile is active, so a trigger still gets a sensible answer.</summary>
    public static string FallbackSystemPrompt() =>
        "You are a live interview copilot. The user is a candidate in a job interview. " +
        "Read the transcript and give the answer the candidate should say next: direct, first person, " +
        "and short enough to say out loud.";

    /// <summary>Every mode answers with the profile's own model.</summary>
    public static string ModelForMode(string? mode, string profileModel) => profileModel;

    /// <summary>Only coding thinks before it answers.</summary>
    public static bool UsesThinking(string? mode) => string.Equals(mode, CodingMode, StringComparison.Ordinal);

    public static string? EffortForMode(string? mode) => UsesThinking(mode) ? "high" : null;

    /// <summary>Answer budget by verbosity; code answers run long, so coding gets twice as much.</summary>
    public static int MaxTokensFor(string? mode, string? verbosity)
    {
        var tokens = verbosity switch
        {
            "concise" => 600,
            "detailed" => 2400,
            _ => 1200,
        };
        return UsesThinking(mode) ? tokens * 2 : tokens;
    }
}
