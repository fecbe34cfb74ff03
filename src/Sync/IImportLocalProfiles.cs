using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Sync;

/// On-demand re-import of this machine's local-store profiles into a signed-in account (PROTOCOL.md
/// §7.1) — the profiles-window "Import this PC's profiles" action; a no-op outside Relay mode.
/// Async and account-bound: every step runs against the supplied account's stores, and a
/// sign-out/account switch mid-import cancels the in-flight network call and aborts before any
/// further write (the account-mutation fence — see <see cref="ProfileSync"/>).
public interface IImportLocalProfiles
{
    /// <summary>
    /// If the signed-in account changes during the run, it aborts rather than write into another
    /// account's stores.
    /// </summary>
    Task<ProfileSyncOutcome> RunAsync(UserContext account, CancellationToken ct);
}
