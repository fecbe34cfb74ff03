using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Auth;

/// <summary>
/// OIDC Authorization Code + PKCE sign-in against the backend, token storage
/// (refresh token in the <see cref="ISecretProvider"/> vault), silent refresh,
/// and sign-out/revocation.
/// </summary>
public sealed class AuthService : IAuthService, IIdentityState
{
    /// <summary>
    /// Named <see cref="HttpClient"/> used for identity/API calls. Registered
    /// at app startup WITHOUT the bearer-token delegating handler: a refresh holds
    /// <c>_refreshLock</c> while it posts to connect/token, and the handler would wait on that
    /// lock; <c>v1/me</c> sets its own Authorization header.
    /// </summary>
    public const string HttpClientName = "backend";

    // UserContext.Local is deliberate: these entries hold the machine's auth
    // session, which must not change identity when the user signs in or out.
    // Signing out is what clears them.
    private const string RefreshSecretKey = "Auth:RefreshToken";
    private const string LastSubSecretKey = "Auth:LastSub";
    private const string LastEmailSecretKey = "Auth:LastEmail";

    /// <summary>
    /// Treat an access token as expired a little early so a request in flight
    /// never carries a token about to lapse.
    /// </summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan RevocationTimeout = TimeSpan.FromSeconds(5);
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory _httpFactory;
    private readonly ISecretProvider _secrets;
    private readonly BackendOptions _options;
    private readonly IBrowserLauncher _browser;
    private readonly ILogger<AuthService> _logger;

    // In-memory only; lost if the app restarts mid sign-in, which is fine.
    private string? _pendingVerifier;
    private string? _pendingState;

    private string? _accessToken;
    private DateTimeOffset _accessExpiresAt;
    private string? _refreshToken;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    /// <summary>Wires the service to its HTTP client, secret vault, options, and browser launcher.</summary>
    public AuthService(
        IHttpClientFactory httpFactory,
        ISecretProvider secrets,
        IOptions<BackendOptions> options,
        IBrowserLauncher browser,
        ILogger<AuthService> logger)
    {
        _httpFactory = httpFactory;
        _secrets = secrets;
        _options = options.Value;
        _browser = browser;
        _logger = logger;
    }

    /// <inheritdoc />
    public bool IsSignedIn => _refreshToken is not null;

    /// <inheritdoc />
    public string? Email { get; private set; }

    /// <inheritdoc />
    public string? Sub { get; private set; }

    /// <summary>
    /// Current sign-in lifecycle state, raised through <see cref="Changed"/>
    /// along with <see cref="LastError"/>.
    /// </summary>
    public AuthStatus Status { get; private set; }

