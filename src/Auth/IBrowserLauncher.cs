/*
 * Opens a given URL in a web browser through one method.
 */
namespace InterviewCopilot.Core.Auth;

public interface IBrowserLauncher
{
    void Open(string url);
}
