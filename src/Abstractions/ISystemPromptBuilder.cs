namespace InterviewCopilot.Core.Abstractions;

/// Profile → core prompt; the mode artifacts are added per call.
public interface ISystemPromptBuilder
{
    /// <summary>
    /// The result's ProfileId ties the prompt to this profile, so it can be invalidated.
    /// </summary>
    Task<AssembledSystemPrompt> BuildAsync(Profile profile, CancellationToken ct);
}
