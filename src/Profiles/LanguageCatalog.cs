namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// The languages Deepgram's nova-3 transcribes, by their base code, with the names the overlay
/// shows. English is the fallback for anything else.
/// </summary>
public static class LanguageCatalog
{
    private const string Fallback = "en";

    private static readonly Dictionary<string, string> Names = new(StringComparer.Ordinal)
    {
        ["en"] = "English", ["es"] = "Spanish", ["fr"] = "French", ["de"] = "German",
        ["it"] = "Italian", ["pt"] = "Portuguese", ["nl"] = "Dutch", ["ru"] = "Russian",
        ["uk"] = "Ukrainian", ["pl"] = "Polish", ["ja"] = "Japanese", ["hi"] = "Hindi",
    };

    /// <summary>
    /// The base code of <paramref name="code"/> ("en-US" → "en") when nova-3 takes it; English with
    /// <paramref name="fellBack"/> set for a blank or unknown code.
    /// </summary>
    public static string ValidateForDeepgram(string? code, out bool fellBack)
    {
        var normalized = (code ?? string.Empty).Trim().Replace('_', '-').ToLowerInvariant();
        var dash = normalized.IndexOf('-');
        if (dash >= 0) normalized = normalized[..dash];
        fellBack = !Names.ContainsKey(normalized);
        return fellBack ? Fallback : normalized;
    }

    /// <summary>The language's English name, or the code itself when it is not in the catalogue.</summary>
    public static string DisplayName(string? code)
    {
        var normalized = ValidateForDeepgram(code, out var fellBack);
        return fellBack ? code ?? string.Empty : Names[normalized];
    }
}
