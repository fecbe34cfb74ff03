namespace InterviewCopilot.Core.Events;

/// <summary>Single chunk of text streaming from the active LLM provider.</summary>
/// <param name="Delta">Partial text (may be empty for heartbeat tokens without usage).</param>
/// <param name="IsFinal">True on the final message (stop event + usage).</param>
/// <param name="CostUsd">Optional USD cost attributed to this delta. Downstream consumers accumulate per session.</param>
/// <param name="StopReason">Provider stop reason, when one is reported.</param>
public sealed record LlmTokenEvent(
    string Delta,
    bool IsFinal,
    decimal CostUsd,
    string? StopReason = null);
