/*
 * Tests for the conversation log, the local-profile importer, the STT credential provider, the
 * cloud profile and session syncs, and the in-memory sync status. Each test that touches disk gets
 * a fresh folder from TestEnvironment.NewFolder. HTTP traffic goes to FakeBackend, whose request
 * counter lets a test check how many calls reached the backend, including none. The Importer and
 * Credentials helpers build the object under test with a chosen BackendMode, so the same type can
 * be checked in Relay and Local mode.
 */
using System.Net;
using System.Text;
using InterviewCopilot.Core;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Auth;
using InterviewCopilot.Core.Backend;
using InterviewCopilot.Core.Conversations;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Stt;
using InterviewCopilot.Core.Sync;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace InterviewCopilot.Tests;

/// <summary>The session log, the importer, the STT credentials, the sync's local-owner gate and the sync status.</summary>
public sealed class SyncRuleTests
{
    [Fact]
    public async Task ASessionRoundTripsThroughTheLogAndAStrangersSessionIsNull()
    {
        var root = TestEnvironment.NewFolder();
        var log = new JsonFileConversationLog(root, NullLogger<JsonFileConversationLog>.Instance);
        var owner = new UserContext("acct");
        var start = DateTimeOffset.UtcNow;
        await log.StartSessionAsync(owner, "s1", "p", start, default);
        await log.AppendTurnAsync(owner, "s1", new ConversationTurn(start, "Interviewer", "Why?"), default);
        await log.AppendTurnAsync(owner, "s1", new ConversationTurn(start, "Assistant", "Because.", 0.01m), default);
        await log.NoteActivityAsync(owner, "s1", start.AddMinutes(1), answered: true, default);
        // Restarting an existing session an hour later must keep its first StartedAt and its
        // turns, as the assertions below expect.
        await log.StartSessionAsync(owner, "s1", "p", start.AddHours(1), default);

        // A second log instance reads the session back from disk, not from anything the first
        // instance holds.
        var read = (await new JsonFileConversationLog(root, NullLogger<JsonFileConversationLog>.Instance).LoadAsync(owner, "s1", default))!;
        // EndedAt is expected to equal the last activity time, start plus one minute. AnswerCount
        // is 1 from the single answered activity.
        Assert.Equal((1, start, start.AddMinutes(1), 1), (read.SchemaVersion, read.StartedAt, read.EndedAt, read.AnswerCount));
        Assert.Equal(["Why?", "Because."], read.Turns.Select(t => t.Text));
        // The same session id under another account must read as null.
        Assert.Null(await log.LoadAsync(new UserContext("stranger"), "s1", default));
    }

    [Fact]
    public async Task TheImporterCopiesEachLocalProfileOnceAndRenamesOnAnIdClash()
    {
        var root = TestEnvironment.NewFolder();
        var store = Recordings.Store(root);
        ISyncStateStore state = new JsonSyncStateStore(root);
        var account = new UserContext("acct");
        await store.SaveAsync(UserContext.Local, Recordings.Profile(UserContext.Local, "default", "Mine"), default);
        await store.SaveAsync(account, Recordings.Profile(account, "default", "Theirs"), default);
        var importer = Importer(store, state, BackendMode.Relay);

        await importer.RunAsync(account, default);
        // The second run must copy nothing, so "Mine" is expected just once in the list below.
        await importer.RunAsync(account, default);

        var names = (await store.ListAsync(account, default)).ToList();
        Assert.Equal(["Mine", "Theirs"], names.Select(p => p.Name));
        Assert.Equal("acct", (await store.GetAsync(account, names[0].Id, default))!.OwnerId);
        // The account already owns a profile with id "default", so the copied profile must get a
        // new id.
        Assert.NotEqual("default", names[0].Id);
        var recorded = await state.LoadAsync(account, default);
        Assert.True(recorded.ImportCompleted);
        // The import state records the local profile's original id, not the id it was given on
        // copy.
        Assert.Equal(["default"], recorded.ImportedLocalIds);

        var local = new UserContext("other");
        // In Local mode the importer copies nothing, even for an account that has never imported.
        await Importer(store, state, BackendMode.Local).RunAsync(local, default);
        Assert.Empty(await store.ListAsync(local, default));
    }

