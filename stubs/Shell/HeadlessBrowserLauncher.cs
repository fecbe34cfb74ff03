// Stand-in for the system browser during sign-in: it loads the URL and follows the redirects, as
// a browser does once the user approves, so the callback reaches the app's loopback listener.
using InterviewCopilot.Core.Auth;

namespace InterviewCopilot.Shell;

public sealed class HeadlessBrowserLauncher : IBrowserLauncher
{
    private readonly HttpClient _http = new(new HttpClientHandler { AllowAutoRedirect = true });

    /// <summary>Returns at once, as launching a browser does; a failed load is reported on stderr.</summary>
    public void Open(string url) => _ = Task.Run(async () =>
    {
        try { await _http.GetStringAsync(url).ConfigureAwait(false); }
        catch (Exception ex) { Console.Error.WriteLine($"Headless browser could not load {url}: {ex.Message}"); }
    });
}
