using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Llm;
using InterviewCopilot.Core.Sync;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// Hosted service that owns "which profile is active" for the current data owner.
/// </summary>
/// <remarks>
/// <para><b>Ownership.</b> The data owner may not be resolved yet when <see cref="StartAsync"/> runs, so
/// this service never captures an owner once. It holds the <see cref="IDataOwnerProvider"/> and reads
/// the owner per operation, at the moment the work actually starts. When the provider raises
/// <see cref="IDataOwnerProvider.Changed"/>, the cached profile is discarded and the bootstrap runs again
/// for the new owner.</para>
/// <para>Responsibilities:</para>
/// <list type="bullet">
///   <item>Bootstrap the store on start: seed a default profile if the store is empty.</item>
///   <item>Load the remembered active profile, or fall back to the first profile in the index.</item>
///   <item>Build the assembled system prompt once and cache it on the public
///         <see cref="ActivePrompt"/> property.</item>
///   <item>Handle hotkey-driven mode, verbosity and profile cycling: update the
///         cache and publish <see cref="ActiveProfileChangedEvent"/>.</item>
///   <item>Expose <see cref="Active"/> so UI code can read the current
///         profile synchronously without subscribing to the event bus.</item>
/// </list>
/// <para>Lifecycle</para>
/// <list type="number">
///   <item><see cref="StartAsync"/> wires the owner, starts the pump for
///         profile-sync events and runs the bootstrap.</item>
///   <item><see cref="BootstrapAsync"/> resolves the owner, initialises the sync state, seeds a default
///         profile only when the profiles could be read, and loads the remembered active profile.</item>
///   <item><see cref="StopAsync"/> unwires the owner, cancels the pump and waits for it to finish.</item>
///   <item>When the owner changes the cached profile is discarded and reloaded from the new
///         owner's store; while the owner is unresolved no profile is loaded.</item>
/// </list>
/// <para>The <c>Active</c> property is set before the
/// <see cref="ActiveProfileChangedEvent"/> is published so that any
/// synchronous subscriber reading <c>Active.Id</c> inside the event will see
/// the new profile.</para>
/// </remarks>
public sealed class ProfileService : IProfileService, IHostedService
{
    private readonly IProfileStore _store;
    private readonly ISystemPromptBuilder _builder;
    private readonly IEventBus _bus;
    private readonly IDataOwnerProvider _owner;
    private readonly IProfileSync _sync;
    private readonly ILogger<ProfileService> _logger;

    private Profile? _active;
    private AssembledSystemPrompt? _activePrompt;

    private readonly SemaphoreSlim _gate = new(1, 1);

    private readonly CancellationTokenSource _pumpCts = new();
    private Task? _syncLoop;

    public ProfileService(
        IProfileStore                      store,
        ISystemPromptBuilder               builder,
        IEventBus                          bus,
        IDataOwnerProvider                 owner,
        IProfileSync                       sync,
        ILogger<ProfileService>            logger)
    {
        _store   = store;
        _builder = builder;
        _bus     = bus;
        _owner   = owner;
        _sync    = sync;
        _logger  = logger;
    }

    /// <summary>
    /// The Active profile, or <c>null</c> if none has been loaded yet (e.g. right after
    /// construction, before <see cref="StartAsync"/> completes).
    /// </summary>
    public Profile? Active => _active;

    /// <summary>
    /// The assembled system prompt for the Active profile, cached so readers
    /// do not call into <see cref="ISystemPromptBuilder"/> directly.
    /// </summary>
    public AssembledSystemPrompt? ActivePrompt => _activePrompt;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Wire the owner BEFORE kicking off the bootstrap, so an owner change that lands
        // while the bootstrap is still running still triggers a reload.
        _owner.Changed += OnOwnerChanged;

