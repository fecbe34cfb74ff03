namespace InterviewCopilot.Core.Sync;

/// <summary>
/// What one session-sync pass changed: counts only, no user data.
/// </summary>
/// <param name="Created">Cloud sessions created this pass.</param>
/// <param name="TurnsPushed">Transcript turns appended in the cloud.</param>
/// <param name="Failed">Sessions that could not be carried this pass.</param>
/// <param name="Refused">Sessions the service refused outright (a subset of Failed).</param>
public sealed record SessionSyncOutcome(int Created, int TurnsPushed, int Failed, int Refused)
{
    public static readonly SessionSyncOutcome None = new(0, 0, 0, 0);

    /// <summary>Failures and refusals are not changes.</summary>
    public bool AnyChange => Created > 0 || TurnsPushed > 0;
}
