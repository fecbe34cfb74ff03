namespace InterviewCopilot.Core.Llm;

/// <summary>
/// Deadlines applied INSIDE a provider attempt. One deadline reads the clock from the request
/// HEADERS, the other ignores time and rearms on every body READ:
/// <list type="bullet">
///   <item><description><see cref="Headers"/> — from <c>HttpClient.SendAsync</c> through the HEADERS; this window is time
///   to first byte only, because the same cancellation source later serves the body (<see cref="Idle"/>).</description></item>
///   <item><description><see cref="Idle"/> — over the whole body: each read has this long, and every byte that arrives
///   rearms it. An answer that is actively streaming can take as long as it needs; a live-but-stalled socket that sends
///   nothing for this long is cut.</description></item>
/// </list>
/// </summary>
internal static class LlmStreamTimeouts
{
    /// <summary>
    /// Idle is longer than Headers and rearms per read, so a 60-second wait for headers followed by
    /// a steady stream never trips either limit.
    /// </summary>
    public static readonly TimeSpan Headers = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Idle = TimeSpan.FromSeconds(90);
}