        // Runs the pump on the thread pool with CancellationToken.None so the host's start token
        // cannot stop it. Only _pumpCts, cancelled in StopAsync, ends the loop.
        _syncLoop = Task.Run(() => SyncEventPumpAsync(_pumpCts.Token), CancellationToken.None);
        return BootstrapAsync(cancellationToken);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _owner.Changed -= OnOwnerChanged;
        // Cancel before awaiting. Otherwise the await foreach over the subscription would never
        // end and shutdown would hang.
        await _pumpCts.CancelAsync().ConfigureAwait(false);
        if (_syncLoop is not null)
        {
            // Cancelling the pump is the expected way it ends, so that exception is swallowed. Any
            // other fault from the loop still propagates to the host.
            try { await _syncLoop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    }

    private async Task BootstrapAsync(CancellationToken ct)
    {
        // Until the owner is known there is nothing to bootstrap: OnOwnerChanged re-runs this
        // once the owner changes.
        if (!_owner.IsResolved)
        {
            _logger.LogInformation("Profile bootstrap deferred until the data owner is known");
            return;
        }

        // Pull first, so the seed and the active-id resolution below see the user's real profiles.
        var report = await _sync.InitializeAsync(_owner.Current, ct).ConfigureAwait(false);
        // Seeding runs only when nothing failed. A partial failure could hide existing profiles,
        // and a seed would then add a stray default on top of them.
        if (report.Failed == 0)
        {
            await SeedDefaultIfEmptyAsync(ct).ConfigureAwait(false);
        }
        else
        {
            // The seed would manufacture a profile over whatever the list fetch failed to return,
            // so it is skipped when the account's profiles could not be read.
            _logger.LogWarning("Skipping default-profile seed: the account's profiles could not be read");
            _bus.Publish(new StatusEvent(
                "profiles",
                StatusLevel.Warning,
                "Could not load your profiles — working from what is on this machine.",
                "Status_SyncFailed"));
        }

        // Runs in both branches, so the last known local profiles still load when the cloud read
        // failed.
        await LoadActiveFromIndexAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Fire-and-forget push of one profile, used by the mutating methods so a local edit is not left
    /// dirty until the next unrelated save. The work carries its own owner snapshot and never touches
    /// the cancellation token of the method that queued it.
    /// </summary>
    private void QueuePush(string profileId)
    {
        // Reads the owner now, when the push is queued. If the owner changes before the push runs,
        // the push still goes to the account that made the edit.
        var user = _owner.Current;
        _ = Task.Run(async () =>
        {
            try
            {
                // Uses CancellationToken.None because the caller's token may be cancelled once the
                // hotkey handler returns, and that would drop the push.
                var o = await _sync.PushAsync(user, profileId, CancellationToken.None).ConfigureAwait(false);
                if (o.Conflicts == 0) return;

                // The cloud copy was strictly newer, so this device's version was discarded.
                _logger.LogWarning(
                    "Profile {Id} lost the last-write-wins race; reloading the remote version", profileId);
                _bus.Publish(new StatusEvent(
                    "sync",
                    StatusLevel.Warning,
                    "A profile changed on another device — reloaded the newer version.",
                    "Status_SyncConflict"));
                // Refreshes only when the conflicted profile is still the active one. If the user
                // switched away while the push was in flight, nothing needs to be reloaded.
                if (string.Equals(_active?.Id, profileId, StringComparison.Ordinal))
                    await RefreshActiveAsync(CancellationToken.None).ConfigureAwait(false);

                // Listeners that bind to the active profile follow it through RefreshActiveAsync, but a
                // screen that picked profiles by id out of a list needs ProfilesSyncedEvent to know that a
                // profile's content just changed. A no-conflict push changes nothing, so no event is published.
                _bus.Publish(new ProfilesSyncedEvent(o.Pulled, 0));
            }
            catch (Exception ex)
            {
                // A sync that cannot run must never break local editing.
                _logger.LogWarning(ex, "Background push of profile {Id} failed", profileId);
            }
        });
    }

    private async Task SyncEventPumpAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var _ in _bus.Subscribe<ProfilesSyncedEvent>(ct).ConfigureAwait(false))
            {
                // A sync can rewrite the active profile's content while it is open, so reload it
                // rather than letting the next turn read the pre-sync text.
                try { await RefreshActiveAsync(ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    _logger.LogWarning(ex, "Could not reload the active profile after a sync");
                }
            }
        }
        catch (OperationCanceledException) { /* shutdown */ }
    }

    /// <summary>
    /// The data owner changed. Discard the cached profile and rebuild from the new owner's store. Scheduled off the
    /// caller's thread so the work does not run inside the raiser of the event.
    /// </summary>
    private void OnOwnerChanged(object? sender, EventArgs e)
    {
        // Cleared at once, before the reload finishes, so nothing reads the previous owner's
        // profile or prompt while the new owner's store is loading.
        _active = null;
        _activePrompt = null;
        _ = Task.Run(async () =>
        {
            // Uses CancellationToken.None because no caller is waiting on this reload. A failure
            // is only logged and leaves Active null until the next owner change or switch.
            try { await BootstrapAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogError(ex, "Reloading profiles for the new data owner failed"); }
        });
    }

