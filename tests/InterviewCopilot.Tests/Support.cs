using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using InterviewCopilot.App;
using InterviewCopilot.Core;
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Auth;
using InterviewCopilot.Servers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using InterviewCopilot.Core.Events;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InterviewCopilot.Tests;

internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "interview-copilot-tests-" + Environment.ProcessId);

    /// <summary>
    /// Before any TLS connection: trust the stand-in certificate (the process reads SSL_CERT_FILE
    /// once) and keep the DPAPI stand-in's key out of the user's own folders.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var (_, pem) = StandInCertificate.LoadOrCreate(Path.Combine(Root, "certificate"));
        // The TLS stack reads the native environment, which Environment.SetEnvironmentVariable
        // leaves alone on Linux.
        if (!OperatingSystem.IsWindows()) SetNativeEnvironment("SSL_CERT_FILE", pem, 1);
        Environment.SetEnvironmentVariable("INTERVIEWCOPILOT_DPAPI_KEY_FILE", Path.Combine(Root, "dpapi.key"));
    }

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>16-bit PCM WAV of (seconds, hertz, amplitude) segments; hertz 0 is silence.</summary>
    public static string Wav(string path, int rate, int channels, params (double Seconds, double Hz, double Amplitude)[] segments)
    {
        var samples = new List<short>();
        foreach (var (seconds, hz, amplitude) in segments)
            for (var i = 0; i < (int)(seconds * rate); i++)
                for (var c = 0; c < channels; c++)
                    samples.Add((short)(amplitude * 32767 * Math.Sin(2 * Math.PI * hz * i / rate)));
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8); writer.Write(36 + samples.Count * 2); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)channels); writer.Write(rate);
        writer.Write(rate * channels * 2); writer.Write((short)(channels * 2)); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples.Count * 2);
        foreach (var s in samples) writer.Write(s);
        return path;
    }

    /// <summary>The 24 bytes of PNG signature and IHDR that a screen capture reads its size from.</summary>
    public static string Png(string path, int width, int height)
    {
        var bytes = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52 }.CopyTo(bytes, 0);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(16), width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(20), height);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(50);
        }
    }
}

/// <summary>Everything of one type the bus carries, from the moment it is made.</summary>
internal sealed class Recorder<T> : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<T> _seen = new();

    /// <summary>Subscribed before the constructor returns: the subscription starts synchronously.</summary>
    public Recorder(IEventBus bus) => _ = RecordAsync(bus);

    private async Task RecordAsync(IEventBus bus)
    {
        try { await foreach (var e in bus.Subscribe<T>(_stop.Token)) _seen.Enqueue(e); }
        catch (OperationCanceledException) { }
    }

    public IReadOnlyList<T> All => _seen.ToList();

    public async Task<T> WaitFor(Func<T, bool> match, string what, int seconds = 20)
    {
        await TestEnvironment.Until(() => _seen.Any(match), what, seconds);
        return _seen.First(match);
    }

    public void Dispose() => _stop.Cancel();
}

/// <summary>
/// The program as the start composes it, against the stand-in servers hosted in this process,
/// with its own data folder and the audio and screen files a test names.
/// </summary>
internal sealed class AppUnderTest : IAsyncDisposable
{
    public const string ApiKey = "sk-test-key";

    private AppUnderTest(StandInServers servers, IHost host, string dataRoot, Dictionary<string, string?> settings)
    {
        Servers = servers;
        Host = host;
        DataRoot = dataRoot;
        Settings = settings;
    }

