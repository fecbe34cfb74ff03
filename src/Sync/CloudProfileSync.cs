using System.Text;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Backend;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Profiles;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Sync;

/// <summary>
/// Reconciles the copilot's local profile store with the account's synced copy
/// in the cloud.
///
/// <para>
/// The cloud store and the local store stay two stores. This class maintains
/// <em>mirrors</em> instead: cloud profiles land in the local
/// <see cref="IProfileStore"/> under <see cref="ProfileLink.LocalId"/>, so
/// <see cref="IProfileService.Active"/> resolves on every device like any other
/// profile, and the link record (<see cref="ProfileLink"/>) remembers which local
/// profile is which cloud profile.
/// </para>
///
/// <para>
/// A pass first retries pending cloud deletions, then pulls every cloud copy,
/// then uploads local profiles the cloud has never seen and deletes local
/// mirrors whose cloud copy is gone. Conflicts are last-write-wins on
/// <c>updated_at</c>.
/// </para>
///
/// <para>
/// All failures degrade to "work locally, sync later". A refused write gets one
/// non-blocking notice per account per application session.
/// </para>
/// </summary>
public sealed class CloudProfileSync : IProfileSync
{
    private readonly ICloudProfileApi _api;
    private readonly IProfileStore _store;
    private readonly ISyncStateStore _stateStore;
    private readonly IImportLocalProfiles _importer;
    private readonly IEventBus _bus;
    private readonly ISyncStatus _status;
    private readonly ILogger<CloudProfileSync> _logger;

    /// <summary>Timestamps closer than this count as the same version; anything
    /// finer is round-trip noise and must not count as a change.</summary>
    private static readonly TimeSpan StampTolerance = TimeSpan.FromMilliseconds(1);

    /// <summary>Largest attachment that is uploaded.</summary>
    private const long MaxUploadContentBytes = 10 * 1024 * 1024;

    // Serialises reconciles within a session: the startup pass and a push must
    // not interleave their read-modify-write of the link record.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Cloud profiles whose detail this session already fetched. An
    /// unchanged profile is only skipped once its detail was fetched in this run.</summary>
    private readonly HashSet<Guid> _detailFetchedThisRun = [];

    /// <summary>Stand-in for the knowledge-base list when two profiles' other
    /// fields are compared; the lists themselves are compared element by element.</summary>
    private static readonly IReadOnlyList<string> NoPaths = Array.Empty<string>();

    private string? _refusalNotifiedFor;

    public CloudProfileSync(
        ICloudProfileApi api,
        IProfileStore store,
        ISyncStateStore stateStore,
        IImportLocalProfiles importer,
        IEventBus bus,
        ISyncStatus status,
        ILogger<CloudProfileSync> logger)
    {
        _api = api;
        _store = store;
        _stateStore = stateStore;
        _importer = importer;
        _bus = bus;
        _status = status;
        _logger = logger;
    }

    public async Task<ProfileSyncOutcome> InitializeAsync(
        UserContext user, CancellationToken ct)
    {
        // The local owner has no account to sync with (Local mode, sync off, signed out).
        if (user == UserContext.Local) return ProfileSyncOutcome.None;
        var imported = await _importer.RunAsync(user, ct).ConfigureAwait(false);
        // A refusal seen during import counts as already notified, so the reconcile that follows
        // stays silent for this account.
        if (imported.Refused > 0) _refusalNotifiedFor = user.OwnerId;
        var reconciled = await SyncAsync(user, ct).ConfigureAwait(false);
        var result = Combine(imported, reconciled);
        _status.RecordProfilePass(user, result);
        return result;
    }

