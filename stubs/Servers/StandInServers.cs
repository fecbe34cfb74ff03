// Stand-in for three servers the project cannot reach from here — Claude's Messages API,
// Deepgram's live transcription and the product's backend — served by one ASP.NET Core program on
// loopback only. Plain HTTP carries the backend and the Messages API; HTTPS with a self-signed
// certificate (StandInCertificate.cs) carries Deepgram's wss socket. All state is in memory.
using System.Net;

namespace InterviewCopilot.Servers;

public sealed class StandInOptions
{
    public const string SectionName = "StandIn";

    /// <summary>Backend and Messages API port; 0 picks a free one.</summary>
    public int HttpPort { get; set; } = 5080;

    /// <summary>Deepgram's TLS port; 0 picks a free one.</summary>
    public int HttpsPort { get; set; } = 5443;

    /// <summary>The only x-api-key the Messages stand-in accepts; empty accepts none.</summary>
    public string ClaudeApiKey { get; set; } = string.Empty;

    /// <summary>Where the certificate and its key are kept, as PEM.</summary>
    public string CertificateDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "interview-copilot-standin");

    /// <summary>The desktop client the identity stand-in knows, and its registered redirect URI.</summary>
    public string ClientId { get; set; } = "ai-interview-desktop";
    public string RedirectUri { get; set; } = "http://localhost:4200/desktop/auth-complete";

    /// <summary>The free credit every account starts with, for the relay and transcription.</summary>
    public decimal GrantedCreditUsd { get; set; } = 0.50m;
}

public sealed class StandInServers : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandInServers(WebApplication app, StandInBackend backend, string certificatePemPath)
    {
        _app = app;
        Backend = backend;
        CertificatePemPath = certificatePemPath;
    }

    /// <summary>The backend's state, for a test's own calls (such as marking an account paid).</summary>
    public StandInBackend Backend { get; }

    public string BaseUrl { get; private set; } = string.Empty;

    /// <summary>Host and port of the Deepgram socket, as the STT credentials name it.</summary>
    public string DeepgramHost { get; private set; } = string.Empty;

    public string CertificatePemPath { get; }

    public static async Task<StandInServers> StartAsync(StandInOptions options)
    {
        var (certificate, pemPath) = StandInCertificate.LoadOrCreate(options.CertificateDirectory);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            Listen(kestrel, options.HttpPort, _ => { });
            Listen(kestrel, options.HttpsPort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        app.UseWebSockets();

        var backend = new StandInBackend(options);
        var servers = new StandInServers(app, backend, pemPath);
        var cache = new PromptCache();
        ClaudeStandIn.Map(app, options.ClaudeApiKey, cache);
        backend.Map(app, cache, () => servers.DeepgramHost);
        DeepgramStandIn.Map(app, backend);

        await app.StartAsync().ConfigureAwait(false);
        var addresses = app.Urls;
        servers.BaseUrl = addresses.First(a => a.StartsWith("http://", StringComparison.Ordinal)).Replace("[::1]", "localhost") + "/";
        var https = new Uri(addresses.First(a => a.StartsWith("https://", StringComparison.Ordinal)));
        servers.DeepgramHost = $"{(options.HttpsPort == 0 ? "127.0.0.1" : "localhost")}:{https.Port}";
        return servers;
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }

    // A fixed port answers on both loopback addresses under the name localhost; a free port is
    // picked on 127.0.0.1 alone, since one free port cannot be promised on both.
    private static void Listen(Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions kestrel, int port,
        Action<Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions> configure)
    {
        if (port == 0) kestrel.Listen(IPAddress.Loopback, 0, configure);
        else kestrel.ListenLocalhost(port, configure);
    }
}
