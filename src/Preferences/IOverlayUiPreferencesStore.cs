/*
 * Loads and saves the overlay's UI preferences as one whole object.
 */
using InterviewCopilot.Core.Events;

namespace InterviewCopilot.Core.Preferences;

public interface IOverlayUiPreferencesStore
{
    Task<OverlayUiPreferences> LoadAsync(CancellationToken ct);
    Task SaveAsync(OverlayUiPreferences preferences, CancellationToken ct);
}
