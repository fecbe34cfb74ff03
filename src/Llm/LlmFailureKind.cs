namespace InterviewCopilot.Core.Llm;

/// Classifies an LLM failure into one of the backend relay's stable error vocabulary
/// entries, so the overlay can render an appropriate bubble title and plain-text copy.
///
/// Assignment is by exception TYPE — never by parsing any message text, so a wording
/// change in user-facing copy can't silently reassign a bucket. The bucket→copy mapping
/// is the overlay's job (it owns the user-facing text).
public enum LlmFailureKind
{
    /// No response (transport failure / timeout) → "Connection problem".
    Network,

    /// A relay HTTP status → a bucket by its stable error code.
    HttpStatus,

    /// Relay 401 (RelayAuthException) → the fixed sign-in-again copy.
    AuthMissing,

    /// The stream ended or died before its terminal frame →
    /// "Response interrupted — regenerate".
    StreamInterrupted,

    /// The provider refused (`RelayRefusedException`) → "Declined by the model".
    Refused,
}
