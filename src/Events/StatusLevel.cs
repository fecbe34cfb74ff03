/*
 * Severity of a status notice: informational, warning or error.
 */
namespace InterviewCopilot.Core.Events;

public enum StatusLevel
{
    Info,
    Warning,
    Error,
}
