using InterviewCopilot.Core.Events;

namespace InterviewCopilot.Core.Abstractions;

/// <summary>
/// A single hotkey binding: the action, its modifier keys and the virtual-key code.
/// </summary>
public sealed record HotkeyBinding(
    HotkeyAction Action,
    HotkeyModifiers Modifiers,
    uint VirtualKey);

/// <summary>
/// Default shortcut sets. Each phase copies the previous phase's list and appends to it, so earlier
/// bindings always come first and keep their order.
/// </summary>
public static class HotkeyBindings
{
    // Windows virtual-key codes.
    private const uint VK_SPACE     = 0x20u;
    private const uint VK_A         = 0x41u;
    private const uint VK_R         = 0x52u;
    private const uint VK_C         = 0x43u;
    private const uint VK_X         = 0x58u;
    private const uint VK_Q         = 0x51u;
    private const uint VK_P         = 0x50u;
    private const uint VK_OEM_COMMA = 0xBCu;  // ','
    private const uint VK_OEM_PLUS  = 0xBBu;  // '+' on US layout
    private const uint VK_OEM_MINUS = 0xBDu;  // '-' on US layout
    private const uint VK_OEM_4     = 0xDBu;  // '[' on US layout
    private const uint VK_OEM_6     = 0xDDu;  // ']' on US layout
    private const uint VK_T         = 0x54u;
    private const uint VK_V         = 0x56u;
    private const uint VK_L         = 0x4Cu;
    private const uint VK_M         = 0x4Du;
    private const uint VK_N         = 0x4Eu;
    private const uint VK_H         = 0x48u;
    private const uint VK_1         = 0x31u;
    private const uint VK_2         = 0x32u;
    private const uint VK_3         = 0x33u;
    private const uint VK_UP        = 0x26u;
    private const uint VK_DOWN      = 0x28u;
    private const uint VK_LEFT      = 0x25u;
    private const uint VK_RIGHT     = 0x27u;

    /// <summary>
    /// Returns a new list on every call, so callers can change theirs without affecting anyone
    /// else.
    /// </summary>
    public static IReadOnlyList<HotkeyBinding> Phase1Defaults() =>
    [
        // Ctrl+Shift+Space → toggle visibility.
        new(HotkeyAction.ToggleVisibility,
            HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
            VK_SPACE),

        // Ctrl+Shift+A → fire ManualTrigger to the orchestrator.
        new(HotkeyAction.Trigger,
            HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
            VK_A),

        // Ctrl+Shift+R → regenerate the most recent answer.
        new(HotkeyAction.Regenerate,
            HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
            VK_R),

        // Ctrl+Shift+C → cancel any in-flight LLM call.
        new(HotkeyAction.Cancel,
            HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
            VK_C),

        // Ctrl+Shift+X → clear the answer pane.
        new(HotkeyAction.Clear,
            HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
            VK_X),

        // Ctrl+Q → exit.
        new(HotkeyAction.Exit,
            HotkeyModifiers.Control | HotkeyModifiers.NoRepeat,
            VK_Q),
    ];

    /// <summary>
    /// Adds settings, click-through toggle, opacity nudges,
    /// and in-window tab switches.
    /// </summary>
    public static IReadOnlyList<HotkeyBinding> Phase2Defaults()
    {
        // Copies the whole previous phase rather than referencing it. Any change to an earlier
        // phase flows into every later one.
        var result = new List<HotkeyBinding>(Phase1Defaults());
        result.AddRange(
        [
            // Ctrl+Shift+P → cycle profile.
            new(HotkeyAction.CycleProfile,
                HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
                VK_P),

            // Ctrl+Shift+, → open settings panel.
            new(HotkeyAction.OpenSettings,
                HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
                VK_OEM_COMMA),

            // Ctrl+Shift+- / = → opacity down / up. Repeats allowed (held down changes opacity continuously).
            new(HotkeyAction.OpacityDecrease,
                HotkeyModifiers.Control | HotkeyModifiers.Shift,
                VK_OEM_MINUS),
            new(HotkeyAction.OpacityIncrease,
                HotkeyModifiers.Control | HotkeyModifiers.Shift,
                VK_OEM_PLUS),

            // Ctrl+Shift+T → toggle click-through.
            new(HotkeyAction.ClickThrough,
                HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
                VK_T),

            // Alt+1 / Alt+2 → switch in-window tabs.
            new(HotkeyAction.ShowResponseTab,
                HotkeyModifiers.Alt | HotkeyModifiers.NoRepeat,
                VK_1),
            new(HotkeyAction.ShowTranscriptsTab,
                HotkeyModifiers.Alt | HotkeyModifiers.NoRepeat,
                VK_2),
        ]);
        return result;
    }

