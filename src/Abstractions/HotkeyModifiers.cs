namespace InterviewCopilot.Core.Abstractions;

/// Modifier keys of a global hotkey, matching the Win32 `RegisterHotKey` flags.
[Flags]
public enum HotkeyModifiers : uint
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8,
    /// <summary>
    /// Not a key: stops the hotkey re-firing while the combination is held down.
    /// </summary>
    NoRepeat = 0x4000,
}
