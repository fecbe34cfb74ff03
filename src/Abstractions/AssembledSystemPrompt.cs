namespace InterviewCopilot.Core.Abstractions;

/// A fully-assembled system prompt ready to send to the model. `ProfileId` lets the overlay
/// invalidate when the active profile changes; `BuiltAt` makes staleness checks trivial.
public sealed record AssembledSystemPrompt(
    string ProfileId,
    string Text,
    int ApproxTokenCount,
    DateTimeOffset BuiltAt);
