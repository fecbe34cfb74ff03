/*
 * Immutable event records with value equality: a field-less session reset, a hotkey action, status
 * messages, profile sync counts, and the active profile's settings.
 */
namespace InterviewCopilot.Core.Events;

public sealed record SessionResetEvent;
public sealed record HotkeyEvent(HotkeyAction Action);
/// <summary>
/// MessageKey is optional and defaults to null, so a status can be raised with just source, level
/// and message.
/// </summary>
public sealed record StatusEvent(string Source, StatusLevel Level, string Message, string? MessageKey = null);
public sealed record ProfilesSyncedEvent(int Pulled, int Pushed);
public sealed record ActiveProfileChangedEvent(string ProfileId, string ProfileName, string InterviewMode, string ListenLanguage, string RespondLanguage, string Verbosity);
