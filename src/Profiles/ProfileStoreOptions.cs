namespace InterviewCopilot.Core.Profiles;

/// <summary>
/// Configuration for the profile store.
/// </summary>
public sealed class ProfileStoreOptions
{
    /// <summary>
    /// Base directory the store writes to.
    /// </summary>
    public string RootDirectory { get; set; } = "";
}
