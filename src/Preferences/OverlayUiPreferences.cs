namespace InterviewCopilot.Core.Preferences;

/// <summary>What the overlay's hotkeys adjust: window opacity (0–1) and answer text size in points.</summary>
public sealed record OverlayUiPreferences(double Opacity, double TextSize);
