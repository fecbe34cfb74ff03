namespace InterviewCopilot.Core;

/// <summary>
/// The caller for an auth-aware operation. Threaded through every repository / service
/// signature so user scoping is decided up front rather than retrofitted.
/// Desktop's <c>Local</c> owner preserves today's personal, local behavior.
/// </summary>
public readonly record struct UserContext(string OwnerId)
{
    /// <summary>The single local user — what Desktop runs as until identity lands.</summary>
    public static readonly UserContext Local = new("local-user");
}
