namespace InterviewCopilot.Core.Abstractions;

/// Window management. Implementation uses P/Invoke against the Win32 API:
/// `SetWindowDisplayAffinity`, `SetWindowLongPtr` (`WS_EX_TOOLWINDOW`,
/// `WS_EX_TRANSPARENT`), `SetWindowPos`.
public interface IDisplayAffinityService
{
    /// Whether the platform backend honours the capture-exclusion flag — i.e. whether a
    /// screenshot leaves the overlay out. Some capture paths ignore `WDA_EXCLUDEFROMCAPTURE`,
    /// so a capture of the active monitor can still show the overlay.
    bool CaptureExclusionHonoured { get; }

    /// Set capture-exclusion via `WDA_EXCLUDEFROMCAPTURE`. Together with `MakeToolWindow`
    /// it keeps the overlay out of captures and window lists.
    void ExcludeFromCapture(nint hwnd);

    /// Set `WS_EX_TOOLWINDOW` and clear `WS_EX_APPWINDOW`, so the window has no
    /// taskbar button, Alt-Tab entry, or window-list (`EnumWindows`) presence.
    void MakeToolWindow(nint hwnd);

    /// Toggle `WS_EX_TRANSPARENT` to enable/disable click-through over
    /// target applications.
    void SetClickThrough(nint hwnd, bool enabled);
}
