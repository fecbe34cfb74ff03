namespace InterviewCopilot.Core.Updates;

/// <summary>
/// Where updates come from, bound from the <see cref="SectionName"/> configuration section.
/// </summary>
public sealed class UpdateFeedOptions
{
    /// <summary>
    /// The configuration section key, so settings live under "Update".
    /// </summary>
    public const string SectionName = "Update";

    /// <summary>
    /// Empty when the section or key is absent.
    /// </summary>
    public string FeedUrl { get; set; } = string.Empty;
}