    /// <summary>
    /// Human-readable reason for the last <see cref="AuthStatus.Failed"/> state; null otherwise.
    /// </summary>
    public string? LastError { get; private set; }

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <inheritdoc />
    public Task SignInAsync(CancellationToken ct = default, bool forceReauth = false)
    {
        // A new attempt replaces any pending verifier and state, so only the most recently opened
        // browser tab can complete sign-in; an earlier tab's callback fails the state check.
        var (verifier, challenge, state) = PkceCodes.Generate();
        _pendingVerifier = verifier;
        _pendingState = state;

        // The challenge and state go in unescaped, so PkceCodes must yield URL-safe strings; the
        // client id, redirect URI and scopes are escaped because configuration can hold spaces, as
        // the default scopes do.
        var url = $"{BaseUrl()}/connect/authorize" +
                  $"?response_type=code" +
                  $"&client_id={Uri.EscapeDataString(_options.ClientId)}" +
                  $"&redirect_uri={Uri.EscapeDataString(_options.RedirectUri)}" +
                  $"&scope={Uri.EscapeDataString(_options.Scopes)}" +
                  $"&code_challenge={challenge}" +
                  $"&code_challenge_method=S256" +
                  (forceReauth ? "&prompt=login" : string.Empty) +
                  $"&state={state}";

        _logger.LogInformation("Sign-in: opening system browser to the authorize endpoint");
        SetStatus(AuthStatus.AwaitingBrowser);
        // Returns once the browser is launched; completion arrives later through
        // CompleteSignInAsync, and Status stays AwaitingBrowser until then.
        _browser.Open(url);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task<SignInCallbackOutcome> CompleteSignInAsync(Uri callbackUri, CancellationToken ct = default)
    {
        var query = ParseQuery(callbackUri.Query);

        // An error from the authorization server is reported before state is checked, so its
        // description reaches the user even when this process started no sign-in.
        if (query.TryGetValue("error", out var error))
        {
            _logger.LogError("Sign-in returned an error: {Error} {Description}",
                error, query.GetValueOrDefault("error_description"));
            SetStatus(AuthStatus.Failed, query.GetValueOrDefault("error_description") ?? error);
            return SignInCallbackOutcome.Handled;
        }

        if (!query.TryGetValue("code", out var code) || !query.TryGetValue("state", out var state))
        {
            _logger.LogError("Sign-in callback missing code/state");
            SetStatus(AuthStatus.Failed, "Sign-in response was incomplete. Please try again.");
            return SignInCallbackOutcome.Handled;
        }

        // A callback with no pending attempt is not a failure: this process did
        // not start the sign-in (typically a cold start launched by the browser).
        // It must not report success for a callback it cannot verify, so it
        // signals that the callback belongs to another process.
        if (_pendingState is null)
        {
            _logger.LogInformation("Sign-in callback with no sign-in pending in this process (cold start) — signalling restart");
            return SignInCallbackOutcome.NoPendingSignIn;
        }

        // Ordinal comparison of the echoed state rejects a callback this attempt did not start;
        // the pending verifier is kept, so the correct callback can still arrive afterwards.
        if (!string.Equals(state, _pendingState, StringComparison.Ordinal))
        {
            _logger.LogError("Sign-in state mismatch — ignoring callback");
            SetStatus(AuthStatus.Failed, "Sign-in could not be verified. Please try again.");
            return SignInCallbackOutcome.Handled;
        }

        // The pending values are cleared before the exchange, so one code is redeemed at most
        // once, even when the exchange then fails.
        var verifier = _pendingVerifier;
        _pendingState = null;
        _pendingVerifier = null;

        SetStatus(AuthStatus.Exchanging);
        try
        {
            // The redirect URI must match the one sent to the authorize endpoint exactly, and the
            // verifier must be the one whose S256 hash went out as the challenge.
            var exchange = await ExchangeAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code!,
                ["redirect_uri"] = _options.RedirectUri,
                ["client_id"] = _options.ClientId,
                ["code_verifier"] = verifier!,
            }, ct).ConfigureAwait(false);

            if (exchange.Status == TokenExchangeStatus.Unavailable)
            {
                SetStatus(AuthStatus.Failed, "Could not reach the server. Check your connection and try again.");
                return SignInCallbackOutcome.Handled;
            }

            // A rejected grant lands here rather than in the Unavailable branch, so the user is
            // told to retry instead of to check the connection.
            if (exchange.Token is not { } token)
            {
                SetStatus(AuthStatus.Failed, "Could not complete sign-in with the server. Please try again.");
                return SignInCallbackOutcome.Handled;
            }

            // A new sign-in may be another account, so its identity is resolved afresh instead of
            // kept from the previous session.
            Sub = null;
            await ApplyTokensAsync(token, ct).ConfigureAwait(false);
            _logger.LogInformation("Sign-in complete ({Email})", Email ?? Sub ?? "unknown");
            SetStatus(AuthStatus.SignedIn);
            return SignInCallbackOutcome.Handled;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "Sign-in could not be completed");
            SetStatus(AuthStatus.Failed, "Could not complete sign-in. Please try again.");
            return SignInCallbackOutcome.Handled;
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // Fast path without the lock; every refresh runs serialized behind _refreshLock, so
        // concurrent callers never redeem one refresh token twice.
        if (IsAccessValid())
            return _accessToken;

        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another call may have refreshed while we waited for the lock.
            if (IsAccessValid())
                return _accessToken;

            if (_refreshToken is null)
                return null;

            return await RefreshLockedAsync(ct).ConfigureAwait(false)
                ? _accessToken
                : null;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        // The token is captured before ClearAsync nulls the field, so revocation uses the token
        // that was actually live.
        var refresh = _refreshToken;
        try
        {
            if (!string.IsNullOrEmpty(refresh))
                await RevokeRefreshTokenAsync(refresh, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if revocation throws or is cancelled, so local sign-out always completes
            // and the vault entries are blanked; the writes take no token for the same reason.
            await ClearAsync(CancellationToken.None).ConfigureAwait(false);
            SetStatus(AuthStatus.SignedOut);
        }
    }

