namespace InterviewCopilot.Core.Auth;

/// The central desktop-account lifecycle: browser launch, loopback callback handling, backend
/// code exchange, token storage, /me refresh, and sign-out.
public interface IAuthService
{
    /// <summary>
    /// ct comes before forceReauth, so passing forceReauth positionally also needs a token. Use the
    /// named argument.
    /// </summary>
    Task SignInAsync(CancellationToken ct = default, bool forceReauth = false);

    /// Complete a sign-in from an OS-delivered OAuth callback URL. The deep-link/listener race is
    /// intentionally absorbed here: whichever path receives the callback first owns it; the other
    /// observes `Handled` and can safely latch the same callback signal.
    Task<SignInCallbackOutcome> CompleteSignInAsync(Uri callbackUri, CancellationToken ct = default);

    Task<string> GetAccessTokenAsync(CancellationToken ct = default);

    Task SignOutAsync(CancellationToken ct = default);

    /// Rehydrate from the DPAPI-stored refresh token after a restart. A missing stored secret
    /// clears any stale token slot and stays signed out.
    Task RestoreSessionAsync(CancellationToken ct = default);

    Task<MeSnapshot> GetMeAsync(CancellationToken ct = default);
}

public enum SignInCallbackOutcome
{
    Handled,
    /// <summary>
    /// Returned when no sign-in is waiting for a callback.
    /// </summary>
    NoPendingSignIn,
}
