namespace InterviewCopilot.Core.Sync;

    /// <summary>
    /// One entry in a resume/job description's version history. Parts of the
    /// same version share a <see cref="CloudFileId"/>.
    /// </summary>
    /// <param name="CloudFileId">The shared cloud file id.</param>
    /// <param name="Kind">Raw SessionFileKind.* value (resume / jobDescription).</param>
    /// <param name="FileName">The part's local file name.</param>
    /// <param name="CachePath">Where this part was extracted to on this device.</param>
    public sealed record CloudFileLink(
        Guid CloudFileId, string Kind, string FileName, string CachePath);
