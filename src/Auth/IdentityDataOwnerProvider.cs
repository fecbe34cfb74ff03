using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Auth;

/// <summary>
/// Resolves the data owner from the live identity: the signed-in account id when
/// sync is enabled, otherwise (or while signed out) the local machine owner.
/// </summary>
/// <remarks>
/// Raises <see cref="IDataOwnerProvider.Changed"/> only when the resolved owner id actually changes.
/// </remarks>
public sealed class IdentityDataOwnerProvider : IDataOwnerProvider, IDisposable
{
    private readonly IIdentityState _identity;
    private readonly bool _syncEnabled;

    // Last resolved owner, so Changed only fires on a real change.
    private string? _lastOwnerId;

    /// <summary>
    /// Subscribes to identity changes and resolves the initial owner.
    /// </summary>
    /// <param name="identity">Live identity source (sign-in state, account id).</param>
    /// <param name="syncEnabled">
    /// Static sync switch (<see cref="SyncOptions.Enabled"/>). False keeps the app
    /// local even when signed in.
    /// </param>
    public IdentityDataOwnerProvider(IIdentityState identity, bool syncEnabled)
    {
        _identity = identity;
        _syncEnabled = syncEnabled;
        // The baseline is resolved before subscribing, so the identity state at construction never
        // raises Changed.
        _lastOwnerId = Resolve().OwnerId;
        _identity.Changed += OnIdentityChanged;
    }

    /// <inheritdoc />
    public UserContext Current => Resolve();

    /// <inheritdoc />
    /// <remarks>
    /// Always resolved when sync is off; with sync on, resolved once the account's
    /// sub is known.
    /// </remarks>
    public bool IsResolved => !_syncEnabled || !string.IsNullOrEmpty(_identity.Sub);

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <summary>Detaches from the identity source.</summary>
    public void Dispose() => _identity.Changed -= OnIdentityChanged;

    /// <summary>Resolves the owner: the account when syncing and signed in, else the local owner.</summary>
    private UserContext Resolve()
    {
        // sub is the stable account identifier; null while signed out or offline-unknown.
        if (_syncEnabled && !string.IsNullOrEmpty(_identity.Sub))
            return new UserContext(_identity.Sub!);

        // With sync off, even a signed-in account keeps the local owner, so toggling sign-in never
        // switches data stores.
        return UserContext.Local;
    }

    /// <summary>
    /// Re-resolves the owner on an identity change and raises <see cref="Changed"/>
    /// only when the resolved owner actually changes.
    /// </summary>
    private void OnIdentityChanged(object? sender, EventArgs e)
    {
        // Identity changes that leave the owner the same are filtered out, such as Status updates
        // or an Email change with the same Sub, so data owners do not reload needlessly.
        var owner = Resolve().OwnerId;
        if (string.Equals(owner, _lastOwnerId, StringComparison.Ordinal))
            return;
        _lastOwnerId = owner;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
