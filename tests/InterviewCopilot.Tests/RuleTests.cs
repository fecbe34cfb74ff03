/*
 * Tests account and capture rules through a full program host: relay capture is refused until the
 * user signs in, a refused transcription credential is announced once, and the stored refresh
 * token survives restarts until the identity server rejects it.
 */
using InterviewCopilot.Core;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Auth;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Pipeline;

namespace InterviewCopilot.Tests;

/// <summary>Account and capture rules the jobs rest on, through the program.</summary>
public sealed class RuleTests
{
    [Fact]
    public async Task RelayCaptureNeedsAnAccountAndARefusedSttCredentialIsAnnouncedOnce()
    {
        var dir = TestEnvironment.NewFolder();
        var wav = TestEnvironment.Wav(Path.Combine(dir, "tone.wav"), 16000, 1, (1.0, 440, 0.5));
        // With zero granted credit, the server refuses the transcription credential. The same
        // one-second mono tone feeds both devices.
        await using var app = await AppUnderTest.StartAsync(BackendMode.Relay, server: o => o.GrantedCreditUsd = 0,
            microphoneWav: wav, systemAudioWav: wav);
        var orchestrator = app.Get<CopilotOrchestrator>();

        await orchestrator.ResumeAsync(default);
        // Resuming before sign-in posts the sign-in notice and leaves capture paused.
        await app.Status!.WaitFor(s => s.MessageKey == "Status_SignInRequired", "the sign-in notice");
        Assert.Equal(CaptureState.Paused, orchestrator.State);

        await app.SignInAsync();
        await orchestrator.ResumeAsync(default);
        Assert.Equal(CaptureState.Capturing, orchestrator.State);
        var refusal = await app.Status.WaitFor(s => s.MessageKey == "Status_SttNoCredential", "the credential refusal");
        Assert.Equal("Live transcription is not included in your plan.", refusal.Message);
        // After a further wait, there must still be exactly one refusal notice.
        await Task.Delay(1500);
        Assert.Single(app.Status.All, s => s.MessageKey == "Status_SttNoCredential");
    }

    [Fact]
    public async Task TheRefreshTokenSurvivesAnUnreachableIdentityServerAndGoesWhenTheServerRejectsIt()
    {
        await using var app = await AppUnderTest.StartAsync(BackendMode.Relay);
        await app.SignInAsync();
        var sub = app.Get<IIdentityState>().Sub;
        var stored = await app.Get<ISecretProvider>().GetAsync(UserContext.Local, "Auth:RefreshToken", default);

        // The restart points the backend at a free port with nothing listening. The user stays
        // signed in as the same subject, and the stored token is unchanged.
        await app.RestartAsync(new() { ["Backend:BaseUrl"] = $"http://127.0.0.1:{TestEnvironment.FreePort()}/" });
        Assert.True(app.Get<IIdentityState>().IsSignedIn);
        Assert.Equal(sub, app.Get<IIdentityState>().Sub);
        Assert.Equal(stored, await app.Get<ISecretProvider>().GetAsync(UserContext.Local, "Auth:RefreshToken", default));

        // The identity server forgets the token; the next start is told so and forgets it too.
        using var http = new HttpClient();
        // The token is revoked at the server's revocation endpoint.
        await http.PostAsync(app.Servers.BaseUrl + "connect/revocation", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = stored! }));
        // After restarting against the real server, the app is signed out and the stored token
        // reads as an empty string.
        await app.RestartAsync(new() { ["Backend:BaseUrl"] = app.Servers.BaseUrl });
        Assert.False(app.Get<IIdentityState>().IsSignedIn);
        Assert.Equal("", await app.Get<ISecretProvider>().GetAsync(UserContext.Local, "Auth:RefreshToken", default));
    }
}
