using System.Reflection;

namespace InterviewCopilot.Core;

/// <summary>
/// The running build's version, for display ("v1.4.2") — never for logic. It follows
/// <c>InformationalVersion</c> in the Desktop csproj.
/// Core stays reference-free, hence <c>Assembly.GetEntryAssembly</c> (the Desktop
/// app assembly) rather than <c>typeof(App)</c>.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Resolved once on first access and cached for the process lifetime, so every read returns the
    /// same string.
    /// </summary>
    public static string Informational { get; } = Resolve();

    // 0.0.0 when no entry assembly / attribute is reachable; any build-metadata suffix
    // ("1.4.2+abc123") is stripped.
    private static string Resolve()
    {
        var raw = Assembly.GetEntryAssembly()
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(raw))
            return "0.0.0";
        // Only the first '+' matters: "1.4.2+abc123" becomes "1.4.2", and a bare "+x" becomes an
        // empty string.
        var plus = raw.IndexOf('+', StringComparison.Ordinal);
        return plus < 0 ? raw : raw[..plus];
    }
}