    [Fact]
    public async Task SttCredentialsMapEachStatusAndComeFromTheCacheUntilInvalidated()
    {
        var backend = new FakeBackend();
        var provider = Credentials(backend, BackendMode.Relay);
        // Each non-ok status must map to its failure with no credential and a non-empty message.
        foreach (var (status, failure) in new[] { ("not_entitled", SttCredentialFailure.NotEntitled), ("quota_exhausted", SttCredentialFailure.QuotaExhausted), ("not_configured", SttCredentialFailure.NotConfigured) })
        {
            // The $$ raw string treats single braces as literal JSON and interpolates only inside
            // double braces.
            backend.Answer = $$"""{"status":"{{status}}"}""";
            var result = await provider.GetAsync(default);
            Assert.Equal((failure, null), (result.Failure, result.Credential));
            Assert.False(string.IsNullOrEmpty(result.Message));
        }

        // An expiry ten minutes ahead lets this credential stay cached for the calls that follow.
        backend.Answer = $$"""{"status":"ok","scheme":"Token","token":"t1","host":"stt.test:443","expiresAt":"{{DateTimeOffset.UtcNow.AddMinutes(10):O}}"}""";
        Assert.Equal(new SttCredential("Token", "t1", "stt.test:443"), (await provider.GetAsync(default)).Credential);
        backend.Answer = """{"status":"ok","scheme":"Token","token":"t2"}""";
        // The backend now answers t2, but t1 is expected, so this call is served from the cache.
        Assert.Equal("t1", (await provider.GetAsync(default)).Credential!.Value);
        // Four requests means three failure answers plus one ok answer. Each failure reached the
        // backend, so failures were not served from the cache.
        Assert.Equal(4, backend.Requests);
        provider.Invalidate();
        // After Invalidate the provider fetches again and picks up t2, which brings the count to
        // 5.
        Assert.Equal("t2", (await provider.GetAsync(default)).Credential!.Value);

        var local = Credentials(backend, BackendMode.Local);
        Assert.Equal(SttCredentialFailure.NotConfigured, (await local.GetAsync(default)).Failure);
        // The count stays at 5, so the Local-mode provider reports NotConfigured without sending
        // any request.
        Assert.Equal(5, backend.Requests);
    }

    [Fact]
    public async Task SyncForTheLocalOwnerMakesNoRequestAndWritesNothing()
    {
        var root = TestEnvironment.NewFolder();
        var backend = new FakeBackend();
        var http = new HttpClient(backend) { BaseAddress = new Uri("http://backend.test/") };
        var store = Recordings.Store(root);
        using var bus = new ChannelEventBus();
        var status = new InMemorySyncStatus();
        // Both syncs keep their sync state under root/sync, so any state write would create that
        // folder, which the last assertion checks for.
        var profiles = new CloudProfileSync(new CloudProfileApiClient(http, NullLogger<CloudProfileApiClient>.Instance), store,
            new JsonSyncStateStore(Path.Combine(root, "sync")), Importer(store, new JsonSyncStateStore(Path.Combine(root, "sync")), BackendMode.Local),
            bus, status, NullLogger<CloudProfileSync>.Instance);
        var sessions = new CloudSessionSync(new CloudSessionApiClient(http, NullLogger<CloudSessionApiClient>.Instance),
            new JsonFileConversationLog(root, NullLogger<JsonFileConversationLog>.Instance), store, new JsonSyncStateStore(Path.Combine(root, "sync")),
            new JsonSyncStateStore(Path.Combine(root, "sync")), new LocalDataOwnerProvider(), bus, status, NullLogger<CloudSessionSync>.Instance);
        await store.SaveAsync(UserContext.Local, Recordings.Profile(UserContext.Local, "p", "P"), default);

        Assert.Equal(ProfileSyncOutcome.None, await profiles.InitializeAsync(UserContext.Local, default));
        Assert.Equal(ProfileSyncOutcome.None, await profiles.PushAsync(UserContext.Local, "p", default));
        await sessions.TrackAsync(UserContext.Local, "s1", default);
        Assert.Equal(SessionSyncOutcome.None, await sessions.PushAsync(UserContext.Local, "s1", default));
        // Local-owner sync must not reach the backend at all.
        Assert.Equal(0, backend.Requests);
        Assert.False(Directory.Exists(Path.Combine(root, "sync")));
    }

    [Fact]
    public void ACleanQuietProfilePassClearsAFailureButLeavesSessionsPending()
    {
        var status = new InMemorySyncStatus();
        var failed = new UserContext("failed");
        // The with-expression copies the empty outcome with one failed item, which records a
        // failed pass.
        status.RecordProfilePass(failed, ProfileSyncOutcome.None with { Failed = 1 });
        // A following pass with no failures and no changes returns the account to Synced.
        status.RecordProfilePass(failed, ProfileSyncOutcome.None);
        Assert.Equal(SyncState.Synced, status.Read(failed).State);

        var queued = new UserContext("queued");
        // Two sessions are still waiting to be pushed.
        status.RecordSessionPass(queued, SessionSyncOutcome.None, waiting: 2);
        // A quiet profile pass must not clear the session backlog. The state stays Pending and
        // still counts 2.
        status.RecordProfilePass(queued, ProfileSyncOutcome.None);
        Assert.Equal((SyncState.Pending, 2), (status.Read(queued).State, status.Read(queued).SessionsWaiting));
    }

    private static LocalProfileImporter Importer(IProfileStore store, ISyncStateStore state, BackendMode mode) =>
        new(store, state, Options.Create(new BackendOptions { Mode = mode }), NullLogger<LocalProfileImporter>.Instance);

    private static BackendSttCredentialProvider Credentials(FakeBackend backend, BackendMode mode) =>
        new(new HttpClient(backend) { BaseAddress = new Uri("http://backend.test/") }, Options.Create(new BackendOptions { Mode = mode }),
            NullLogger<BackendSttCredentialProvider>.Instance);

    /// <summary>Answers every request with <see cref="Answer"/> and counts them.</summary>
    private sealed class FakeBackend : HttpMessageHandler
    {
        /// <summary>
        /// The default empty JSON array is the answer for calls whose content a test does not set.
        /// </summary>
        public string Answer { get; set; } = "[]";
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Every request is counted before the reply, which is always 200 OK with the current
            // Answer as JSON.
            Requests++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Answer, Encoding.UTF8, "application/json") });
        }
    }
}
