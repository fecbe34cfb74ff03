using System.Net.Http.Headers;

namespace InterviewCopilot.Core.Auth;

/// <summary>
/// Attaches a valid account access token to outgoing backend requests,
/// silently refreshing it when expired. Leaves the request untouched when not
/// signed in, so plain unauthenticated endpoints keep working.
/// </summary>
public sealed class BearerTokenDelegatingHandler : DelegatingHandler
{
    private readonly IAuthService _auth;

    /// <summary>Wires in the auth service used to obtain access tokens.</summary>
    public BearerTokenDelegatingHandler(IAuthService auth) => _auth = auth;

    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Called for every request, including the token endpoint itself; while a refresh holds the
        // lock, this call waits on it.
        var token = await _auth.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        // When the user is signed out, or offline with no valid access token, the request goes out
        // without an Authorization header instead of failing.
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // An Authorization header that was already set on the request is overwritten whenever a
        // token is available.
        return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
