namespace InterviewCopilot.Core.Backend;

/// <summary>
/// The HTTP status → write outcome mapping, factored out of the session client.
/// </summary>
public static class CloudWriteStatus
{
    /// <summary>
    /// The fall-through mapping for statuses <i>not</i> mapped explicitly (NotFound/BadRequest/PaymentRequired). Within
    /// 4xx, 401/408/429 report Failed, 403 NotEntitled, 409 Stale and every other 4xx Rejected. Anything outside 4xx
    /// reports Failed.
    /// </summary>
    public static CloudWriteOutcome ForUnmapped(System.Net.HttpStatusCode status) => status switch
    {
        System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.RequestTimeout
            or System.Net.HttpStatusCode.TooManyRequests => CloudWriteOutcome.Failed,
        System.Net.HttpStatusCode.Forbidden => CloudWriteOutcome.NotEntitled,
        System.Net.HttpStatusCode.Conflict => CloudWriteOutcome.Stale,
        >= (System.Net.HttpStatusCode)400 and < (System.Net.HttpStatusCode)500 => CloudWriteOutcome.Rejected,
        _ => CloudWriteOutcome.Failed,
    };

    /// <summary>True for <see cref="CloudWriteOutcome.NotFound"/> and <see cref="CloudWriteOutcome.NotEntitled"/>.</summary>
    public static bool IsTerminalRefusal(this CloudWriteOutcome outcome) =>
        outcome is CloudWriteOutcome.NotFound or CloudWriteOutcome.NotEntitled;
}
