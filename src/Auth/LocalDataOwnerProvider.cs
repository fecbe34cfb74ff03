using InterviewCopilot.Core.Abstractions;

namespace InterviewCopilot.Core.Auth;

/// <summary>
/// Static owner for fully-local use: the data owner is always the local owner
/// and can never change.
/// </summary>
public sealed class LocalDataOwnerProvider : IDataOwnerProvider
{
    /// <inheritdoc />
    public UserContext Current => UserContext.Local;

    /// <inheritdoc />
    public bool IsResolved => true;

    /// <inheritdoc />
    /// <remarks>Never raised — the single local owner is fixed for the process lifetime.</remarks>
    public event EventHandler? Changed { add { } remove { } }
}
