namespace InterviewCopilot.Core.Abstractions;

/// Global hotkeys. Win32 `RegisterHotKey` against the overlay's WPF window
/// handle (or a hidden helper window if that proves unreliable). Actions publish
/// `HotkeyActionEvent` onto the bus.
///
/// `WS_EX_NOACTIVATE` does NOT imply window reactivation, so combining it with `RegisterHotKey`
/// is safe.
public interface IHotkeyService
{
    /// Attach Win32 hotkeys to a known native window handle (e.g. the overlay's HWND once it
    /// exists). Idempotent.
    void AttachTo(nint nativeWindowHandle);

    /// Register a single binding. Throws if the binding is already taken.
    void Register(HotkeyBinding binding);

    /// <summary>
    /// Frees every binding registered here, so registering the same combination again no longer
    /// throws as taken.
    /// </summary>
    void UnregisterAll();
}
