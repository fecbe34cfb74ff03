namespace InterviewCopilot.Core.Auth;

/// Backend operating posture. In `Local` mode the app loads and runs without login; `Relay`
/// requires a signed-in identity for any cloud call and for STT.
public enum BackendMode
{
    /// No cloud entitlement yet: cloud calls, metering, and cloud STT are declined, but the
    /// local model and export remain.
    Local,

    /// Cloud entitlement is in effect: cloud connectivity requires a signed-in identity, including
    /// STT through the backend broker.
    Relay,
}