    /// <inheritdoc />
    public async Task RestoreSessionAsync(CancellationToken ct = default)
    {
        // The vault stores an empty string for "no session", because ClearAsync blanks the entries
        // rather than removing them.
        var stored = await _secrets.GetAsync(UserContext.Local, RefreshSecretKey, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(stored))
            return;

        // Set before refreshing, so that IsSignedIn stays true when the server is unreachable,
        // since RefreshLockedAsync keeps the token in that case.
        _refreshToken = stored;

        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await RefreshLockedAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _refreshLock.Release();
            // Stays SignedOut when the refresh was rejected — a stale session is not
            // a session — but an unreachable identity server must not paint the
            // account UI as signed out while the session survives on disk.
            SetStatus(IsSignedIn ? AuthStatus.SignedIn : AuthStatus.SignedOut);
        }
    }

    /// <inheritdoc />
    public async Task<MeSnapshot?> GetMeAsync(CancellationToken ct = default)
    {
        var accessToken = await GetAccessTokenAsync(ct).ConfigureAwait(false);
        return accessToken is null ? null : await FetchMeAsync(accessToken, ct).ConfigureAwait(false);
    }

    private async Task<MeSnapshot?> FetchMeAsync(string accessToken, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "v1/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http().SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("GET /v1/me returned {Status}", (int)response.StatusCode);
                return null;
            }
            return JsonSerializer.Deserialize<MeSnapshot>(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false), WebJson);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "GET /v1/me failed");
            return null;
        }
    }

    /// <summary>True while the in-memory access token is present and not near expiry.</summary>
    private bool IsAccessValid() =>
        _accessToken is not null && DateTimeOffset.UtcNow < _accessExpiresAt - ExpirySkew;

    /// <summary>
    /// Redeems the refresh token for a new access (and possibly rotated refresh)
    /// token. Caller must hold <see cref="_refreshLock"/>.
    /// </summary>
    private async Task<bool> RefreshLockedAsync(CancellationToken ct)
    {
        // Reads _refreshToken without a null check, so callers must have confirmed it is set while
        // holding the lock.
        var exchange = await ExchangeAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = _refreshToken!,
            ["client_id"] = _options.ClientId,
        }, ct).ConfigureAwait(false);

        // Unavailable keeps _refreshToken and Status untouched; the next GetAccessTokenAsync call
        // tries again, because no access token was stored.
        if (exchange.Status == TokenExchangeStatus.Unavailable)
        {
            // Offline at launch is routine on a desktop: keep the refresh token so the
            // session resumes once the server is reachable, and fall back to the cached
            // account id so personal data stays usable meanwhile.
            _logger.LogWarning("Token refresh could not reach the identity server — keeping the stored session");
            await RestoreCachedIdentityAsync(ct).ConfigureAwait(false);
            return false;
        }

        // A success body without an access token counts as a rejection and clears the session.
        if (exchange.Token is { } token && !string.IsNullOrEmpty(token.AccessToken))
        {
            await ApplyTokensAsync(token, ct).ConfigureAwait(false);
            return true;
        }

        _logger.LogWarning("Token refresh was rejected by the identity server — clearing session");
        await ClearAsync(ct).ConfigureAwait(false);
        SetStatus(AuthStatus.SignedOut);
        return false;
    }

    /// <summary>
    /// Adopts a freshly issued token pair: stores the access token in memory,
    /// persists any rotated refresh token, and resolves the signed-in identity.
    /// </summary>
    private async Task ApplyTokensAsync(TokenResponse token, CancellationToken ct)
    {
        _accessToken = token.AccessToken;
        // A missing or zero expires_in defaults to one hour; with the 60 s skew, the token is
        // refreshed after 59 minutes.
        _accessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn > 0 ? token.ExpiresIn : 3600);

        // Without rotation the server omits refresh_token, and the existing stored token stays in
        // use.
        if (!string.IsNullOrEmpty(token.RefreshToken))
        {
            _refreshToken = token.RefreshToken;
            await _secrets.SetAsync(UserContext.Local, RefreshSecretKey, token.RefreshToken, ct).ConfigureAwait(false);
        }

        await ResolveIdentityAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Populates <see cref="Sub"/>/<see cref="Email"/> from the live <c>GET /v1/me</c>
    /// when not already known, persisting the account id for offline start.
    /// </summary>
    private async Task ResolveIdentityAsync(CancellationToken ct)
    {
        // Sub is cleared only by ClearAsync and by a completed sign-in, so refreshes skip the
        // /v1/me call entirely.
        if (Sub is not null) return;

        // Fetch /v1/me with the just-issued access token rather than reading the
        // access token's own claims.
        var me = _accessToken is null ? null : await FetchMeAsync(_accessToken, ct).ConfigureAwait(false);
        var livingSub = me?.Sub;
        if (!string.IsNullOrEmpty(livingSub))
        {
            Sub = livingSub;
            Email = me!.Email;
            await _secrets.SetAsync(UserContext.Local, LastSubSecretKey, livingSub, ct).ConfigureAwait(false);
            // Email is stored as an empty string when absent, and NullIfEmpty turns it back into
            // null on offline restore.
            await _secrets.SetAsync(UserContext.Local, LastEmailSecretKey, me.Email ?? string.Empty, ct).ConfigureAwait(false);
            RaiseChanged();
            return;
        }

        await RestoreCachedIdentityAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Falls back to the last known account id (and email) cached in the secret
    /// store, so personal data stays usable when the server is unreachable.
    /// </summary>
    private async Task RestoreCachedIdentityAsync(CancellationToken ct)
    {
        // Offline, RestoreSessionAsync reaches this through the refresh, giving
        // IdentityDataOwnerProvider a Sub so personal data stays selected while the server is
        // unreachable.
        if (Sub is not null) return;
        Sub = NullIfEmpty(await _secrets.GetAsync(UserContext.Local, LastSubSecretKey, ct).ConfigureAwait(false));
        Email = NullIfEmpty(await _secrets.GetAsync(UserContext.Local, LastEmailSecretKey, ct).ConfigureAwait(false));
        _logger.LogWarning("Could not resolve the account from the server; falling back to the cached id (available: {HasCachedSub})", Sub is not null);
        if (Sub is not null) RaiseChanged();
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>Drops the refresh token and clears the in-memory access token and identity.</summary>
    private async Task ClearAsync(CancellationToken ct)
    {
        _accessToken = null;
        _refreshToken = null;
        _accessExpiresAt = default;
        Email = null;
        Sub = null;
        // Blanking Auth:LastSub is what makes a later offline start fall back to the local owner
        // instead of the previous account.
        await _secrets.SetAsync(UserContext.Local, RefreshSecretKey, string.Empty, ct).ConfigureAwait(false);
        await _secrets.SetAsync(UserContext.Local, LastSubSecretKey, string.Empty, ct).ConfigureAwait(false);
        await _secrets.SetAsync(UserContext.Local, LastEmailSecretKey, string.Empty, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort refresh-token revocation; failures are logged and ignored so
    /// local sign-out always completes.
    /// </summary>
    private async Task RevokeRefreshTokenAsync(string refreshToken, CancellationToken ct)
    {
        try
        {
            using var content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["token"] = refreshToken,
                ["token_type_hint"] = "refresh_token",
                ["client_id"] = _options.ClientId,
            });
            // Linked to the caller's token and capped at 5 s, so an unresponsive server cannot
            // hold up sign-out; the filter below swallows that timeout, because ct itself was not
            // cancelled.
            using var revokeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            revokeCts.CancelAfter(RevocationTimeout);
            using var response = await Http().PostAsync("connect/revocation", content, revokeCts.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("Token revocation returned {Status}", (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Token revocation request failed; clearing local session anyway");
        }
    }

    /// <summary>
    /// POSTs a form to the token endpoint and classifies the outcome: a live
    /// token, a definitive rejection, or a server that could not be consulted.
    /// </summary>
    private async Task<TokenExchangeResult> ExchangeAsync(IDictionary<string, string> form, CancellationToken ct)
    {
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var response = await Http().PostAsync("connect/token", content, ct).ConfigureAwait(false);

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var statusCode = (int)response.StatusCode;
            if (response.IsSuccessStatusCode)
            {
                // Deserialized without WebJson, so TokenResponse must map snake_case names through
                // its own attributes; a literal "null" body counts as Unavailable.
                var token = JsonSerializer.Deserialize<TokenResponse>(body);
                return token is null
                    ? new TokenExchangeResult(TokenExchangeStatus.Unavailable, null)
                    : new TokenExchangeResult(TokenExchangeStatus.Success, token);
            }

            // Only a 400 or 401 that carries a recognized OAuth error code is a rejection; a 401
            // from a proxy with some other body falls through to Unavailable.
            if ((statusCode == 400 || statusCode == 401) && IsFatalOAuthError(body))
            {
                _logger.LogError("Token endpoint rejected the grant ({Status}): {Body}", statusCode, body);
                return new TokenExchangeResult(TokenExchangeStatus.Rejected, null);
            }

            // 5xx, 429, a gateway's own status, or an unparseable body: the server was
            // consulted but could not answer. The grant may be perfectly valid.
            _logger.LogWarning("Token endpoint {Status} — treating the server as temporarily unavailable: {Body}", statusCode, body);
            return new TokenExchangeResult(TokenExchangeStatus.Unavailable, null);
        }
        catch (JsonException ex)
        {
            // A body that is not JSON (proxy error page, truncated response):
            // transient, never grounds to forget the session.
            _logger.LogWarning(ex, "Token endpoint returned a body that is not a token response");
            return new TokenExchangeResult(TokenExchangeStatus.Unavailable, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Token exchange could not reach the identity server");
            return new TokenExchangeResult(TokenExchangeStatus.Unavailable, null);
        }
    }

    private enum TokenExchangeStatus
    {
        Success,
        /// <summary>The server answered and refused these credentials.</summary>
        Rejected,
        /// <summary>No answer followed from the server; the credentials were never judged.</summary>
        Unavailable,
    }

    private sealed record TokenExchangeResult(TokenExchangeStatus Status, TokenResponse? Token);

    /// <summary>
    /// True only for OAuth errors that mean these credentials are definitively
    /// unusable — never for transport failures, 5xx, or a body that is not an
    /// OAuth error at all. Clearing on anything else would trade a transient
    /// outage for an unintended forced sign-out.
    /// </summary>
    private static bool IsFatalOAuthError(string body)
    {
        // Malformed JSON throws JsonException here, and ExchangeAsync catches it as Unavailable.
        var error = JsonSerializer.Deserialize<OAuthError>(body, WebJson)?.Error;
        return error is "invalid_grant" or "invalid_client"
            or "unauthorized_client" or "unsupported_grant_type" or "invalid_request";
    }

    private sealed record OAuthError(string? Error);

    /// <summary>
    /// Returns the named HTTP client with a trailing-slash base address, so
    /// relative requests such as <c>v1/me</c> resolve under the configured base URL.
    /// </summary>
    private HttpClient Http()
    {
        var client = _httpFactory.CreateClient(HttpClientName);
        // ??= keeps a base address that is already configured; the client is created for each
        // call, so this runs every time.
        client.BaseAddress ??= new Uri(BaseUrl() + "/");
        return client;
    }

    /// <summary>The configured backend base URL with any trailing slash removed.</summary>
    private string BaseUrl() => _options.BaseUrl.TrimEnd('/');

    /// <summary>Raises <see cref="Changed"/>.</summary>
    private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private void SetStatus(AuthStatus status, string? error = null)
    {
        Status = status;
        LastError = error;
        RaiseChanged();
    }

    /// <summary>
    /// Parses an <c>application/x-www-form-urlencoded</c> query string into a
    /// case-insensitive map, tolerating a leading '?' and returning empty for
    /// null/empty input.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string? query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query)) return result;
        // Handles both Uri.Query, which includes the '?', and a bare query string.
        if (query[0] == '?') query = query[1..];
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            // A key without '=' maps to an empty value, so TryGetValue("code") still succeeds with
            // an empty code and the exchange then fails on the server.
            if (equals < 0) { result[Uri.UnescapeDataString(pair)] = string.Empty; continue; }
            // The last occurrence of a repeated key wins. Uri.UnescapeDataString leaves '+'
            // unchanged rather than turning it into a space.
            result[Uri.UnescapeDataString(pair[..equals])] = Uri.UnescapeDataString(pair[(equals + 1)..]);
        }
        return result;
    }

}