    public StandInServers Servers { get; }
    public IHost Host { get; private set; }
    public string DataRoot { get; }
    public Dictionary<string, string?> Settings { get; }
    public Recorder<StatusEvent>? Status { get; private set; }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>The WAV files are the microphone and the system audio; null leaves that device absent.</summary>
    public static async Task<AppUnderTest> StartAsync(BackendMode mode, Action<StandInOptions>? server = null,
        Dictionary<string, string?>? settings = null, string? microphoneWav = null, string? systemAudioWav = null,
        Func<string, StandInServers, Task>? beforeStart = null)
    {
        Environment.SetEnvironmentVariable("INTERVIEWCOPILOT_MICROPHONE_WAV", microphoneWav);
        Environment.SetEnvironmentVariable("INTERVIEWCOPILOT_SYSTEM_AUDIO_WAV", systemAudioWav);
        var options = new StandInOptions
        {
            HttpPort = 0, HttpsPort = 0, ClaudeApiKey = ApiKey,
            CertificateDirectory = Path.Combine(TestEnvironment.Root, "certificate"),
            RedirectUri = $"http://localhost:{TestEnvironment.FreePort()}/desktop/auth-complete",
        };
        server?.Invoke(options);
        var servers = await StandInServers.StartAsync(options);
        var dataRoot = TestEnvironment.NewFolder();
        if (beforeStart is not null) await beforeStart(dataRoot, servers);
        var all = new Dictionary<string, string?>
        {
            ["Backend:Mode"] = mode.ToString(),
            ["Backend:BaseUrl"] = servers.BaseUrl,
            ["Backend:RedirectUri"] = options.RedirectUri,
            [AppHost.DataRootKey] = dataRoot,
            [AppHost.AnthropicBaseUrlKey] = servers.BaseUrl,
            [AppHost.AnthropicApiKeyKey] = ApiKey,
            ["Logging:LogLevel:Default"] = "Warning",
        };
        foreach (var (key, value) in settings ?? []) all[key] = value;
        var app = new AppUnderTest(servers, AppHost.Build([], all), dataRoot, all);
        await app.StartHostAsync();
        return app;
    }

    /// <summary>A new host over the same data and servers, as a restart of the program.</summary>
    public async Task RestartAsync(Dictionary<string, string?>? changes = null)
    {
        await StopHostAsync();
        foreach (var (key, value) in changes ?? []) Settings[key] = value;
        Host = AppHost.Build([], Settings);
        await StartHostAsync();
    }

    /// <summary>Signs in through the headless browser and the loopback listener.</summary>
    public async Task SignInAsync()
    {
        await Get<IAuthService>().SignInAsync();
        await TestEnvironment.Until(() => Get<IIdentityState>().IsSignedIn && Get<IIdentityState>().Sub is not null, "sign-in");
        // Signing in re-homes the profiles on the account, in the background.
        await TestEnvironment.Until(() => Get<IProfileService>().Active?.OwnerId == Get<IIdentityState>().Sub, "the account's profile");
    }

    public async ValueTask DisposeAsync()
    {
        await StopHostAsync();
        await Servers.DisposeAsync();
    }

    private async Task StartHostAsync()
    {
        Status = new Recorder<StatusEvent>(Get<IEventBus>());
        await Host.StartAsync();
    }

    private async Task StopHostAsync()
    {
        Status?.Dispose();
        await Host.StopAsync();
        Host.Dispose();
    }
}

internal static class Recordings
{
    /// <summary>The finished answers so far: their text and the cost their final event carried.</summary>
    public static List<(string Text, decimal Cost)> Answers(this Recorder<LlmTokenEvent> tokens)
    {
        var answers = new List<(string, decimal)>();
        var text = new StringBuilder();
        foreach (var token in tokens.All)
        {
            text.Append(token.Delta);
            if (!token.IsFinal) continue;
            answers.Add((text.ToString(), token.CostUsd));
            text.Clear();
        }
        return answers;
    }

    public static async Task<(string Text, decimal Cost)> WaitForAnswer(this Recorder<LlmTokenEvent> tokens, int count)
    {
        await TestEnvironment.Until(() => tokens.Answers().Count >= count, $"answer {count}");
        return tokens.Answers()[count - 1];
    }

    /// <summary>The profile store the program keeps under a data root.</summary>
    public static IProfileStore Store(string dataRoot) => new InterviewCopilot.Core.Profiles.JsonFileProfileStore(
        Microsoft.Extensions.Options.Options.Create(new InterviewCopilot.Core.Profiles.ProfileStoreOptions { RootDirectory = Path.Combine(dataRoot, "profiles") }),
        Microsoft.Extensions.Logging.Abstractions.NullLogger<InterviewCopilot.Core.Profiles.JsonFileProfileStore>.Instance);

    /// <summary>A profile as the program seeds one, under another id and name.</summary>
    public static Profile Profile(UserContext owner, string id, string name) =>
        InterviewCopilot.Core.Profiles.DefaultProfileSeed.Build(owner, DateTimeOffset.UtcNow) with { Id = id, Name = name };
}
