namespace InterviewCopilot.Core.Events;

/// Which binding fired. The host's `HotkeyActionEvent` consumer translates these into orchestration commands.
public enum HotkeyAction
{
    /// <summary>
    /// Members are numbered by position; inserting one mid-list renumbers every member after it.
    /// </summary>
    ToggleVisibility, Trigger, Regenerate, Clear, Cancel, Exit, Screenshot, CycleMode,
    SwapLanguage, ClickThrough, PositionTopRight, PositionBottomRight, PositionLeft,
    CycleProfile, OpenSettings, OpacityIncrease, OpacityDecrease,
    ShowResponseTab, ShowTranscriptsTab, ScrollUp, ScrollDown,
    MoveWindowUp, MoveWindowDown, MoveWindowLeft, MoveWindowRight, PauseResume,
    FontSizeIncrease, FontSizeDecrease, CycleVerbosity,
}