    public async Task<ProfileSyncOutcome> SyncAsync(
        UserContext user, CancellationToken ct)
    {
        // The local owner has no account to sync with (Local mode, sync off, signed out).
        if (user == UserContext.Local) return ProfileSyncOutcome.None;
        ProfileSyncOutcome result;
        // The wait sits outside the try, so a cancelled wait throws out of this method. The
        // finally must never release a gate that was not taken.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { result = await ReconcileAsync(user, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return ProfileSyncOutcome.None; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Profile sync failed");
            Warn("Could not sync profiles — working from the local copy.");
            result = ProfileSyncOutcome.None with { Failed = 1 };
        }
        finally { _gate.Release(); }
        _status.RecordProfilePass(user, result);
        return result;
    }

    public async Task<ProfileSyncOutcome> PushAsync(
        UserContext user, string localProfileId, CancellationToken ct)
    {
        // The local owner has no account to sync with (Local mode, sync off, signed out).
        if (user == UserContext.Local) return ProfileSyncOutcome.None;
        ProfileSyncOutcome result;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { result = await PushLockedAsync(user, localProfileId, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { result = ProfileSyncOutcome.None with { Failed = 1 }; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pushing profile {Id} failed", localProfileId);
            Warn("Could not save this change to your account — it will sync later.");
            result = ProfileSyncOutcome.None with { Failed = 1 };
        }
        finally { _gate.Release(); }
        _status.RecordProfilePass(user, result);
        return result;
    }

    private async Task<ProfileSyncOutcome> PushLockedAsync(
        UserContext user, string localProfileId, CancellationToken cancellationToken)
    {
        var profile = await _store.GetAsync(user, localProfileId, cancellationToken).ConfigureAwait(false);
        if (profile is null) return ProfileSyncOutcome.None;   // deleted again before we got to it

        // The list is the push's conflict detector: a cloud copy that moved since
        // this device's last pass means another device edited.
        var remote = await _api.ListAsync(cancellationToken).ConfigureAwait(false);
        if (remote is null)
        {
            Warn("Could not reach the server — this change will sync later.");
            return ProfileSyncOutcome.None with { Failed = 1 };
        }

        var state = await _stateStore.LoadAsync(user, cancellationToken).ConfigureAwait(false);
        var (next, result) = await PushOneAsync(user, profile, remote, state, cancellationToken).ConfigureAwait(false);
        await _stateStore.SaveAsync(user, next, cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<ProfileSyncOutcome> PushDeleteAsync(
        UserContext user, string localProfileId, CancellationToken ct)
    {
        // The local owner has no account to sync with (Local mode, sync off, signed out).
        if (user == UserContext.Local) return ProfileSyncOutcome.None;
        ProfileSyncOutcome result;
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try { result = await PushDeleteLockedAsync(user, localProfileId, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return ProfileSyncOutcome.None; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deleting cloud profile for {Id} failed", localProfileId);
            // No Warn here, because the pending-delete mark already makes the next pass retry.
            // Refusals raise their own notice.
            result = ProfileSyncOutcome.None with { Failed = 1 };
        }
        finally { _gate.Release(); }
        _status.RecordProfilePass(user, result);
        return result;
    }

    private async Task<ProfileSyncOutcome> PushDeleteLockedAsync(
        UserContext user, string localProfileId, CancellationToken cancellationToken)
    {
        var state = await _stateStore.LoadAsync(user, cancellationToken).ConfigureAwait(false);
        var link = state.ByLocalId(localProfileId);
        if (link is null) return ProfileSyncOutcome.None;   // never synced

        // Mark before the DELETE: if it fails, or the device dies mid-flight, the
        // intent survives into the next pass instead of resurrecting the profile.
        state = state.WithLink(link with { DeletePending = true });
        await _stateStore.SaveAsync(user, state, cancellationToken).ConfigureAwait(false);

        var outcome = await _api.DeleteAsync(link.CloudId, cancellationToken).ConfigureAwait(false);
        if (outcome != CloudWriteOutcome.Applied)
        {
            if (CloudWriteStatus.IsTerminalRefusal(outcome))
            {
                NoticeRefusal(user, outcome);
                return ProfileSyncOutcome.None with { Failed = 1, Refused = 1 };
            }
            Warn("Could not remove this profile from your account — retrying later.");
            return ProfileSyncOutcome.None with { Failed = 1 };
        }
        // Only an Applied delete drops the link. Any other outcome leaves DeletePending set for
        // step 1 of the next pass to retry.
        await _stateStore.SaveAsync(user, state.WithoutLink(localProfileId), cancellationToken)
            .ConfigureAwait(false);
        return ProfileSyncOutcome.None with { DeletedRemotely = 1 };
    }

    /// <summary>
    /// The check is strict and one-sided. With a 1 ms tolerance, a stamp 0.5 ms later is not newer,
    /// and neither is one exactly 1 ms later.
    /// </summary>
    private static bool IsNewerThan(DateTimeOffset a, DateTimeOffset b) => a - b > StampTolerance;

    /// <summary>
    /// Two nulls count as the same version. A null paired with a value never does.
    /// </summary>
    private static bool SameVersion(DateTimeOffset? a, DateTimeOffset? b)
    {
        if (a is { } left && b is { } right)
            return (left - right).Duration() <= StampTolerance;
        return a is null && b is null;
    }

    private static bool SameMirror(Profile? existing, Profile mirrored)
    {
        if (existing is null) return false;
        // Timestamps and paths are blanked so that record equality covers only the other fields.
        // The list field would otherwise compare by reference, and stamps by exact ticks.
        var left = existing with { KnowledgeBasePaths = NoPaths, CreatedAt = default, UpdatedAt = default };
        var right = mirrored with { KnowledgeBasePaths = NoPaths, CreatedAt = default, UpdatedAt = default };
        return left == right
            && SameVersion(existing.CreatedAt, mirrored.CreatedAt)
            && SameVersion(existing.UpdatedAt, mirrored.UpdatedAt)
            && existing.KnowledgeBasePaths.SequenceEqual(mirrored.KnowledgeBasePaths, StringComparer.Ordinal);
    }

    /// <summary>
    /// One full pass: retry pending cloud deletions, pull every cloud copy
    /// (or push a local copy that is newer), then upload local profiles the
    /// cloud has never received and remove local mirrors whose cloud copy is gone.
    /// The link record is saved after every step.
    /// </summary>
    private async Task<ProfileSyncOutcome> ReconcileAsync(UserContext user, CancellationToken cancellationToken)
    {
        var remote = await _api.ListAsync(cancellationToken).ConfigureAwait(false);
        if (remote is null)
        {
            Warn("Could not sync profiles — working from the local copy.");
            return ProfileSyncOutcome.None with { Failed = 1 };
        }

        var state = await _stateStore.LoadAsync(user, cancellationToken).ConfigureAwait(false);
        var local = await _store.ListAsync(user, cancellationToken).ConfigureAwait(false);
        var result = ProfileSyncOutcome.None;

        async Task SaveAsync() => await _stateStore.SaveAsync(user, state, cancellationToken).ConfigureAwait(false);

        // Step 2 skips cloud ids deleted here, because the list fetched above still contains them.
        var deletedThisPass = new HashSet<Guid>();

        // 1. Deletion intents from a delete that did not complete earlier.
        foreach (var pending in state.Links.Where(l => l.DeletePending).ToList())
        {
            var outcome = await _api.DeleteAsync(pending.CloudId, cancellationToken).ConfigureAwait(false);
            // A terminal refusal keeps the link pending. It is retried on every pass, but notified
            // only once per session.
            if (CloudWriteStatus.IsTerminalRefusal(outcome))
            {
                NoticeRefusal(user, outcome);
                result = result with { Failed = result.Failed + 1, Refused = result.Refused + 1 };
                continue;
            }
            // Transient failures drop silently and stay pending until the next pass.
            if (outcome != CloudWriteOutcome.Applied) continue;
            state = state.WithoutLink(pending.LocalId);
            deletedThisPass.Add(pending.CloudId);
            result = result with { DeletedRemotely = result.DeletedRemotely + 1 };
            await SaveAsync().ConfigureAwait(false);
        }

        // 2. Every cloud copy: push a newer local copy, or create/refresh its mirror.
        foreach (var summary in remote)
        {
            if (deletedThisPass.Contains(summary.Id)) continue;

            var link = state.ByCloudId(summary.Id);
            if (link?.DeletePending == true) continue;        // step 1 owns this one

            // An unlinked cloud profile is adopted under its cloud id as a string, so every device
            // names the mirror the same way.
            var localId = link?.LocalId ?? summary.Id.ToString();   // adopt: name the mirror by cloud id
            var localProfile = await _store.GetAsync(user, localId, cancellationToken).ConfigureAwait(false);

            // A local win needs an existing link. An unlinked local copy under the same id is
            // overwritten by the pull, not pushed.
            if (localProfile is not null && link is not null && IsNewerThan(localProfile.UpdatedAt, summary.UpdatedAt))
            {
                // The local copy won last-write-wins — send it up.
                var (afterPush, repush) = await PushOneAsync(user, localProfile, remote, state, cancellationToken)
                    .ConfigureAwait(false);
                state = afterPush;
                result = Combine(result, repush);
                await SaveAsync().ConfigureAwait(false);
                continue;
            }

            // Same version as last pulled, same file count, and already fetched
            // this run: nothing to do.
            var unchanged = link is not null && localProfile is not null
                && SameVersion(link.LastPulledUpdatedAt, summary.UpdatedAt)
                && link.LastKnownFileCount == summary.FileCount
                && _detailFetchedThisRun.Contains(summary.Id);
            if (unchanged)
            {
                continue;
            }

            var detail = await _api.GetAsync(summary.Id, cancellationToken).ConfigureAwait(false);
            if (detail is null)
            {
                // A missing detail leaves the link untouched, so the same summary is tried again
                // on the next pass.
                result = result with { Failed = result.Failed + 1 };
                continue;
            }
            _detailFetchedThisRun.Add(summary.Id);
            var (afterMirror, pulled) = await MirrorAsync(user, detail, localId, state, cancellationToken)
                .ConfigureAwait(false);
            state = afterMirror;
            if (pulled) result = result with { Pulled = result.Pulled + 1 };
            await SaveAsync().ConfigureAwait(false);
        }

        // 3. Local mirrors the cloud says are gone → delete locally; local-only
        //    profiles → upload and link what comes back.
        var remoteIds = remote.Select(r => r.Id).ToHashSet();
        foreach (var summary in local)
        {
            var link = state.ByLocalId(summary.Id);
            // A profile is still in the cloud, so there is nothing to settle.
            if (link is not null && remoteIds.Contains(link.CloudId)) continue;

            // A local profile is deleted only when a push to the cloud was confirmed earlier.
            // Without one, this device may hold the only copy.
            if (link is null || link.LastPushedUpdatedAt is null)
            {
                // Never delivered to the cloud (no link, or no confirmed push) —
                // upload it rather than delete the only copy.
                var candidate = await _store.GetAsync(user, summary.Id, cancellationToken).ConfigureAwait(false);
                if (candidate is null) continue;
                var (next, pushResult) = await PushOneAsync(user, candidate, remote, state, cancellationToken)
                    .ConfigureAwait(false);
                state = next;
                result = Combine(result, pushResult);
                await SaveAsync().ConfigureAwait(false);
                continue;
            }

            _logger.LogInformation(
                "Profile {Id} was deleted in the cloud; removing the local copy", summary.Id);
            // The profile is deleted before its link, so a crash in between re-runs this branch
            // rather than re-uploading.
            await _store.DeleteAsync(user, summary.Id, cancellationToken).ConfigureAwait(false);
            DeleteKnowledgeCache(link);
            state = state.WithoutLink(summary.Id);
            result = result with { DeletedLocally = result.DeletedLocally + 1 };
            await SaveAsync().ConfigureAwait(false);
        }

        // A final save still runs even when no step changed the state.
        await SaveAsync().ConfigureAwait(false);

        if (result.AnyChange)
        {
            // Pushed and Created are reported together as outgoing changes.
            _bus.Publish(new ProfilesSyncedEvent(result.Pulled, result.Pushed + result.Created));
            _bus.Publish(new StatusEvent("sync", StatusLevel.Info, "Profiles synced", "Status_ProfilesSynced"));
        }
        if (result.Conflicts > 0)
            Warn("A profile changed on another device — reloaded the newer version.", "Status_SyncConflict");
        return result;
    }

    /// <summary>
    /// Writes the cloud copy into the local store under <paramref name="localId"/>,
    /// cached file text first so the stored paths point at content that exists.
    /// Local knowledge-base files that were never uploaded are kept; those whose
    /// folder still exists but whose file is gone are dropped. Returns the updated
    /// link record and whether the local profile or any cached text changed.
    /// </summary>
    private async Task<(ProfileSyncState State, bool Changed)> MirrorAsync(
        UserContext user, CloudProfileDetail detail, string localId, ProfileSyncState state,
        CancellationToken cancellationToken)
    {
        var existing = await _store.GetAsync(user, localId, cancellationToken).ConfigureAwait(false);
        var link = state.ByLocalId(localId);

        // Only the first file of kind "cv" becomes the CV. Any further "cv" files are treated as
        // knowledge-base files.
        var cvFile = detail.Files.FirstOrDefault(
            f => string.Equals(f.Kind, "cv", StringComparison.OrdinalIgnoreCase));
        var targets = detail.Files.Select(
            f => (File: f, Path: ReferenceEquals(f, cvFile)
                ? CvCachePathFor(user, localId)
                : KnowledgeCachePathFor(user, localId, f.Id)))
            .ToList();
        var mirrored = new List<CloudFileLink>();
        var knowledgePaths = new List<string>();
        var unreachable = new List<string>();
        foreach (var (file, path) in targets)
        {
            mirrored.Add(new CloudFileLink(file.Id, file.Kind, file.FileName, path));
            if (!ReferenceEquals(file, cvFile)) knowledgePaths.Add(path);
        }

        if (existing is not null)
        {
            var cachedPaths = mirrored.Select(f => f.CachePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var path in existing.KnowledgeBasePaths)
            {
                // Cloud cache files are skipped here, because they are rebuilt from the detail
                // above. This also lets stale caches drop out.
                if (cachedPaths.Contains(path) || IsKnowledgeCachePath(path)) continue;
                if (File.Exists(path))
                {
                    knowledgePaths.Add(path);
                    continue;
                }
                var directory = Path.GetDirectoryName(path);
                // An existing folder with a missing file means the file was deleted, so it is
                // dropped. A missing folder is read as unreachable.
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    _logger.LogInformation(
                        "Knowledge-base file {Path} is gone; dropping it from profile {Id}", path, localId);
                }
                else
                {
                    // The folder is not reachable (e.g. a drive that is not mounted) — keep it.
                    knowledgePaths.Add(path);
                    unreachable.Add(Path.GetFileName(path));
                }
            }
        }

        // When the cloud has a CV, CvPath is null and the CV text lives only in the cv cache.
        // Otherwise the local CvPath is kept.
        var mirror = new Profile(
            1,
            localId,
            user.OwnerId,
            detail.Name,
            detail.Role ?? string.Empty,
            detail.Company ?? string.Empty,
            cvFile is not null ? null : existing?.CvPath,
            detail.JobDescription,
            detail.ExtraInstructions ?? string.Empty,
            knowledgePaths,
            detail.Model,
            detail.ListenLanguage,
            detail.RespondLanguage,
            detail.InterviewMode,
            detail.Verbosity,
            detail.AutoTrigger,
            detail.MultiLanguage,
            detail.FallbackModel,
            detail.LogConversation,
            detail.CreatedAt,
            detail.UpdatedAt);

        // A file-set change is caught by cloud file ids, because the cache paths derived from them
        // would compare equal.
        var sameFiles = detail.Files.Select(f => f.Id).ToHashSet()
            .SetEquals(link?.Files.Select(f => f.CloudFileId) ?? Array.Empty<Guid>());
        // A deleted cache file forces a rewrite even when the profile data did not change.
        var cacheMissing = targets.Exists(t => !File.Exists(t.Path));
        var changed = !sameFiles || cacheMissing || !SameMirror(existing, mirror);
        if (changed)
        {
            // Cache text is written before the profile is saved, so a stored path never points at
            // a file that does not exist yet.
            foreach (var (file, path) in targets)
                await WriteCacheAsync(path, file.ExtractedText, cancellationToken).ConfigureAwait(false);
            await _store.SaveAsync(user, mirror, cancellationToken).ConfigureAwait(false);
        }

        // The CV cache is removed only when neither the cloud nor the local profile has a CV.
        if (cvFile is null && string.IsNullOrWhiteSpace(mirror.CvPath))
            TryDeleteCacheFile(CvCachePathFor(user, localId));
        PruneKnowledgeCache(user, localId, mirrored);

        if (changed && unreachable.Count > 0)
        {
            _logger.LogWarning("Kept {Count} knowledge-base file(s) on unreachable roots: {Files}",
                unreachable.Count, string.Join(", ", unreachable));
            // The warning is only raised when a write happened, so unchanged passes do not repeat
            // it.
            Warn($"{unreachable.Count} knowledge-base file(s) are on a drive that is not available — kept in the profile.");
        }
        return (state.WithLink(new ProfileLink(
            localId,
            detail.Id,
            detail.UpdatedAt,
            // Fetching the cloud copy publishes nothing, so the push watermark
            // keeps its value.
            link?.LastPushedUpdatedAt ?? detail.UpdatedAt,
            detail.Files.Count,
            false,
            mirrored)), changed);
    }

    /// <summary>
    /// Sends one local profile up and records the result: creates the cloud copy
    /// for an unlinked profile, otherwise updates the linked one with
    /// last-write-wins on its timestamp.
    /// </summary>
    private async Task<(ProfileSyncState State, ProfileSyncOutcome Result)> PushOneAsync(
        UserContext user, Profile profile, IReadOnlyList<CloudProfileSummary> remote,
        ProfileSyncState state, CancellationToken cancellationToken)
    {
        var link = state.ByLocalId(profile.Id);

        if (link is null)
        {
            // The stamp is null on create, so the server assigns timestamps. Those are adopted
            // locally below.
            var (createOutcome, created) = await _api.CreateAsync(ToWrite(profile, updatedAt: null), cancellationToken).ConfigureAwait(false);
            if (created is null)
            {
                if (CloudWriteStatus.IsTerminalRefusal(createOutcome))
                {
                    NoticeRefusal(user, createOutcome);
                    return (state, ProfileSyncOutcome.None with { Failed = 1, Refused = 1 });
                }
                _logger.LogWarning(
                    "Creating cloud profile for {Id} returned {Outcome}", profile.Id, createOutcome);
                Warn($"Could not add \"{profile.Name}\" to your account — it will sync later.");
                return (state, ProfileSyncOutcome.None with { Failed = 1 });
            }

            // The link is saved before the uploads. If the uploads or the crash path fail, the
            // next pass updates this cloud copy instead of creating a duplicate.
            state = state.WithLink(new ProfileLink(profile.Id, created.Id, created.UpdatedAt, created.UpdatedAt,
                0, false, Array.Empty<CloudFileLink>()));
            await _stateStore.SaveAsync(user, state, cancellationToken).ConfigureAwait(false);

            var uploaded = await UploadLocalFilesAsync(user, created.Id, profile, Array.Empty<CloudFileLink>(), cancellationToken).ConfigureAwait(false);

            // Local stamps are set to the server's, so the next pass sees the same version and
            // does not push again.
            await _store.SaveAsync(user, profile with
            {
                CreatedAt = created.CreatedAt,
                UpdatedAt = created.UpdatedAt,
            }, cancellationToken).ConfigureAwait(false);
            return (
                state.WithLink(new ProfileLink(profile.Id, created.Id, created.UpdatedAt, created.UpdatedAt,
                    uploaded.Count, false, uploaded)),
                ProfileSyncOutcome.None with { Created = 1 });
        }

        var remoteUpdated = remote.FirstOrDefault(r => r.Id == link.CloudId)?.UpdatedAt;

        // Did another device edit the cloud copy since this device last saw it?
        var lastSeen = link.LastPulledUpdatedAt ?? link.LastPushedUpdatedAt;
        // If either stamp is unknown, the cloud copy is treated as unmoved.
        var cloudMoved = remoteUpdated is { } current && lastSeen is { } seen && IsNewerThan(current, seen);

        // When the cloud copy did not move, this local edit must win even if the
        // local clock is behind the server's: send a stamp just past the cloud's, beyond the
        // tolerance, so other devices see a newer version.
        var sent = profile.UpdatedAt;
        if (!cloudMoved && remoteUpdated is { } cloudStamp && !IsNewerThan(sent, cloudStamp))
            sent = cloudStamp + StampTolerance + TimeSpan.FromMilliseconds(1);

        var outcome = await _api.UpdateAsync(link.CloudId, ToWrite(profile, updatedAt: sent), cancellationToken)
            .ConfigureAwait(false);
        switch (outcome)
        {
            case CloudWriteOutcome.Applied:
                var uploaded = await UploadLocalFilesAsync(user, link.CloudId, profile, link.Files, cancellationToken)
                    .ConfigureAwait(false);

                // Uploaded files are appended to the known ones. The file link list is not rebuilt
                // from the cloud here.
                var files = uploaded.Count > 0
                    ? link.Files.Concat(uploaded).ToList()
                    : link.Files;

                // The bumped stamp is stored locally too, so local and cloud copies stay the same
                // version.
                if (sent != profile.UpdatedAt)
                {
                    await _store.SaveAsync(user, profile with { UpdatedAt = sent }, cancellationToken)
                        .ConfigureAwait(false);
                }
                return (state.WithLink(link with
                {
                    LastPushedUpdatedAt = sent,
                    LastPulledUpdatedAt = sent,
                    LastKnownFileCount = files.Count,
                    Files = files,
                }), ProfileSyncOutcome.None with { Pushed = 1 });

            case CloudWriteOutcome.Stale:
                // A newer copy exists — pull it.
                _logger.LogInformation(
                    "Push of {Id} lost the last-write-wins race; pulling the newer version", profile.Id);
                var newer = await _api.GetAsync(link.CloudId, cancellationToken).ConfigureAwait(false);
                if (newer is null) return (state, ProfileSyncOutcome.None with { Conflicts = 1 });

                // This is marked fetched, so step 2 will not fetch it again in the same run.
                _detailFetchedThisRun.Add(link.CloudId);
                var (afterMirror, mirrored) = await MirrorAsync(user, newer, link.LocalId, state, cancellationToken)
                    .ConfigureAwait(false);
                return (afterMirror, ProfileSyncOutcome.None with
                {
                    Conflicts = 1,
                    Pulled = mirrored ? 1 : 0,
                });

            case CloudWriteOutcome.NotFound:
                _logger.LogInformation(
                    "Cloud profile for {Id} no longer exists; unlinking", profile.Id);
                // The link is dropped without deleting anything. Step 3 of a later pass then finds
                // no link and uploads the profile again as new.
                return (state.WithoutLink(profile.Id), ProfileSyncOutcome.None);

            case CloudWriteOutcome.Rejected:
            case CloudWriteOutcome.NotEntitled:
                NoticeRefusal(user, outcome);
                return (state, ProfileSyncOutcome.None with { Failed = 1, Refused = 1 });

            default:
                Warn("Could not save this change to your account — it will sync later.");
                return (state, ProfileSyncOutcome.None with { Failed = 1 });
        }
    }

    /// <summary>
    /// Uploads the profile's CV and its knowledge-base files (cached cloud text
    /// and files the cloud copy already holds excluded). Files that are missing, of an
    /// unsupported type, too large or refused by the server are skipped rather than
    /// failing the whole push.
    /// </summary>
    private async Task<List<CloudFileLink>> UploadLocalFilesAsync(
        UserContext user, Guid cloudId, Profile profile, IReadOnlyList<CloudFileLink> known,
        CancellationToken cancellationToken)
    {
        var uploaded = new List<CloudFileLink>();
        var skipped = new List<string>();

        async Task Attach(string path, string kind)
        {
            // A file of this kind and name is already in the cloud copy, so a later push does not
            // add it again.
            if (known.Any(f => string.Equals(f.Kind, kind, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(f.FileName, Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)))
                return;
            if (!File.Exists(path))
            {
                skipped.Add(Path.GetFileName(path));
                return;
            }
            // Formats the server does not accept never cross the wire.
            if (CloudContentTypes.Resolve(path) is null || new FileInfo(path).Length > MaxUploadContentBytes)
            {
                skipped.Add(Path.GetFileName(path));
                return;
            }
            var meta = await _api.UploadFileAsync(cloudId, kind, path, cancellationToken).ConfigureAwait(false);
            if (meta is null)
            {
                skipped.Add(Path.GetFileName(path));
                return;
            }
            // The CV maps to its single cache file, and each knowledge-base file maps to a cache
            // file keyed by its cloud file id, matching MirrorAsync.
            var cachePath = string.Equals(kind, "cv", StringComparison.Ordinal)
                ? CvCachePathFor(user, profile.Id)
                : KnowledgeCachePathFor(user, profile.Id, meta.Id);
            uploaded.Add(new CloudFileLink(meta.Id, meta.Kind, meta.FileName, cachePath));
        }

        if (!string.IsNullOrWhiteSpace(profile.CvPath))
            await Attach(profile.CvPath, "cv").ConfigureAwait(false);
        foreach (var path in profile.KnowledgeBasePaths)
            if (!IsKnowledgeCachePath(path)) await Attach(path, "kb").ConfigureAwait(false);

        if (skipped.Count > 0)
        {
            Warn($"{skipped.Count} attachment(s) were not uploaded — only PDF, text and markdown up to 10 MB are supported.");
            _logger.LogWarning("Skipped uploading: {Files}", string.Join(", ", skipped));
        }
        return uploaded;
    }

    /// <summary>
    /// The local cache the cloud CV's extracted text is written to:
    /// <c>{id}.cv.txt</c> in the user's profile directory.
    /// </summary>
    private string CvCachePathFor(UserContext user, string localId) =>
        Path.Combine(_store.DirectoryFor(user), JsonFileProfileStore.Sanitize(localId) + ".cv.txt");

    /// <summary>
    /// The local cache one knowledge-base file's extracted text is written
    /// to: <c>{id}.kb-{fileId}.txt</c> in the user's profile directory, so
    /// distinct files never collide on one cache file.
    /// </summary>
    private string KnowledgeCachePathFor(UserContext user, string localId, Guid fileId) =>
        Path.Combine(_store.DirectoryFor(user),
            $"{JsonFileProfileStore.Sanitize(localId)}.kb-{fileId}.txt");

    /// <summary>A cache path of the per-file shape <c>{id}.kb-{fileId}.txt</c>.</summary>
    private static bool IsKnowledgeCachePath(string path)
    {
        var name = Path.GetFileName(path);
        // The ".kb-" check is on the file name only, so a folder named with ".kb-" does not match.
        return name.Contains(".kb-", StringComparison.OrdinalIgnoreCase)
               && path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task WriteCacheAsync(string path, string text, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temp file and then moving it means readers never see a half-written cache.
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, text, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        File.Move(tmp, path, true);
    }

    /// <summary>
    /// Removes this profile's knowledge-base cache files that are not in the
    /// keep list; <see cref="DeleteKnowledgeCache"/> covers the profile-gone case.
    /// </summary>
    private void PruneKnowledgeCache(UserContext user, string localId, IReadOnlyList<CloudFileLink> keep)
    {
        var directory = _store.DirectoryFor(user);
        if (!Directory.Exists(directory))
            return;

        var prefix = JsonFileProfileStore.Sanitize(localId) + ".kb-";
        var keepNames = keep.Select(k => k.CachePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // ToList snapshots the listing before anything is deleted. Keep names compare as full
        // paths, ignoring case.
        foreach (var file in Directory.EnumerateFiles(directory, prefix + "*.txt").ToList())
        {
            if (!keepNames.Contains(file))
                TryDeleteCacheFile(file);
        }
    }

    private void DeleteKnowledgeCache(ProfileLink link)
    {
        foreach (var file in link.Files)
            TryDeleteCacheFile(file.CachePath);
    }

    private void TryDeleteCacheFile(string path)
    {
        try
        {
            // Deletion is best effort. An I/O or access failure is logged and not thrown.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not remove cached text {File}", path);
        }
    }

    private static CloudProfileWrite ToWrite(Profile p, DateTimeOffset? updatedAt) => new(
        Name: p.Name,
        Role: NullIfBlank(p.Role),
        Company: NullIfBlank(p.Company),
        JobDescription: NullIfBlank(p.JobDescription),
        ExtraInstructions: NullIfBlank(p.ExtraInstructions),
        Model: p.Model,
        FallbackModel: p.FallbackModel,
        ListenLanguage: p.ListenLanguage,
        RespondLanguage: p.RespondLanguage,
        InterviewMode: p.InterviewMode,
        Verbosity: p.Verbosity,
        AutoTrigger: p.AutoTrigger,
        MultiLanguage: p.MultiLanguage,
        LogConversation: p.LogConversation,
        UpdatedAt: updatedAt);

    private static string? NullIfBlank(string value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private void Warn(string message, string key = "Status_SyncFailed")
        => _bus.Publish(new StatusEvent("sync", StatusLevel.Warning, message, key));

    /// <summary>
    /// One non-blocking notification per <c>OwnerId</c> per session for a write
    /// the server permanently refused. The local copy stays intact; the notice
    /// says so, and names Pro when that is the reason.
    /// </summary>
    private void NoticeRefusal(UserContext user, CloudWriteOutcome outcome)
    {
        // Only the last notified owner is remembered. Switching accounts back and forth notifies
        // again.
        if (string.Equals(_refusalNotifiedFor, user.OwnerId, StringComparison.Ordinal)) return;
        _refusalNotifiedFor = user.OwnerId;

        // Not being entitled is not a conflict, so it must not read as one.
        if (outcome == CloudWriteOutcome.NotEntitled)
        {
            _logger.LogInformation("Profile sync is refused: this account's plan does not include syncing");
            _bus.Publish(new StatusEvent("sync", StatusLevel.Info,
                "Syncing profiles across devices is a Pro feature — your profiles are still saved on this machine.",
                "Status_SyncNotEntitled"));
            return;
        }

        _logger.LogWarning("Profile sync refused for {Owner}: {Outcome}", user.OwnerId, outcome);
        _bus.Publish(new StatusEvent("sync", StatusLevel.Warning,
            "Your account did not accept this profile change, so it has not synced. Nothing was lost on this machine.",
            "Status_SyncRefused"));
    }

    private static ProfileSyncOutcome Combine(ProfileSyncOutcome a, ProfileSyncOutcome b) => new(
        a.Pulled + b.Pulled,
        a.Pushed + b.Pushed,
        a.Created + b.Created,
        a.DeletedLocally + b.DeletedLocally,
        a.DeletedRemotely + b.DeletedRemotely,
        a.Conflicts + b.Conflicts,
        a.Failed + b.Failed,
        a.Refused + b.Refused);
}
