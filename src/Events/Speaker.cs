namespace InterviewCopilot.Core.Events;

/// Identity of a transcript-turn speaker.
public enum Speaker
{
    /// <summary>
    /// Zero value: an uninitialised Speaker is Unknown, not Interviewer.
    /// </summary>
    Unknown,

    /// The far end of the call (loopback capture).
    Interviewer,

    /// The local user (microphone).
    User,
}
