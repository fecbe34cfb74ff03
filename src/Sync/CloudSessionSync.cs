using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Backend;
using InterviewCopilot.Core.Events;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Sync;

/// <summary>
/// Carries each local interview session to the cloud account that owns it. A transient failure
/// leaves the session recorded, so a later pass uploads it again; a session the service rejects
/// is reported once per signed-in account.
/// </summary>
public sealed class CloudSessionSync(
    ICloudSessionApi                                              api,
    IConversationLog                                              conversations,
    IProfileStore                                                 profiles,
    ISyncStateStore                                               profileState,
    ISessionSyncStateStore                                        sessionState,
    IDataOwnerProvider                                            owner,
    IEventBus                                                     bus,
    ISyncStatus                                                   status,
    ILogger<CloudSessionSync>                                     logger) : ISessionSync, IHostedService
{
    /// <summary>Longest synthesized title, in characters.</summary>
    private const int MaxTitleChars = 200;

    private const int MaxProfileNameChars = 120;

    /// <summary>Serialises sweeps so two changes in quick succession do not race on the link file.</summary>
    private readonly SemaphoreSlim _gate = new(initialCount: 1, maxCount: 1);

    /// <summary>Serialises updates to the link file alone.</summary>
    private readonly SemaphoreSlim _stateGate = new(initialCount: 1, maxCount: 1);

    /// <summary>Owner the refusal notice was last shown for, so a pass that still fails does not repeat it.</summary>
    private string? _refusalNotifiedFor;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        owner.Changed += OnOwnerChanged;
        return SweepInBackground(cancellationToken);
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        owner.Changed -= OnOwnerChanged;
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public async Task TrackAsync(UserContext user, string localSessionId, CancellationToken ct)
    {
        // The local owner has no account to sync with (Local mode, sync off, signed out).
        if (user == UserContext.Local) return;
        try
        {
            // Cancellation while waiting for the gate means it was never taken, so this returns
            // before the finally that would release it.
            await _stateGate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        try
        {
            var state = await sessionState.LoadAsync(user, ct).ConfigureAwait(false);
            // A session already linked keeps its cloud id and pushed count; tracking it again must
            // not reset them.
            if (state.ByLocalSessionId(localSessionId) is not null) return;

            await sessionState.SaveAsync(
                user,
                state.WithLink(new SessionLink(localSessionId, CloudId: null, PushedTurnCount: 0)),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not record session {SessionId} for upload", localSessionId);
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// Folds one link into a fresh read of the file, under the same gate as the tracking write, so
    /// an interview that began while a push was in flight is never overwritten by the save that
    /// push finishes with.
    /// </summary>
    private async Task<SessionSyncState> MergeLinkAsync(UserContext user, SessionLink link, CancellationToken ct)
    {
        // Taken after a push, never around one, so a slow service call does not hold up tracking a
        // new interview.
        await _stateGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var current = await sessionState.LoadAsync(user, ct).ConfigureAwait(false);
            var merged  = current.WithLink(link);
            await sessionState.SaveAsync(user, merged, ct).ConfigureAwait(false);
            return merged;
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<SessionSyncOutcome> SyncAsync(UserContext user, CancellationToken ct)
    {
        // The local owner has no account to sync with (Local mode, sync off, signed out).
        if (user == UserContext.Local) return SessionSyncOutcome.None;
        // Stays zero when the sweep throws, so the status then reports no sessions waiting.
        var  waiting = 0;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        SessionSyncOutcome outcome;
        try
        {
            (outcome, waiting) = await SweepAsync(user, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled pass records no status, unlike a failed one.
            return SessionSyncOutcome.None;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Session sync failed");
            Warn("Could not sync sessions — they are still saved on this machine and will sync later.", "Status_SessionSyncFailed");
            // An exception in the middle of a sweep throws away the counts gathered so far and
            // reports one failure for the whole pass.
            outcome = SessionSyncOutcome.None with { Failed = 1 };
        }
        finally
        {
            _gate.Release();
        }

        RecordStatus(user, outcome, waiting);
        return outcome;
    }

    /// <inheritdoc />
    public async Task<SessionSyncOutcome> PushAsync(UserContext user, string localSessionId, CancellationToken ct)
    {
        // The local owner has no account to sync with (Local mode, sync off, signed out).
        if (user == UserContext.Local) return SessionSyncOutcome.None;
        var outcome = SessionSyncOutcome.None;
        var waiting = 0;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var state                       = await sessionState.LoadAsync(user, ct).ConfigureAwait(false);
            (outcome, var link)             = await PushOneAsync(user, state, localSessionId, ct).ConfigureAwait(false);
            // With no changed link the file is read again rather than reusing the state loaded
            // above, so sessions tracked meanwhile are counted as waiting.
            var merged                      = link is null ? await sessionState.LoadAsync(user, ct).ConfigureAwait(false) : await MergeLinkAsync(user, link, ct).ConfigureAwait(false);
            waiting                         = CountWaiting(merged);
        }
        catch (OperationCanceledException)
        {
            return SessionSyncOutcome.None;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Uploading session {SessionId} failed", localSessionId);
            Warn("Could not sync this session — it is still saved on this machine and will sync later.", "Status_SessionSyncFailed");
            // Keeps any count PushOneAsync already returned, but reports at least one failure.
            outcome = outcome with { Failed = Math.Max(outcome.Failed, 1) };
        }
        finally
        {
            _gate.Release();
        }

        RecordStatus(user, outcome, waiting);
        return outcome;
    }

    /// <summary>Reports one pass's counts to the sync status.</summary>
    private void RecordStatus(UserContext user, SessionSyncOutcome outcome, int waiting)
    {
        status.RecordSessionPass(user, outcome, waiting);
    }

    /// <summary>Links recorded locally that have no cloud session yet.</summary>
    private static int CountWaiting(SessionSyncState state)
    {
        return state.Links.Count(l => l.CloudId is null);
    }

    private async Task<(SessionSyncOutcome Outcome, int Waiting)> SweepAsync(UserContext user, CancellationToken ct)
    {
        var state = await sessionState.LoadAsync(user, ct).ConfigureAwait(false);
        if (state.Links.Count == 0) return (SessionSyncOutcome.None, 0);

        var total = SessionSyncOutcome.None;
        SessionSyncState? last = null;
        // Ids are taken from one snapshot and pushed in ordinal order, so a session tracked during
        // the sweep waits for the next pass.
        var ids   = state.Links.Select(l => l.LocalSessionId).OrderBy(id => id, StringComparer.Ordinal).ToList();
        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();

            // Reloaded per session so each push starts from links saved by earlier iterations and
            // by tracking.
            var current      = await sessionState.LoadAsync(user, ct).ConfigureAwait(false);
            (var outcome, var link) = await PushOneAsync(user, current, id, ct).ConfigureAwait(false);
            // Only the last session's result is kept; when it returned no link the file is reread
            // below rather than using an older merge.
            last             = link is not null ? await MergeLinkAsync(user, link, ct).ConfigureAwait(false) : null;
            total        = Combine(total, outcome);
        }

        last ??= await sessionState.LoadAsync(user, ct).ConfigureAwait(false);
        var waiting = CountWaiting(last);

        if (total.AnyChange || total.Failed > 0 || total.Refused > 0)
            logger.LogInformation(
                "Session sync: created {Created}, pushed {Turns} turns, {Failed} failed, {Refused} refused",
                total.Created, total.TurnsPushed, total.Failed, total.Refused);

        return (total, waiting);
    }

    /// <summary>
    /// Brings one session's cloud row up to its local transcript and returns the updated link, or
    /// null when the stored link is unchanged. The caller merges the returned link into the file as
    /// read under the gate, so a session that began while this push was awaiting the service is
    /// never overwritten by its save.
    /// </summary>
    private async Task<(SessionSyncOutcome Outcome, SessionLink? Updated)> PushOneAsync(
        UserContext        user,
        SessionSyncState   state,
        string             localSessionId,
        CancellationToken  ct)
    {
        var local = await conversations.LoadAsync(user, localSessionId, ct).ConfigureAwait(false);
        // Returns no link, so a link whose transcript is gone stays in the file and is still
        // counted as waiting.
        if (local is null) return (SessionSyncOutcome.None, null); // deleted before it was uploaded

        var stored = state.ByLocalSessionId(localSessionId);
        var link   = stored ?? new SessionLink(localSessionId, CloudId: null, PushedTurnCount: 0);
        if (stored is null)
            await MergeLinkAsync(user, link, ct).ConfigureAwait(false); // recorded before the first attempt, so a crash still resumes

        var cloudProfileId = await ResolveCloudProfileIdAsync(user, local.ProfileId, ct).ConfigureAwait(false);
        var title          = await SynthesizeTitleAsync(user, local, ct).ConfigureAwait(false);

        var created = 0;
        Guid cloudId;

        if (link.CloudId is { } id)
        {
            cloudId = id;
        }
        else
        {
            var (createOutcome, session) = await api.CreateAsync(
                new CloudSessionCreate(title, cloudProfileId, local.StartedAt, local.EndedAt, AnswerCountOf(local), TranscriptRecordedIn(local)),
                ct).ConfigureAwait(false);

            if (session is null)
            {
                if (CloudWriteStatus.IsTerminalRefusal(createOutcome))
                {
                    NoticeRefusal(user, createOutcome);
                    // Passing the link back only when it differs from the stored one keeps the
                    // caller from rewriting the file for nothing.
                    return (SessionSyncOutcome.None with { Failed = 1, Refused = 1 }, link == stored ? null : link);
                }

                Warn("Could not sync this session — it is still saved on this machine and will sync later.", "Status_SessionSyncFailed");
                return (SessionSyncOutcome.None with { Failed = 1 }, link == stored ? null : link);
            }

            cloudId  = session.Id;
            created  = 1;
            link     = link with { CloudId = session.Id, PushedProfileId = cloudProfileId, LastPushedUpdatedAt = session.UpdatedAt };
            // The cloud id is saved before turns are appended, so if the append fails or the
            // process dies, the next pass appends to this session instead of creating a second
            // one.
            await MergeLinkAsync(user, link, ct).ConfigureAwait(false);
        }

        var pending = PendingTurns(local, link.PushedTurnCount);
        var profileNewlyLinked = link.PushedProfileId is null && cloudProfileId is not null;
        // A profile linked since the last push forces an append even with no new turns, so the
        // session gets its profile association.
        if (pending.Count == 0 && !profileNewlyLinked && created == 0)
            return (SessionSyncOutcome.None, link == stored ? null : link); // nothing changed since the last pass

        var stamp = NextStamp(local, link.LastPushedUpdatedAt);
        var appendOutcome = await api.AppendTurnsAsync(
            cloudId,
            new CloudSessionAppend(title, cloudProfileId, local.StartedAt, stamp, local.EndedAt, AnswerCountOf(local), TranscriptRecordedIn(local), pending),
            ct).ConfigureAwait(false);

        switch (appendOutcome)
        {
            case CloudWriteOutcome.Applied:
                link = link with
                {
                    PushedTurnCount       = local.Turns.Count,
                    PushedProfileId       = cloudProfileId,
                    LastPushedUpdatedAt   = stamp,
                };
                return (new SessionSyncOutcome(created, pending.Count, 0, 0), link);

            case CloudWriteOutcome.NotFound:
                // The conversation was deleted in the cloud after the link was recorded: not re-create
                // it, or a session the person removed reappears.
                logger.LogWarning("Cloud session {CloudId} for {SessionId} no longer exists; not re-creating it", cloudId, localSessionId);
                // Marks every turn and the profile as pushed, so later passes skip this deleted
                // session instead of appending to it again.
                link = link with { PushedTurnCount = local.Turns.Count, PushedProfileId = cloudProfileId };
                return (SessionSyncOutcome.None with { Failed = 1 }, link);

            case CloudWriteOutcome.Rejected:
            case CloudWriteOutcome.NotEntitled:
                logger.LogWarning("Appending {Count} turns to cloud session {CloudId} was refused ({Outcome})", pending.Count, cloudId, appendOutcome);
                NoticeRefusal(user, appendOutcome);
                // Refused turns stay unpushed, so a later pass offers them again, although the
                // notice is not repeated.
                return (new SessionSyncOutcome(created, 0, 1, 1), link == stored ? null : link);

            default:
                logger.LogWarning("Appending {Count} turns to cloud session {CloudId} returned {Outcome}", pending.Count, cloudId, appendOutcome);
                Warn("Could not sync this session — it is still saved on this machine and will sync later.", "Status_SessionSyncFailed");
                return (new SessionSyncOutcome(created, 0, 1, 0), link == stored ? null : link);
        }
    }

    private static int AnswerCountOf(Conversation local)
    {
        return local.AnswerCount ??
               local.Turns.Count(t => string.Equals(t.Speaker, ConversationSpeakers.Assistant, StringComparison.Ordinal));
    }

    /// <summary>Whether this session has any turns recorded.</summary>
    private static bool TranscriptRecordedIn(Conversation local)
    {
        return local.Turns.Count > 0;
    }

    /// <summary>Converts the turns added since the last push into the wire shape, dropping blanks.</summary>
    private static List<CloudSessionTurn> PendingTurns(Conversation local, int from)
    {
        var turns = new List<CloudSessionTurn>();
        // Turn indexes are absolute, so the cloud can place turns by position; blank turns are
        // skipped, leaving gaps in the indexes.
        for (var i = Math.Max(0, from); i < local.Turns.Count; i++)
        {
            var turn = local.Turns[i];
            if (string.IsNullOrWhiteSpace(turn.Text)) continue;

            // Speaker is cut to 32 characters.
            var speaker = turn.Speaker.Length > 32 ? turn.Speaker[..32] : turn.Speaker;
            turns.Add(new CloudSessionTurn(i, speaker, turn.Text, turn.At, turn.CostUsd));
        }
        return turns;
    }

    /// <summary>
    /// The revision stamped on this push: the last turn's time, or the start time when there are no
    /// turns, moved just past the last pushed stamp when it is not beyond it, so it increases on
    /// every push of a conversation.
    /// </summary>
    private static DateTimeOffset NextStamp(Conversation local, DateTimeOffset? lastPushed)
    {
        var stamp = local.Turns.Count > 0 ? local.Turns[^1].At : local.StartedAt;
        // For example, a last pushed stamp of 10:00:00 and a last turn also at 10:00:00 gives
        // 10:00:00 plus one tick.
        if (lastPushed is { } before && stamp <= before) stamp = before.AddTicks(1);
        return stamp;
    }

    /// <summary>
    /// The cloud profile this session belongs to, resolved through the profile links. Null when the
    /// session has no profile or its profile has not been uploaded yet — that is not an error, a
    /// later session pass carries the association once the profile is linked.
    /// </summary>
    private async Task<Guid?> ResolveCloudProfileIdAsync(UserContext user, string? localProfileId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(localProfileId)) return null;

        var state = await profileState.LoadAsync(user, ct).ConfigureAwait(false);
        var link  = state.ByLocalId(localProfileId);
        if (link is null)
            logger.LogInformation("Profile {ProfileId} has no cloud link yet; uploading the session without one", localProfileId);
        return link?.CloudId;
    }

    /// <summary>
    /// A title worth scanning in a list of many: the profile's name followed by the start time, or a
    /// generic label with the start time when there is no profile name.
    /// </summary>
    private async Task<string> SynthesizeTitleAsync(UserContext user, Conversation local, CancellationToken ct)
    {
        var name = string.Empty;
        if (!string.IsNullOrWhiteSpace(local.ProfileId))
            name = (await profiles.GetAsync(user, local.ProfileId, ct).ConfigureAwait(false))?.Name ?? string.Empty;

        var stamp = local.StartedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(name))
            return "Interview session — " + stamp;

        // The name is cut first so the time still fits: 120 characters plus " — " and a
        // 16-character stamp stays under 200.
        if (name.Length > MaxProfileNameChars) name = name[..MaxProfileNameChars];
        var title = name + " — " + stamp;
        return title.Length > MaxTitleChars ? title[..MaxTitleChars] : title;
    }

    private void OnOwnerChanged(object? sender, EventArgs e)
    {
        // Fire and forget with no token: this sweep is not cancelled when the host stops.
        _ = SweepInBackground(CancellationToken.None);
    }

    private Task SweepInBackground(CancellationToken ct)
    {
        // Before the owner is known nothing is swept; the Changed event starts the sweep once it
        // is resolved.
        if (!owner.IsResolved)
        {
            logger.LogInformation("Session sync deferred until the data owner is known");
            return Task.CompletedTask;
        }

        var user = owner.Current;
        // Startup returns at once; the sweep's errors are logged and reported inside SyncAsync.
        _ = Task.Run(() => SyncAsync(user, ct), ct);
        return Task.CompletedTask;
    }

    private void Warn(string message, string key = "Status_SessionSyncFailed")
    {
        bus.Publish(new StatusEvent("sync", StatusLevel.Warning, message, key));
    }

    private void NoticeRefusal(UserContext user, CloudWriteOutcome outcome)
    {
        // Only the most recent owner is remembered, so switching accounts and back shows the
        // notice again.
        if (string.Equals(_refusalNotifiedFor, user.OwnerId, StringComparison.Ordinal)) return;
        _refusalNotifiedFor = user.OwnerId;

        if (outcome == CloudWriteOutcome.NotEntitled)
        {
            logger.LogInformation("Session sync is refused: this account's plan does not include syncing");
            bus.Publish(new StatusEvent("sync", StatusLevel.Info,
                "This interview is saved on this machine. Syncing it to your account is a Pro feature.", "Status_SessionSyncNotEntitled"));
            return;
        }

        logger.LogWarning("Session sync refused for {Owner}: {Outcome}", user.OwnerId, outcome);
        bus.Publish(new StatusEvent("sync", StatusLevel.Warning,
            "This interview is saved on this machine. Your account did not accept it, so it will not sync.", "Status_SessionSyncRefused"));
    }

    /// <summary>Adds two partial outcomes, for adding up one pass over every session.</summary>
    private static SessionSyncOutcome Combine(SessionSyncOutcome a, SessionSyncOutcome b)
    {
        return new SessionSyncOutcome(
            a.Created + b.Created,
            a.TurnsPushed + b.TurnsPushed,
            a.Failed + b.Failed,
            a.Refused + b.Refused);
    }
}
