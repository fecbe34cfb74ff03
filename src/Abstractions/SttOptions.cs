/*
 * Speech-to-text settings; endpointing defaults to 300 ms and speaker to Interviewer.
 */
using InterviewCopilot.Core.Events;

namespace InterviewCopilot.Core.Abstractions;

public sealed record SttOptions(
    string ListenLanguage,
    bool MultiLanguage,
    int EndpointingMs = 300,
    Speaker Speaker = Speaker.Interviewer);
