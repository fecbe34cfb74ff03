using System.Net.Http.Json;

namespace InterviewCopilot.Core.Auth;

/// <summary>
/// Local deployment: there is no sign-in wall. Sign-in and sign-out do nothing, there is no access
/// token, and a sign-in callback is reported as handled.
/// </summary>
public sealed class LocalAuthService : IAuthService
{
    /// <summary>
    /// Doing nothing keeps callers that always sign in first working unchanged in the local build.
    /// </summary>
    public Task SignInAsync(CancellationToken ct = default, bool forceReauth = false) => Task.CompletedTask;

    /// <summary>
    /// Reporting the callback as handled stops callers from treating it as an unrecognised sign-in
    /// result.
    /// </summary>
    public Task<SignInCallbackOutcome> CompleteSignInAsync(Uri callbackUri, CancellationToken ct = default)
        => Task.FromResult(SignInCallbackOutcome.Handled);

    /// <summary>
    /// A null token means requests go out with no Authorization header.
    /// </summary>
    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);

    public Task SignOutAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// There is no stored session to restore, so startup never waits on sign-in here.
    /// </summary>
    public Task RestoreSessionAsync(CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>No profile without a session; <see cref="LocalIdentityState"/> is the identity.</summary>
    public Task<MeSnapshot?> GetMeAsync(CancellationToken ct = default) => Task.FromResult<MeSnapshot?>(null);
}

/// <summary>
/// The local build's permanent identity: always signed in, with no e-mail, subject or error.
/// </summary>
public sealed class LocalIdentityState : IIdentityState
{
    public bool IsSignedIn => true;
    public string? Email => null;
    public string? Sub => null;
    public AuthStatus Status => AuthStatus.SignedIn;
    public string? LastError => null;

    /// <summary>Never raised — the identity is a constant.</summary>
    public event EventHandler? Changed;
}
