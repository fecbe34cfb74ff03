namespace InterviewCopilot.Core.Auth;

/// <summary>
/// Backend hosting and identity configuration.
/// </summary>
public sealed class BackendOptions
{
    /// <summary>The configuration section name bound by this options type.</summary>
    public const string SectionName = "Backend";

    /// <summary>Backend mode; defaults to <see cref="BackendMode.Relay"/>.</summary>
    public BackendMode Mode { get; set; } = BackendMode.Relay;

    /// <summary>
    /// Base URL of the identity host. The OIDC client derives
    /// <c>{BaseUrl}/connect/*</c> from this, and relative API requests such as
    /// <c>v1/me</c> resolve under it.
    /// </summary>
    public string BaseUrl { get; set; } = "http://localhost:5080";

    /// <summary>
    /// OIDC client id of the desktop client.
    /// </summary>
    public string ClientId { get; set; } = "ai-interview-desktop";

    /// <summary>
    /// Redirect URI registered for the desktop client.
    /// </summary>
    public string RedirectUri { get; set; } = "http://localhost:4200/desktop/auth-complete";

    /// <summary>Scopes requested during authorization.</summary>
    public string Scopes { get; set; } = "email profile api offline_access";

    /// <summary>Backend conversation sync settings.</summary>
    public SyncOptions Sync { get; set; } = new();
}

/// <summary>
/// Settings for syncing local conversations to the backend server and
/// ingesting cloud updates for the signed-in account.
/// </summary>
public sealed class SyncOptions
{
    /// <summary>
    /// Master switch for syncing local conversations to the backend server and
    /// ingesting cloud updates for the signed-in account. When false, nothing is
    /// pushed and the local conversation store is the sole source of truth.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
