/*
 * Runs end-to-end tests of the profile, CV, sync, session-log and secret jobs against a fully
 * built program host and the servers started in this process. Each test gets its own app through
 * AppUnderTest, with its own data folder, and the app is disposed at the end of the test. A test
 * drives the app through hotkey events on the event bus and through the orchestrator, store and
 * sync services it resolves. Results are awaited by polling with TestEnvironment.Until or by a
 * Recorder, which only sees events published after it subscribes.
 */
using InterviewCopilot.App;
using InterviewCopilot.Core;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Auth;
using InterviewCopilot.Core.Backend;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Pipeline;
using InterviewCopilot.Core.Sync;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace InterviewCopilot.Tests;

/// <summary>The profile, CV, sync, session and secret jobs of ../shared/JOBS.md, through the program.</summary>
public sealed class JobTests2
{
    [Fact]
    public async Task ProfileControlsCycleProfileModeAndVerbosityAndTheLanguageSwapRestartsTranscription()
    {
        var dir = TestEnvironment.NewFolder();
        // The interviewer speaks before the swap and again after it.
        var wav = TestEnvironment.Wav(Path.Combine(dir, "interviewer.wav"), 48000, 2, (0.3, 0, 0), (0.8, 440, 0.5), (4.0, 0, 0), (0.8, 440, 0.5), (1.0, 0, 0));
        await using var app = await AppUnderTest.StartAsync(BackendMode.Relay, systemAudioWav: wav);
        await app.SignInAsync();
        var owner = app.Get<IDataOwnerProvider>().Current;
        // Saved under the account owner that sign-in made current, so CycleProfile has a second
        // profile to move to.
        await app.Get<IProfileStore>().SaveAsync(owner, Recordings.Profile(owner, "zeta", "Zeta"), default);
        var profiles = app.Get<IProfileService>();
        var bus = app.Get<IEventBus>();

        // Publish does not wait for the handler, so each hotkey's effect is polled for before the
        // next hotkey is sent.
        bus.Publish(new HotkeyEvent(HotkeyAction.CycleProfile));
        await TestEnvironment.Until(() => profiles.Active?.Id == "zeta", "the next profile");
        bus.Publish(new HotkeyEvent(HotkeyAction.CycleMode));
        await TestEnvironment.Until(() => profiles.ActivePrompt?.Text.Contains("Interview mode: coding") == true, "coding mode in the prompt");
        bus.Publish(new HotkeyEvent(HotkeyAction.CycleVerbosity));
        await TestEnvironment.Until(() => profiles.ActivePrompt?.Text.Contains("Answer length: concise") == true, "concise in the prompt");
        // Mode is read back from the store, which shows it was persisted. Verbosity is read from
        // the active profile.
        Assert.Equal(("coding", "concise"), ((await app.Get<IProfileStore>().GetAsync(owner, "zeta", default))!.InterviewMode, profiles.Active!.Verbosity));

        // Subscribing before ResumeAsync ensures the first final transcript is not missed.
        using var transcripts = new Recorder<TranscriptEvent>(bus);
        await app.Get<CopilotOrchestrator>().ResumeAsync(default);
        Assert.Equal("en", (await transcripts.WaitFor(t => t.IsFinal, "a final before the swap")).LanguageDetected);
        bus.Publish(new HotkeyEvent(HotkeyAction.SwapLanguage));
        await TestEnvironment.Until(() => profiles.ActivePrompt?.Text.Contains("Answer in Ukrainian.") == true, "Ukrainian in the prompt");
        // A final tagged "uk" can only come from the second tone, so it shows the stream was
        // restarted with the swapped language.
        await transcripts.WaitFor(t => t.IsFinal && t.LanguageDetected == "uk", "a final from the restarted Ukrainian stream");
    }

    [Fact]
    public async Task CvAndKnowledgeBaseTextGoIntoTheSystemPrompt()
    {
        // The CV and notes are written and the profile is saved before the host starts. The prompt
        // is then read without waiting, so it must already exist once start returns.
        await using var app = await AppUnderTest.StartAsync(BackendMode.Local, beforeStart: async (dataRoot, _) =>
        {
            var pdf = new PdfDocumentBuilder();
            // The text is drawn with a standard font so the CV parser can extract it; the
            // "payments" check below depends on that.
            pdf.AddPage(PageSize.A4).AddText("Led the payments platform rewrite", 12, new PdfPoint(50, 700), pdf.AddStandard14Font(Standard14Font.Helvetica));
            var cv = Path.Combine(dataRoot, "cv.pdf");
            await File.WriteAllBytesAsync(cv, pdf.Build());
            var notes = Path.Combine(dataRoot, "notes.md");
            await File.WriteAllTextAsync(notes, "# Notes\n\nKafka consumer groups rebalance on join.");
            // Saved under UserContext.Local, the owner used here because this Local-mode app is
            // never signed in.
            var profile = Recordings.Profile(UserContext.Local, "cv", "With CV") with { CvPath = cv, KnowledgeBasePaths = [notes] };
            await Recordings.Store(dataRoot).SaveAsync(UserContext.Local, profile, default);
        });

        var prompt = app.Get<IProfileService>().ActivePrompt!.Text;
        Assert.Contains("payments", prompt);
        Assert.Contains("Kafka consumer groups rebalance on join.", prompt);
    }

