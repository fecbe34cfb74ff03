/*
 * Serves the sign-in redirect on the host, port and path of the configured redirect URI. The full
 * URL of each incoming request goes to the auth service, and the browser gets an HTML page
 * reporting the resulting identity status. When the host stops, the registered cancellation stops
 * the listener, the pending GetContextAsync fails, and the loop returns.
 */
using System.Net;
using System.Text;
using InterviewCopilot.Core.Auth;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace InterviewCopilot.App;

/// <summary>
/// The loopback listener the sign-in flow redirects to: it hands the callback URL to the auth
/// service and answers the browser with a short page.
/// </summary>
public sealed class SignInCallbackListener(IAuthService auth, IIdentityState identity, IOptions<BackendOptions> backend,
    ILogger<SignInCallbackListener> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var redirect = new Uri(backend.Value.RedirectUri);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"{redirect.Scheme}://{redirect.Host}:{redirect.Port}{redirect.AbsolutePath.TrimEnd('/')}/");
        listener.Start();
        await using var stop = stoppingToken.Register(listener.Stop);
        while (!stoppingToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            // The page text comes from the identity state after completion; the outcome appears
            // only when sign-in failed and no LastError is set.
            var outcome = await auth.CompleteSignInAsync(context.Request.Url!, stoppingToken).ConfigureAwait(false);
            var page = identity.Status == AuthStatus.SignedIn
                ? "Signed in. You can close this window and return to Interview Copilot."
                : $"Sign-in did not complete: {identity.LastError ?? outcome.ToString()}";
            logger.LogInformation("Sign-in callback handled: {Outcome}, {Status}", outcome, identity.Status);
            // The message is HTML-encoded because LastError or the outcome text is placed into the
            // page.
            var body = Encoding.UTF8.GetBytes($"<!doctype html><title>Interview Copilot</title><p>{WebUtility.HtmlEncode(page)}</p>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(body, stoppingToken).ConfigureAwait(false);
            context.Response.Close();
        }
    }
}
