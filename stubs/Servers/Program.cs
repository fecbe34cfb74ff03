// Starts the stand-in servers (StandInServers.cs) until Ctrl+C.
using InterviewCopilot.Servers;

var options = new ConfigurationBuilder().AddCommandLine(args).AddEnvironmentVariables().Build()
    .GetSection(StandInOptions.SectionName).Get<StandInOptions>() ?? new StandInOptions();
await using var servers = await StandInServers.StartAsync(options);
Console.WriteLine($"Backend and Claude stand-ins: {servers.BaseUrl}");
Console.WriteLine($"Deepgram stand-in: wss://{servers.DeepgramHost}/v1/listen");
Console.WriteLine($"Its certificate (for SSL_CERT_FILE): {servers.CertificatePemPath}");
await servers.WaitForShutdownAsync();
