namespace InterviewCopilot.Core.Auth;

/// Lifecycle of the desktop overlay's account login.
public enum AuthStatus
{
    /// <summary>
    /// Zero value: a default AuthStatus reads as SignedOut.
    /// </summary>
    SignedOut,

    /// The browser has been launched and the loopback listener is waiting for the OAuth redirect.
    AwaitingBrowser,

    /// The OAuth callback has landed, either through the in-process loopback listener or through an
    /// OS-delivered <c>interview-copilot://auth/callback</c> URL; the backend code exchange is
    /// in-flight.
    Exchanging,

    SignedIn,

    Failed,
}
