using System.Text.Json.Serialization;

namespace InterviewCopilot.Core.Auth;

/// <summary>
/// The OIDC/OAuth token endpoint's wire response (authorization_code and refresh_token grants).
/// </summary>
public sealed record TokenResponse
{
    /// <summary>The access token sent as Authorization: Bearer.</summary>
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    /// <summary>
    /// Absent on some refresh responses.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    /// <summary>
    /// Kept as received; nothing shown checks that it says Bearer.
    /// </summary>
    [JsonPropertyName("token_type")]
    public string? TokenType { get; init; }

    /// <summary>
    /// Lifetime in seconds; zero when the field is absent.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; init; }

    /// <summary>
    /// May list fewer scopes than were requested.
    /// </summary>
    [JsonPropertyName("scope")]
    public string? Scope { get; init; }
}
