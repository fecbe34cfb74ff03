using System.Net.Http.Json;
using InterviewCopilot.App;
using InterviewCopilot.Core;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Auth;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Pipeline;
using InterviewCopilot.Core.Screenshots;

namespace InterviewCopilot.Tests;

/// <summary>One test a job of ../shared/JOBS.md, each through the program as its start composes it.</summary>
public sealed class JobTests
{
    /// <summary>
    /// The interviewer is silent for speakAt seconds, then plays a 1.0 s tone, then 0.8 s of
    /// silence. That 1.0 s tone is the "1.0 seconds of speech" the transcript assertions expect.
    /// </summary>
    private static string InterviewerWav(string dir, double speakAt = 0.3) =>
        TestEnvironment.Wav(Path.Combine(dir, "interviewer.wav"), 48000, 2, (speakAt, 0, 0), (1.0, 440, 0.5), (0.8, 0, 0));

    /// <summary>
    /// Relay mode with a signed-in account and interviewer audio, as the answer tests need.
    /// </summary>
    private static async Task<AppUnderTest> SignedInWithInterviewerAsync()
    {
        var app = await AppUnderTest.StartAsync(BackendMode.Relay, systemAudioWav: InterviewerWav(TestEnvironment.NewFolder()));
        await app.SignInAsync();
        return app;
    }

    [Fact]
    public async Task StartUpSeedsTheDefaultProfileMakesItActiveAndBuildsItsPrompt()
    {
        await using var app = await AppUnderTest.StartAsync(BackendMode.Local);

        var profiles = app.Get<IProfileService>();
        Assert.Equal("default", profiles.Active?.Id);
        Assert.Equal("default", profiles.ActivePrompt?.ProfileId);
        Assert.Contains("Target role: Senior Full-Stack Engineer", profiles.ActivePrompt!.Text);
        Assert.Contains("Answer in English.", profiles.ActivePrompt.Text);
        // A fresh store holds exactly one profile after start-up, so seeding adds no duplicates.
        Assert.Equal(["default"], (await app.Get<IProfileStore>().ListAsync(UserContext.Local, default)).Select(p => p.Id));

        var output = new StringWriter();
        // With "quit" as its only input, the shell prints its banner and hotkey table and then
        // returns.
        await new ConsoleShell(app.Host, output).RunAsync(new StringReader("quit\n"), default);
        Assert.Contains($"Interview Copilot {AppVersion.Informational}", output.ToString());
        Assert.Matches(@"CycleVerbosity\s+Ctrl\+Shift\+V", output.ToString());
    }

