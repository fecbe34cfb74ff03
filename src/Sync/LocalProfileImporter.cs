using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Auth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace InterviewCopilot.Core.Sync;

/// <summary>
/// Copies this machine's local-owner profiles into a signed-in account's store, once each: the
/// first sync pass after it then uploads the copies.
/// </summary>
public sealed class LocalProfileImporter : IImportLocalProfiles
{
    private readonly IProfileStore _store;
    private readonly ISyncStateStore _state;
    private readonly BackendOptions _backend;
    private readonly ILogger<LocalProfileImporter> _logger;

    public LocalProfileImporter(IProfileStore store, ISyncStateStore state, IOptions<BackendOptions> backend, ILogger<LocalProfileImporter> logger)
    {
        _store = store;
        _state = state;
        _backend = backend.Value;
        _logger = logger;
    }

    /// <summary>
    /// The copies are local writes, so the outcome counts nothing: the upload that follows is what
    /// the sync pass reports.
    /// </summary>
    public async Task<ProfileSyncOutcome> RunAsync(UserContext account, CancellationToken ct)
    {
        if (_backend.Mode != BackendMode.Relay || account == UserContext.Local) return ProfileSyncOutcome.None;

        var state = await _state.LoadAsync(account, ct).ConfigureAwait(false);
        var taken = (await _store.ListAsync(account, ct).ConfigureAwait(false)).Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        var copied = 0;
        foreach (var summary in await _store.ListAsync(UserContext.Local, ct).ConfigureAwait(false))
        {
            if (state.ImportedLocalIds.Contains(summary.Id, StringComparer.Ordinal)) continue;
            var local = await _store.GetAsync(UserContext.Local, summary.Id, ct).ConfigureAwait(false);
            if (local is null) continue;

            // The account already holding this id (its own Default, say) must not be overwritten.
            var id = taken.Contains(local.Id) ? Guid.NewGuid().ToString("N") : local.Id;
            await _store.SaveAsync(account, local with { Id = id, OwnerId = account.OwnerId }, ct).ConfigureAwait(false);
            taken.Add(id);
            state = state.WithImported(summary.Id);
            copied++;
        }

        await _state.SaveAsync(account, state.WithImportCompleted(DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
        _logger.LogInformation("Imported {Count} local profile(s) into account {Owner}", copied, account.OwnerId);
        return ProfileSyncOutcome.None;
    }
}