    [Fact]
    public async Task ProfilesSyncWithTheAccountOnlyOnceItIsEntitled()
    {
        await using var app = await AppUnderTest.StartAsync(BackendMode.Relay, beforeStart: (dataRoot, _) =>
        {
            var notes = Path.Combine(dataRoot, "notes.txt");
            File.WriteAllText(notes, "Kafka notes.");
            // The profile is saved under the local owner before the start. Sign-in then imports it
            // into the account.
            return Recordings.Store(dataRoot).SaveAsync(UserContext.Local, Recordings.Profile(UserContext.Local, "mine", "From this PC") with { KnowledgeBasePaths = [notes] }, default);
        });
        await app.SignInAsync();

        // This PC's profile is imported into the account; the free account cannot sync it.
        await app.Status!.WaitFor(s => s.MessageKey == "Status_SyncNotEntitled", "the Pro notice");
        var owner = app.Get<IDataOwnerProvider>().Current;
        var store = app.Get<IProfileStore>();
        // The imported profile exists locally even though the sync was refused.
        Assert.Equal(["From this PC"], (await store.ListAsync(owner, default)).Select(p => p.Name));
        Assert.Equal(SyncState.Refused, app.Get<ISyncStatus>().Read(owner).State);

        // After the account is marked as paid, one full sync creates the single local profile in
        // the cloud.
        app.Servers.Backend.MarkPaid();
        var sync = app.Get<IProfileSync>();
        var api = app.Get<ICloudProfileApi>();
        Assert.Equal(1, (await sync.SyncAsync(owner, default)).Created);
        Assert.Equal(SyncState.Synced, app.Get<ISyncStatus>().Read(owner).State);
        // The orb's refresh, typed in the shell.
        var shown = new StringWriter();
        // The shell reads the single "sync" line and prints the status line checked below.
        await new ConsoleShell(app.Host, shown).RunAsync(new StringReader("sync\n"), default);
        Assert.Contains("[sync] Synced, sessions waiting: 0", shown.ToString());
        var mine = Assert.Single(await api.ListAsync(default));
        Assert.Equal("From this PC", mine.Name);

        // An edit here while this clock is behind the server's is sent past the cloud's stamp by
        // more than the tolerance, so other devices see it as newer; its file is not sent again.
        var local = (await store.GetAsync(owner, "mine", default))!;
        // The local stamp is set five minutes behind the cloud's, as on a device whose clock lags.
        await store.SaveAsync(owner, local with { Company = "Edited here", UpdatedAt = mine.UpdatedAt.AddMinutes(-5) }, default);
        Assert.Equal(1, (await sync.PushAsync(owner, "mine", default)).Pushed);
        var pushed = (await api.GetAsync(mine.Id, default))!;
        // The attached file still appears only once, under its original name.
        Assert.Equal(("Edited here", "notes.txt"), (pushed.Company, Assert.Single(pushed.Files).FileName));
        // The pushed stamp must land strictly after the cloud's earlier stamp, even though the
        // local stamp was behind it.
        Assert.True(pushed.UpdatedAt - mine.UpdatedAt > TimeSpan.FromMilliseconds(1));

        // Another device renames it later than this device's next edit: last write wins, and the
        // push of that edit pulls the newer copy instead.
        Assert.Equal(CloudWriteOutcome.Applied, await api.UpdateAsync(mine.Id, Write("Renamed elsewhere", DateTimeOffset.UtcNow.AddHours(1)), default));
        app.Get<IEventBus>().Publish(new HotkeyEvent(HotkeyAction.CycleVerbosity));
        await app.Status.WaitFor(s => s.MessageKey == "Status_SyncConflict", "the conflict notice");
        await TestEnvironment.Until(() => app.Get<IProfileService>().Active?.Name == "Renamed elsewhere", "the newer copy");

        // A profile made on another device is pulled; deleted there, it goes here too.
        var (_, laptop) = await api.CreateAsync(Write("From the laptop", null), default);
        Assert.Equal(1, (await sync.SyncAsync(owner, default)).Pulled);
        Assert.NotNull(await store.GetAsync(owner, laptop!.Id.ToString(), default));
        await api.DeleteAsync(laptop.Id, default);
        // After the cloud copy is deleted, the next sync removes the local profile as well.
        Assert.Equal(1, (await sync.SyncAsync(owner, default)).DeletedLocally);
        Assert.Null(await store.GetAsync(owner, laptop.Id.ToString(), default));
    }