    public Task<IReadOnlyList<ProfileSummary>> ListAsync(CancellationToken ct) =>
        _store.ListAsync(_owner.Current, ct);

    public async Task SetActiveAsync(string profileId, CancellationToken ct)
    {
        // Serialises switches, so two concurrent SetActiveAsync calls cannot interleave and leave
        // _active and _activePrompt from different profiles.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var user = _owner.Current;
            Profile? profile;
            try
            {
                profile = await _store.GetAsync(user, profileId, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A corrupt or locked file must not leave the previously active profile cached behind a
                // notification that names a different one.
                _logger.LogError(ex, "Reading profile {Id} failed", profileId);
                return;
            }
            if (profile is null)
            {
                _logger.LogWarning("SetActiveAsync: profile {Id} not found", profileId);
                return;
            }

            // The prompt is built before the marker is written. A build failure therefore leaves
            // both the marker and the cache unchanged.
            var prompt = await _builder.BuildAsync(profile, ct).ConfigureAwait(false);

            // The durable "which profile" marker. If it cannot be written, the switch is abandoned
            // and the previously active profile stays cached.
            try { await _store.SetActiveIdAsync(user, profileId, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "Recording the active profile {Id} failed", profileId);
                return;
            }

            // These two fields are assigned together only after every step has succeeded. Every
            // early return leaves the previous pair intact.
            _active = profile;
            _activePrompt = prompt;

            _bus.Publish(new ActiveProfileChangedEvent(
                profile.Id, profile.Name, profile.InterviewMode, profile.ListenLanguage, profile.RespondLanguage, profile.Verbosity));

            _logger.LogInformation("Active profile set to {Id} ({Name})", profile.Id, profile.Name);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RefreshActiveAsync(CancellationToken ct)
    {
        var current = _active;
        if (current is null) return;
        // Re-reads from the store using the cached id. If the cache is empty, it does nothing
        // rather than loading a default.
        await SetActiveAsync(current.Id, ct).ConfigureAwait(false);
    }

    public async Task ClearActiveAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The cache is cleared even when the marker write below fails. In that case the stored
            // marker may still name the old profile on the next bootstrap.
            _active = null;
            _activePrompt = null;
            try { await _store.SetActiveIdAsync(_owner.Current, null, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "Clearing the active-profile marker failed");
                return;
            }
            _logger.LogInformation("Active profile cleared; no profiles remain for owner {Owner}", _owner.Current.OwnerId);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task CycleActiveAsync(CancellationToken ct)
    {
        IReadOnlyList<ProfileSummary> all;
        // The list is read outside the gate, so the list order and the _active read below can
        // reflect slightly different moments.
        try { all = await _store.ListAsync(_owner.Current, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Part of a one-keystroke rotation: an unreadable store skips this press rather than
            // tearing the hotkey handler.
            _logger.LogError(ex, "Listing profiles for the profile-cycle hotkey failed");
            return;
        }
        // With no profiles there is nothing to rotate to, and the modulo below would divide by
        // zero.
        if (all.Count == 0) return;

        var current = _active;
        var idx     = current is null ? -1 : IndexOf(all, current.Id);
        // Wraps to the front of the list. With an unknown or missing current id, idx is -1 and the
        // first profile is chosen; with 3 profiles and the last one active, (2 + 1) % 3 = 0.
        var next    = all[(idx + 1) % all.Count];

        await SetActiveAsync(next.Id, ct).ConfigureAwait(false);
    }

    public async Task CycleModeAsync(CancellationToken ct)
    {
        var active = _active;
        if (active is null) return;

        var modes = PromptTemplates.CycleOrder;
        var currentIdx = -1;
        for (var i = 0; i < modes.Count; i++)
        {
            if (string.Equals(modes[i], active.InterviewMode, StringComparison.Ordinal))
            {
                currentIdx = i;
                break;
            }
        }
        // An unrecognised or empty mode leaves currentIdx at -1, so the rotation restarts at the
        // first entry of CycleOrder instead of failing.
        var next = modes[(currentIdx + 1) % modes.Count];

        var updated = active with { InterviewMode = next, UpdatedAt = DateTimeOffset.UtcNow };
        if (!await TrySaveAsync(updated, ct).ConfigureAwait(false))
            return; // profile remains in its prior mode
        // Reloads through SetActiveAsync rather than assigning updated directly, so the cached
        // prompt is rebuilt from the stored copy and ActiveProfileChangedEvent is published under
        // the gate.
        await SetActiveAsync(active.Id, ct).ConfigureAwait(false);
        // Runs only after a successful local save, so the push never carries a change that failed
        // to reach disk.
        QueuePush(updated.Id);

        _logger.LogInformation("Cycled interview mode to {Mode} for profile {Id}", next, updated.Id);
    }

    public async Task CycleVerbosityAsync(CancellationToken ct)
    {
        var active = _active;
        if (active is null) return;

        var levels = PromptTemplates.VerbosityCycleOrder;
        // A blank verbosity counts as "standard", so the first press moves to the level after it.
        // A value that is not in VerbosityCycleOrder restarts at the first entry.
        var current = string.IsNullOrWhiteSpace(active.Verbosity)
            ? "standard" : active.Verbosity;
        var currentIdx = -1;
        for (var i = 0; i < levels.Count; i++)
        {
            if (string.Equals(levels[i], current, StringComparison.Ordinal))
            {
                currentIdx = i;
                break;
            }
        }
        var next = levels[(currentIdx + 1) % levels.Count];

        var updated = active with { Verbosity = next, UpdatedAt = DateTimeOffset.UtcNow };
        if (!await TrySaveAsync(updated, ct).ConfigureAwait(false))
            return; // profile remains in its prior verbosity
        await SetActiveAsync(active.Id, ct).ConfigureAwait(false);
        QueuePush(updated.Id);

        _logger.LogInformation("Cycled verbosity to {Verbosity} for profile {Id}", next, updated.Id);
    }

    /// <summary>Save <paramref name="profile"/>; returns whether the write succeeded.</summary>
    private async Task<bool> TrySaveAsync(Profile profile, CancellationToken ct)
    {
        try
        {
            await _store.SaveAsync(_owner.Current, profile, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Saving profile {Id} failed", profile.Id);
            _bus.Publish(new StatusEvent("profiles", StatusLevel.Warning,
                "Could not save the profile change — the file is in use.", "Status_SyncFailed"));
            return false;
        }
    }

    private static int IndexOf(IReadOnlyList<ProfileSummary> list, string id)
    {
        for (var i = 0; i < list.Count; i++)
            if (string.Equals(list[i].Id, id, StringComparison.Ordinal)) return i;
        return -1;
    }

    private async Task SeedDefaultIfEmptyAsync(CancellationToken ct)
    {
        // Re-lists after sync initialisation, so profiles pulled from the cloud count as existing
        // and no default is added beside them.
        var existing = await _store.ListAsync(_owner.Current, ct).ConfigureAwait(false);
        if (existing.Count > 0) return;

        var now    = DateTimeOffset.UtcNow;
        var seed   = DefaultProfileSeed.Build(_owner.Current, now);

        await _store.SaveAsync(_owner.Current, seed, ct).ConfigureAwait(false);
        _logger.LogInformation("Seeded default profile (no profiles existed)");
    }

    private async Task LoadActiveFromIndexAsync(CancellationToken ct)
    {
        var summaries = await _store.ListAsync(_owner.Current, ct).ConfigureAwait(false);
        if (summaries.Count == 0)
        {
            _logger.LogWarning("No profiles found; orchestrator will fall back to FallbackSystemPrompt");
            return;
        }

        var lastId = await _store.GetActiveIdAsync(_owner.Current, ct).ConfigureAwait(false);
        // A blank marker, or one naming a profile that no longer exists (for example deleted on
        // another device), falls back to the first profile in the list.
        if (string.IsNullOrWhiteSpace(lastId) || IndexOf(summaries, lastId) < 0)
        {
            lastId = summaries[0].Id;
        }

        // A missing profile or a failed marker write inside SetActiveAsync is only logged.
        // Bootstrap then finishes with Active still null.
        await SetActiveAsync(lastId, ct).ConfigureAwait(false);
    }
}
