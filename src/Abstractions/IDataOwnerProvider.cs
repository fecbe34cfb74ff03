namespace InterviewCopilot.Core.Abstractions;

/// Resolves the signed-in account that OWNS the on-disk data this session reads and writes.
///
/// A sign-in switch to another account is not a session restart, so an owner latched once per run
/// would go stale and keep writing into the previous account's data. Holders therefore re-resolve
/// the owner live: either per operation via `Current`, or by re-homing on `Changed`.
///
/// `Current` is the owner NOW; `IsResolved` is false until the first background resolve lands, so
/// a holder does not key off a transient empty `Current` (see `UserContext.Anonymous`). `Changed`
/// fires when the effective owner changes (sign-in / cross-account / sign-out / an async resolve
/// landing).
public interface IDataOwnerProvider
{
    /// The account that owns this session's on-disk data right now (or `UserContext.Anonymous`).
    UserContext Current { get; }

    /// True once the startup resolve has produced a valid owner — `Current` is meaningful.
    bool IsResolved { get; }

    /// Raised (from any thread) when the EFFECTIVE owner changes. A holder that latched an owner at
    /// setup hooks this to re-home its dirs; a holder that reads `Current` per operation need not.
    event EventHandler? Changed;
}
