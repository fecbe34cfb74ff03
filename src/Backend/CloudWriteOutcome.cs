namespace InterviewCopilot.Core.Backend;

/// <summary>
/// Only Failed means retry on the next pass with no state written.
/// </summary>
public enum CloudWriteOutcome
{
    /// 2xx success.
    Applied,

    /// 409: the row moved/collided since this device last saw it.
    Stale,

    /// 404: the row is gone (deleted); the device should retire its mapping.
    NotFound,

    /// 400 (or another non-conflict 4xx): the row itself is unacceptable; log, keep locally.
    Rejected,

    /// 403: no paid entitlement.
    NotEntitled,

    /// Network/5xx/auth: retry next pass; no state written.
    Failed,
}
