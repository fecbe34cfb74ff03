/*
 * Exposes the current sign-in identity, auth status and last error, raising Changed on updates.
 */
namespace InterviewCopilot.Core.Auth;

public interface IIdentityState
{
    bool IsSignedIn { get; }

    string? Email { get; }

    string? Sub { get; }

    AuthStatus Status { get; }

    string? LastError { get; }

    event EventHandler? Changed;
}