    [Fact]
    public async Task AccountSignsInWithPkceRestoresAtStartAndSignsOutWithRevocation()
    {
        await using var app = await AppUnderTest.StartAsync(BackendMode.Relay);
        await app.SignInAsync();

        var me = await app.Get<IAuthService>().GetMeAsync();
        // The tuple compares subject and tier in one assertion; a free account is expected.
        Assert.Equal((app.Servers.Backend.AccountSub, "free"), (me!.Sub, me.Tier));
        Assert.Equal(0.50m, me.Credits?.Granted);

        // A restarted program signs in again silently from the stored refresh token.
        await app.RestartAsync();
        Assert.True(app.Get<IIdentityState>().IsSignedIn);
        Assert.Equal(app.Servers.Backend.AccountSub, app.Get<IIdentityState>().Sub);
        // The token is kept before sign-out so it can be replayed against the backend afterwards.
        var refresh = await app.Get<ISecretProvider>().GetAsync(UserContext.Local, "Auth:RefreshToken", default);

        await app.Get<IAuthService>().SignOutAsync();
        Assert.False(app.Get<IIdentityState>().IsSignedIn);
        Assert.Equal("", await app.Get<ISecretProvider>().GetAsync(UserContext.Local, "Auth:RefreshToken", default));
        using var http = new HttpClient();
        // Replaying the old refresh token directly at the token endpoint must fail with 400. That
        // shows sign-out revoked it on the server and did not only forget it locally.
        var reuse = await http.PostAsync(app.Servers.BaseUrl + "connect/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token", ["refresh_token"] = refresh!, ["client_id"] = "ai-interview-desktop",
        }));
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, reuse.StatusCode);

        // A sign-out whose caller has already cancelled still forgets the stored session.
        await app.SignInAsync();
        // The cancelled token must still raise, yet the stored refresh token must be cleared
        // anyway.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => app.Get<IAuthService>().SignOutAsync(new CancellationToken(true)));
        Assert.Equal("", await app.Get<ISecretProvider>().GetAsync(UserContext.Local, "Auth:RefreshToken", default));
    }

    [Fact]
    public async Task BothSidesAreTranscribedLiveWithTheEchoGatedAndCaptureCanPauseAndResume()
    {
        // The interviewer's tone runs from 0.3 s to 1.3 s. The microphone's first tone, from 0.5 s
        // to 1.1 s, falls inside it and is gated. Its second tone, from 2.1 s to 3.1 s, is the
        // user speaking alone.
        var dir = TestEnvironment.NewFolder();
        // The microphone hears the interviewer's tone as echo (gated), then the user speaks alone.
        var microphone = TestEnvironment.Wav(Path.Combine(dir, "me.wav"), 44100, 1, (0.5, 0, 0), (0.6, 300, 0.4), (1.0, 0, 0), (1.0, 300, 0.4), (0.6, 0, 0));
        await using var app = await AppUnderTest.StartAsync(BackendMode.Relay, microphoneWav: microphone, systemAudioWav: InterviewerWav(dir));
        await app.SignInAsync();
        using var transcripts = new Recorder<TranscriptEvent>(app.Get<IEventBus>());
        using var states = new Recorder<CaptureStateChangedEvent>(app.Get<IEventBus>());

        // Capture starts only on resume; signing in alone does not start it.
        await app.Get<CopilotOrchestrator>().ResumeAsync(default);

        var interviewer = await transcripts.WaitFor(t => t.IsFinal && t.Speaker == Speaker.Interviewer, "the interviewer's final");
        Assert.StartsWith("Utterance 1: 1.0 seconds of speech", interviewer.Text);
        Assert.True(interviewer.SpeechFinal);
        var user = await transcripts.WaitFor(t => t.IsFinal && t.Speaker == Speaker.User, "the user's final");
        Assert.StartsWith("Utterance 1: 1.0 seconds of speech", user.Text);
        // After a further second, the gated echo must never have produced a second user utterance.
        await Task.Delay(1000);
        Assert.DoesNotContain(transcripts.All, t => t.Speaker == Speaker.User && t.Text.StartsWith("Utterance 2"));

        app.Get<IEventBus>().Publish(new HotkeyEvent(HotkeyAction.PauseResume));
        await states.WaitFor(s => s.State == CaptureState.Paused, "pause");
        app.Get<IEventBus>().Publish(new HotkeyEvent(HotkeyAction.PauseResume));
        // Two Capturing events are expected: one from the resume call and one from the second
        // PauseResume press.
        await TestEnvironment.Until(() => states.All.Count(s => s.State == CaptureState.Capturing) == 2, "resume");
        Assert.Equal(CaptureState.Capturing, app.Get<CopilotOrchestrator>().State);

        // Input that ends mid-utterance still gets the final the service flushes on CloseStream,
        // and a reader that stops early while audio still flows ends the stream.
        var stt = app.Get<ISpeechToText>();
        var flushed = new List<TranscriptEvent>();
        // Tone(50) is 1.0 s of speech with no trailing silence. Any final it produces must
        // therefore come from the flush when the input ends.
        await foreach (var t in stt.StreamAsync(Tone(50), new SttOptions("en", false), default)) flushed.Add(t);
        Assert.Contains(flushed, t => t.IsFinal && t.Text.StartsWith("Utterance 1: 1.0 seconds of speech"));
        // The endless tone stops only because the reader breaks after the first transcript. The 15
        // s timeout fails the test if the stream does not end then.
        await Task.Run(async () => { await foreach (var _ in stt.StreamAsync(Tone(int.MaxValue), new SttOptions("en", false), default)) break; })
            .WaitAsync(TimeSpan.FromSeconds(15));
    }

    /// <summary>A 440 Hz tone as 20 ms frames of 16 kHz mono PCM, at the pace of live capture.</summary>
    private static async IAsyncEnumerable<AudioFrame> Tone(int frames, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Each frame is 320 samples of 2 bytes each (640 bytes); at 16 kHz, 320 samples last 20
        // ms.
        for (var i = 0; i < frames; i++)
        {
            var pcm = new byte[640];
            for (var s = 0; s < 320; s++)
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(s * 2), (short)(16000 * Math.Sin(2 * Math.PI * 440 * s / 16000)));
            yield return new AudioFrame(pcm, TimeSpan.FromMilliseconds(20 * i));
            // The delay paces frames like live capture, so the service sees audio arrive in real
            // time.
            await Task.Delay(20, ct);
        }
    }

    [Fact]
    public async Task AnswersStreamWithCostAfterTheInterviewerStopsAndObeyTheTranscriptWatermark()
    {
        await using var app = await SignedInWithInterviewerAsync();
        var bus = app.Get<IEventBus>();
        using var tokens = new Recorder<LlmTokenEvent>(bus);
        await app.Get<CopilotOrchestrator>().ResumeAsync(default);

        // Auto-trigger: the interviewer's turn is answered once they stop talking.
        var first = await tokens.WaitForAnswer(1);
        Assert.Contains("Interviewer: Utterance 1", first.Text);
        Assert.True(first.Cost > 0);
        Assert.Contains(app.Status!.All, s => s.MessageKey == "Status_AutoTrigger");

        // Regenerate answers the same turn again; a new trigger has nothing new to answer.
        bus.Publish(new HotkeyEvent(HotkeyAction.Regenerate));
        Assert.Contains("Interviewer: Utterance 1", (await tokens.WaitForAnswer(2)).Text);
        bus.Publish(new HotkeyEvent(HotkeyAction.Trigger));
        // The same turn was already answered twice, so a manual trigger finds nothing new.
        Assert.Contains("Nothing new was said", (await tokens.WaitForAnswer(3)).Text);

        // Clear empties the window: the next trigger sends nothing.
        bus.Publish(new HotkeyEvent(HotkeyAction.Clear));
        bus.Publish(new HotkeyEvent(HotkeyAction.Trigger));
        await app.Status.WaitFor(s => s.Message.StartsWith("No transcript or screenshot"), "nothing to send");
        // Still three answers: the trigger after Clear produced only the status message and no
        // request.
        Assert.Equal(3, tokens.Answers().Count);
    }

    [Fact]
    public async Task ACancelledAnswerLeavesItsTurnsForTheNextTrigger()
    {
        await using var app = await SignedInWithInterviewerAsync();
        var bus = app.Get<IEventBus>();
        using var tokens = new Recorder<LlmTokenEvent>(bus);
        using var transcripts = new Recorder<TranscriptEvent>(bus);
        await app.Get<CopilotOrchestrator>().ResumeAsync(default);
        // Waiting for the final ensures there is an interviewer turn before the manual trigger.
        await transcripts.WaitFor(t => t.IsFinal, "the interviewer's final");

        bus.Publish(new HotkeyEvent(HotkeyAction.Trigger));
        // Cancelling after the first partial token interrupts the answer mid-stream rather than
        // before it starts.
        await tokens.WaitFor(t => !t.IsFinal, "the first token");
        bus.Publish(new HotkeyEvent(HotkeyAction.Cancel));
        await app.Status!.WaitFor(s => s.Message == "Generation cancelled", "the cancel");

        // Whichever trigger comes next (the pending auto-trigger was superseded) answers that turn.
        bus.Publish(new HotkeyEvent(HotkeyAction.Trigger));
        Assert.Contains("Interviewer: Utterance 1", (await tokens.WaitForAnswer(1)).Text);
    }

    [Fact]
    public async Task ScreenshotsGoIntoTheNextAnswerAtMostFourAndAreDroppedOnceUsedOutsideCodingMode()
    {
        var dir = TestEnvironment.NewFolder();
        // Local mode with no audio files, so the screenshots are the only input. The 1280x720 PNG
        // stands in for the screen, and its header gives the dimensions quoted in the answer.
        await using var app = await AppUnderTest.StartAsync(BackendMode.Local,
            settings: new() { [AppHost.ScreenPngKey] = TestEnvironment.Png(Path.Combine(dir, "screen.png"), 1280, 720) });
        var bus = app.Get<IEventBus>();
        using var tokens = new Recorder<LlmTokenEvent>(bus);
        await app.Get<CopilotOrchestrator>().ResumeAsync(default);

        for (var i = 0; i < 5; i++) bus.Publish(new HotkeyEvent(HotkeyAction.Screenshot));
        await TestEnvironment.Until(() => app.Status!.All.Count(s => s.MessageKey == "Status_ScreenshotCaptured") == 5, "five captures");
        // Five captures go in, but the queue holds only MaxItems; the answer below expects four.
        Assert.Equal(ScreenshotQueue.MaxItems, app.Get<ScreenshotQueue>().Count);

        bus.Publish(new HotkeyEvent(HotkeyAction.Trigger));
        var withScreenshots = await tokens.WaitForAnswer(1);
        Assert.Contains("4 screenshots came with it (1280x720, 1280x720, 1280x720, 1280x720)", withScreenshots.Text);
        Assert.True(withScreenshots.Cost > 0);
        bus.Publish(new HotkeyEvent(HotkeyAction.Trigger));
        // With the screenshots used up and no transcript in Local mode, this trigger has nothing
        // to send.
        await app.Status!.WaitFor(s => s.Message.StartsWith("No transcript or screenshot"), "the used screenshots dropped");

        // Coding mode keeps building on the same screenshot.
        bus.Publish(new HotkeyEvent(HotkeyAction.CycleMode));
        await TestEnvironment.Until(() => app.Get<IProfileService>().Active?.InterviewMode == "coding", "coding mode");
        bus.Publish(new HotkeyEvent(HotkeyAction.Screenshot));
        await TestEnvironment.Until(() => app.Get<ScreenshotQueue>().Count == 1, "a capture");
        bus.Publish(new HotkeyEvent(HotkeyAction.Trigger));
        await tokens.WaitForAnswer(2);
        bus.Publish(new HotkeyEvent(HotkeyAction.Trigger));
        // In coding mode, the screenshot used by answer 2 stays queued and goes into answer 3 as
        // well.
        Assert.Contains("1 screenshot came with it", (await tokens.WaitForAnswer(3)).Text);
    }

    [Fact]
    public async Task TheFooterShowsThatUpdatesAreNotCheckedInThisBuild()
    {
        await using var app = await AppUnderTest.StartAsync(BackendMode.Local);
        var output = new StringWriter();
        // The shell runs on empty input, which is enough for it to print the footer with the
        // update status.
        await new ConsoleShell(app.Host, output).RunAsync(new StringReader(""), default);
        Assert.Contains("updates: NotCheckedInThisMode", output.ToString());
    }
}
