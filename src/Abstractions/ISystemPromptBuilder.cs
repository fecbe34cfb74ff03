namespace InterviewCopilot.Core.Abstractions;

/// Stage 3b: profile → core prompt; Stage 6 adds the mode artifacts per call.
public interface ISystemPromptBuilder
{
    Task<AssembledSystemPrompt> BuildAsync(Profile profile, CancellationToken ct);
}
