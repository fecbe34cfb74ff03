namespace InterviewCopilot.Core.Abstractions;

/// Speaker labels used in the conversation log.
public static class ConversationSpeakers
{
    /// <summary>
    /// Being const, this value is compiled into every referencing assembly; changing it requires
    /// rebuilding them.
    /// </summary>
    public const string Assistant = "Assistant";
}
