using System.Diagnostics;

namespace InterviewCopilot.Core.Auth;

/// <summary>
/// Opens a URL in the platform's default browser via shell execution.
/// </summary>
public sealed class SystemBrowserLauncher : IBrowserLauncher
{
    /// <inheritdoc />
    /// <remarks>
    /// UseShellExecute hands the URL to the operating system's default handler.
    /// </remarks>
    public void Open(string url) =>
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
}