    /// <summary>
    /// Adds language swap + scroll + window move.
    /// </summary>
    public static IReadOnlyList<HotkeyBinding> Phase3Defaults()
    {
        var result = new List<HotkeyBinding>(Phase2Defaults());
        result.AddRange(
        [
            new(HotkeyAction.SwapLanguage,
                HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat,
                VK_L),

            // Ctrl+Up / Ctrl+Down → scroll in the active tab; repeats allowed.
            new(HotkeyAction.ScrollUp, HotkeyModifiers.Control, VK_UP),
            new(HotkeyAction.ScrollDown, HotkeyModifiers.Control, VK_DOWN),

            // Ctrl+Shift+Arrow → move window in one direction.
            new(HotkeyAction.MoveWindowUp,    HotkeyModifiers.Control | HotkeyModifiers.Shift, VK_UP),
            new(HotkeyAction.MoveWindowDown,  HotkeyModifiers.Control | HotkeyModifiers.Shift, VK_DOWN),
            new(HotkeyAction.MoveWindowLeft,  HotkeyModifiers.Control | HotkeyModifiers.Shift, VK_LEFT),
            new(HotkeyAction.MoveWindowRight, HotkeyModifiers.Control | HotkeyModifiers.Shift, VK_RIGHT),
        ]);
        return result;
    }

    /// <summary>Adds snap-to-corner shortcuts + pause/resume toggle.</summary>
    public static IReadOnlyList<HotkeyBinding> Phase4Defaults()
    {
        var result = new List<HotkeyBinding>(Phase3Defaults());
        result.AddRange(
        [
            new(HotkeyAction.PositionTopRight,    HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat, VK_1),
            new(HotkeyAction.PositionBottomRight, HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat, VK_2),
            new(HotkeyAction.PositionLeft,        HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat, VK_3),
            new(HotkeyAction.PauseResume,         HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat, VK_M),
        ]);
        return result;
    }

    /// <summary>Adds the Ctrl+H screenshot.</summary>
    public static IReadOnlyList<HotkeyBinding> Phase5Defaults()
    {
        var result = new List<HotkeyBinding>(Phase4Defaults());
        // Plain Ctrl+H, with no Shift, unlike most bindings. Only Ctrl+Q for exit shares that
        // pattern.
        result.Add(new(HotkeyAction.Screenshot, HotkeyModifiers.Control | HotkeyModifiers.NoRepeat, VK_H));
        return result;
    }

    /// <summary>Adds Ctrl+Shift+N, which cycles the mode.</summary>
    public static IReadOnlyList<HotkeyBinding> Phase6Defaults()
    {
        var result = new List<HotkeyBinding>(Phase5Defaults());
        result.Add(new(HotkeyAction.CycleMode, HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat, VK_N));
        return result;
    }

    /// <summary>
    /// Adds Ctrl+Shift+[ / ] Response-card text-size nudges.
    /// Auto-repeat allowed so holding the chord changes the size continuously.
    /// </summary>
    public static IReadOnlyList<HotkeyBinding> Phase7Defaults()
    {
        // Like the opacity nudges, these omit NoRepeat on purpose so that auto-repeat applies.
        var result = new List<HotkeyBinding>(Phase6Defaults());
        result.AddRange(
        [
            new(HotkeyAction.FontSizeDecrease,
                HotkeyModifiers.Control | HotkeyModifiers.Shift,
                VK_OEM_4),
            new(HotkeyAction.FontSizeIncrease,
                HotkeyModifiers.Control | HotkeyModifiers.Shift,
                VK_OEM_6),
        ]);
        return result;
    }

    /// <summary>
    /// Adds Ctrl+Shift+V, which cycles the answer verbosity.
    /// </summary>
    public static IReadOnlyList<HotkeyBinding> Phase8Defaults()
    {
        // V is unused in all earlier phases under Ctrl+Shift. Check any new chord against every
        // earlier phase, since the lists are only appended and never deduplicated.
        var result = new List<HotkeyBinding>(Phase7Defaults());
        result.Add(new(HotkeyAction.CycleVerbosity, HotkeyModifiers.Control | HotkeyModifiers.Shift | HotkeyModifiers.NoRepeat, VK_V));
        return result;
    }

    /// <summary>Convenience: returns the latest defaults (tracks the phase that last exposed new actions).</summary>
    public static IReadOnlyList<HotkeyBinding> Current() => Phase8Defaults();
}
