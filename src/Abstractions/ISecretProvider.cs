namespace InterviewCopilot.Core.Abstractions;

/// Per-user secret stash (DPAPI on the desktop; future macOS Keychain).
public interface ISecretProvider
{
    /// <summary>
    /// A null result means no secret is stored under key for this user.
    /// </summary>
    Task<string?> GetAsync(UserContext user, string key, CancellationToken ct);

    Task SetAsync(UserContext user, string key, string value, CancellationToken ct);
}
