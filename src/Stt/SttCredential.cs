namespace InterviewCopilot.Core.Stt;

/// <summary>
/// A live-STT credential: the Authorization header is <c>Scheme + " " + Value</c>; a null
/// <paramref name="Host"/> means the provider's public host.
/// </summary>
public sealed record SttCredential(string Scheme, string Value, string? Host);

/// <summary>
/// Status-first result: a credential, or the failure and a message to show the user.
/// </summary>
public sealed record SttCredentialResult(SttCredential? Credential, SttCredentialFailure Failure, string? Message);