    [Fact]
    public async Task TheConversationIsLoggedAndUploadedWhenTheSessionEnds()
    {
        var dir = TestEnvironment.NewFolder();
        var wav = TestEnvironment.Wav(Path.Combine(dir, "interviewer.wav"), 48000, 2, (0.3, 0, 0), (1.0, 440, 0.5), (0.8, 0, 0));
        // The profile is saved under the account's subject before start, so it is the active
        // profile once sign-in completes. Its LogConversation flag turns on the log.
        await using var app = await AppUnderTest.StartAsync(BackendMode.Relay, systemAudioWav: wav, beforeStart: (dataRoot, servers) =>
        {
            var account = new UserContext(servers.Backend.AccountSub);
            return Recordings.Store(dataRoot).SaveAsync(account, Recordings.Profile(account, "logged", "Logged") with { LogConversation = true }, default);
        });
        await app.SignInAsync();
        using var tokens = new Recorder<LlmTokenEvent>(app.Get<IEventBus>());
        var orchestrator = app.Get<CopilotOrchestrator>();
        await orchestrator.ResumeAsync(default);
        // Waits for the first complete answer (its text and cost) before ending the session, so
        // the log has both turns.
        var answer = await tokens.WaitForAnswer(1);
        await orchestrator.EndSessionAsync(default);

        await app.Status!.WaitFor(s => s.MessageKey == "Status_SessionSyncNotEntitled", "the Pro notice");
        var owner = app.Get<IDataOwnerProvider>().Current;
        // Exactly one session link exists; its local id locates the conversation log.
        var link = Assert.Single((await app.Get<ISessionSyncStateStore>().LoadAsync(owner, default)).Links);
        var log = (await app.Get<IConversationLog>().LoadAsync(owner, link.LocalSessionId, default))!;
        Assert.Equal(["Interviewer", "Assistant"], log.Turns.Select(t => t.Speaker));
        Assert.Equal((1, "logged"), (log.AnswerCount, log.ProfileId));
        Assert.NotNull(log.EndedAt);

        app.Servers.Backend.MarkPaid();
        // After the account is marked as paid, one pass uploads the session. The backend then
        // holds one session, whose title starts with the profile name and whose second turn
        // carries the answer's text and cost.
        Assert.Equal(new SessionSyncOutcome(1, 2, 0, 0), await app.Get<ISessionSync>().SyncAsync(owner, default));
        var (session, turns) = Assert.Single(app.Servers.Backend.Sessions());
        Assert.StartsWith("Logged — ", session.Title);
        Assert.Equal(answer.Text, turns[1].Text);
        Assert.Equal(answer.Cost, turns[1].CostUsd);

        // Its profile is linked later and the cloud copy deleted on the web: one pass finds it
        // gone, and later passes leave it.
        await app.Get<IProfileSync>().SyncAsync(owner, default);
        app.Servers.Backend.DeleteSessions();
        Assert.Equal(1, (await app.Get<ISessionSync>().SyncAsync(owner, default)).Failed);
        Assert.Equal(SessionSyncOutcome.None, await app.Get<ISessionSync>().SyncAsync(owner, default));
    }

    [Fact]
    public async Task SecretsAreKeptPerOwnerInAnEncryptedFile()
    {
        await using var app = await AppUnderTest.StartAsync(BackendMode.Local);
        var secrets = app.Get<ISecretProvider>();
        // Secrets live in one file per owner under the data root.
        var file = Path.Combine(app.DataRoot, "secrets", "local-user.json");
        Assert.Equal(AppUnderTest.ApiKey, await secrets.GetAsync(UserContext.Local, "Anthropic:ApiKey", default));
        // Reading the file as Latin-1 text must not reveal the key, which shows the key is not
        // stored as plain text.
        Assert.DoesNotContain(AppUnderTest.ApiKey, System.Text.Encoding.Latin1.GetString(await File.ReadAllBytesAsync(file)));

        await secrets.SetAsync(new UserContext("someone-else"), "Anthropic:ApiKey", "theirs", default);
        // A secret set for a different owner leaves the local owner's value unchanged.
        Assert.Equal(AppUnderTest.ApiKey, await secrets.GetAsync(UserContext.Local, "Anthropic:ApiKey", default));

        // Under another user's key the file cannot be opened, and reads as empty.
        var ownKey = Environment.GetEnvironmentVariable("INTERVIEWCOPILOT_DPAPI_KEY_FILE");
        // The key path is switched inside try and restored in finally, so later tests keep the key
        // that the module initializer set.
        Environment.SetEnvironmentVariable("INTERVIEWCOPILOT_DPAPI_KEY_FILE", Path.Combine(app.DataRoot, "other.key"));
        try { Assert.Null(await secrets.GetAsync(UserContext.Local, "Anthropic:ApiKey", default)); }
        finally { Environment.SetEnvironmentVariable("INTERVIEWCOPILOT_DPAPI_KEY_FILE", ownKey); }
    }

    /// <summary>
    /// Builds a cloud write with the given name and stamp and otherwise fixed settings. A null
    /// stamp is used when creating a profile.
    /// </summary>
    private static CloudProfileWrite Write(string name, DateTimeOffset? updatedAt) =>
        new(name, null, null, null, null, "claude-sonnet-5-5", null, "en", "en", "general", "standard", true, false, false, updatedAt);
}
