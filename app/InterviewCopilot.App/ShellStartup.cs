using InterviewCopilot.Core;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Auth;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace InterviewCopilot.App;

/// <summary>
/// The shell's first steps at start: keep a configured Anthropic key in the secret store, where
/// ClaudeLanguageModel reads it, and in Relay mode restore the signed-in session.
/// </summary>
public sealed class ShellStartup(IConfiguration config, ISecretProvider secrets, IAuthService auth, IOptions<BackendOptions> backend) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (config[AppHost.AnthropicApiKeyKey] is { Length: > 0 } apiKey)
            await secrets.SetAsync(UserContext.Local, AppHost.AnthropicApiKeyKey, apiKey, cancellationToken).ConfigureAwait(false);
        if (backend.Value.Mode == BackendMode.Relay)
            await auth.RestoreSessionAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
