namespace InterviewCopilot.Core.Updates;

/// Mutually exclusive app-update states, in PRIORITY order.
public enum AppUpdateState
{
    /// Deployment mode is Local: updates are deliberately off.
    NotCheckedInThisMode,

    /// Cloud mode, nothing cached and no check has run yet this session.
    NeverChecked,

    /// Last check failed and nothing cached; the reason rides a tooltip.
    CheckFailed,

    /// Checked and nothing pending (including: a restart would boot the running version).
    UpToDate,

    /// A newer version exists; background staging will pick it up.
    UpdateAvailable,

    /// Bytes are staging right now; reports whole-percent progress.
    Downloading,

    /// A verified package is staged — one Restart installs it.
    ReadyToRestart,
}
