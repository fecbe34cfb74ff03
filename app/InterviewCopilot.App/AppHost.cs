/*
 * Builds the generic host for the console shell. Build adds any in-memory settings on top of the
 * default configuration sources. Compose then registers the services against that configuration,
 * and the host is built last. Compose reads the backend options and data root once, up front, so
 * the Relay-or-direct choice, the base URLs and the storage folders are fixed when the host is
 * composed. Hosted services are added in the order they start, so ShellStartup runs before the
 * profile, session-sync and orchestrator services.
 */
using InterviewCopilot.Core.Abstractions;
using InterviewCopilot.Core.Audio;
using InterviewCopilot.Core.Auth;
using InterviewCopilot.Core.Backend;
using InterviewCopilot.Core.Conversations;
using InterviewCopilot.Core.Events;
using InterviewCopilot.Core.Llm;
using InterviewCopilot.Core.Pipeline;
using InterviewCopilot.Core.Profiles;
using InterviewCopilot.Core.Screenshots;
using InterviewCopilot.Core.Secrets;
using InterviewCopilot.Core.Stt;
using InterviewCopilot.Core.Sync;
using InterviewCopilot.Core.Updates;
using InterviewCopilot.Shell;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace InterviewCopilot.App;

/// <summary>
/// What the desktop shell does at start: composes the core's classes and registers its hosted
/// services. Settings come from appsettings.json, environment variables, the command line and,
/// for tests, <c>settings</c>.
/// </summary>
public static class AppHost
{
    /// <summary>Folder that holds the profiles, conversations, sync state and secrets.</summary>
    public const string DataRootKey = "DataRoot";
    /// <summary>
    /// Configuration key for the Anthropic endpoint. An empty or missing value falls back to the
    /// public API host in Compose.
    /// </summary>
    public const string AnthropicBaseUrlKey = "Anthropic:BaseUrl";
    /// <summary>
    /// ShellStartup copies this key's value into the secret store under this same name.
    /// </summary>
    public const string AnthropicApiKeyKey = "Anthropic:ApiKey";
    /// <summary>
    /// Passed as-is to PngFileScreenCapture, so it is null when the key is unset.
    /// </summary>
    public const string ScreenPngKey = "Shell:ScreenPng";

    /// <summary>"Headless" (the default here) or "System", the platform's own browser.</summary>
    public const string BrowserKey = "Shell:Browser";

    /// <summary>The client for the backend's API: it carries the account's bearer token.</summary>
    private const string BackendApiClient = "backend-api";

    /// <summary>
    /// The in-memory settings are added after the default sources. For a key present in both, the
    /// value passed here wins, including over the command line.
    /// </summary>
    public static IHost Build(string[] args, IReadOnlyDictionary<string, string?>? settings = null)
    {
        // The content root is the executable's folder, so appsettings.json is found next to the
        // binary rather than in the working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (settings is not null) builder.Configuration.AddInMemoryCollection(settings);
        // Compose reads several values eagerly from this configuration. Sources added after this
        // call would not change the backend mode, base URLs or data root it captures.
        Compose(builder.Services, builder.Configuration);
        return builder.Build();
    }

    private static void Compose(IServiceCollection services, IConfiguration config)
    {
        var backendSection = config.GetSection(BackendOptions.SectionName);
        var backend = backendSection.Get<BackendOptions>() ?? new BackendOptions();
        var backendBase = new Uri(backend.BaseUrl.TrimEnd('/') + "/");
        // An empty DataRoot counts as unset. The fallback is an InterviewCopilot folder under the
        // user's local application data.
        var dataRoot = config[DataRootKey] is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "InterviewCopilot");
        // Binds the section for services that take IOptions<BackendOptions>. The local backend
        // copy above is what Compose itself branches on.
        services.Configure<BackendOptions>(backendSection);
        services.Configure<ProfileStoreOptions>(o => o.RootDirectory = Path.Combine(dataRoot, "profiles"));

        // The concrete bus is registered once and exposed through IEventBus by forwarding, so both
        // resolve to the same instance.
        services.AddSingleton<ChannelEventBus>();
        services.AddSingleton<IEventBus>(sp => sp.GetRequiredService<ChannelEventBus>());
        // One EchoGate instance is shared, so the levels the loopback capture reports reach the
        // same gate other services resolve.
        services.AddSingleton(new EchoGate(TimeProvider.System));
        services.AddSingleton<MicrophoneCaptureService>();
        services.AddSingleton<LoopbackCaptureService>();
        services.AddSingleton<ISecretProvider>(sp => new DpapiFileSecretProvider(
            Path.Combine(dataRoot, "secrets"), sp.GetRequiredService<ILogger<DpapiFileSecretProvider>>()));
        services.AddSingleton<IProfileStore, JsonFileProfileStore>();
        services.AddSingleton<ICvParser, CvParser>();
        services.AddSingleton<ISystemPromptBuilder, SystemPromptBuilder>();
        // ProfileService is registered as itself so the IProfileService alias and the
        // hosted-service registration below share one instance.
        services.AddSingleton<ProfileService>();
        services.AddSingleton<IProfileService>(sp => sp.GetRequiredService<ProfileService>());
        services.AddSingleton<IConversationLog>(sp => new JsonFileConversationLog(
            Path.Combine(dataRoot, "conversations"), sp.GetRequiredService<ILogger<JsonFileConversationLog>>()));
        // One JsonSyncStateStore serves both sync-state interfaces, so profile and session sync
        // state live in the same store under the sync folder.
        var syncState = new JsonSyncStateStore(Path.Combine(dataRoot, "sync"));
        services.AddSingleton<ISyncStateStore>(syncState);
        services.AddSingleton<ISessionSyncStateStore>(syncState);
        services.AddSingleton<ISyncStatus, InMemorySyncStatus>();
        services.AddSingleton<IImportLocalProfiles, LocalProfileImporter>();
        services.AddSingleton<IProfileSync, CloudProfileSync>();
        // Registered as itself for the same reason as ProfileService: the ISessionSync alias and
        // the hosted service resolve one instance.
        services.AddSingleton<CloudSessionSync>();
        services.AddSingleton<ISessionSync>(sp => sp.GetRequiredService<CloudSessionSync>());
        services.AddSingleton<ScreenshotQueue>();
        services.AddSingleton<IAppUpdateService, NullAppUpdateService>();
        services.AddSingleton<IScreenCaptureService>(new PngFileScreenCapture(config[ScreenPngKey]));
        // Only the word System, in any letter case, selects the platform browser. Any other value,
        // or none, gives the headless launcher.
        services.AddSingleton<IBrowserLauncher>(string.Equals(config[BrowserKey], "System", StringComparison.OrdinalIgnoreCase)
            ? new SystemBrowserLauncher()
            : new HeadlessBrowserLauncher());

        // The identity client must not carry the bearer handler: a refresh holds the auth
        // service's lock while it posts to connect/token, and the handler would wait on that lock.
        services.AddHttpClient(AuthService.HttpClientName, c => c.BaseAddress = backendBase);
        // Transient because the HTTP client factory creates a new handler instance for each
        // handler pipeline it builds.
        services.AddTransient<BearerTokenDelegatingHandler>();
        // The backend-API client uses the same base address as the identity client, plus the
        // bearer handler. ApiClient below creates it by name.
        services.AddHttpClient(BackendApiClient, c => c.BaseAddress = backendBase).AddHttpMessageHandler<BearerTokenDelegatingHandler>();
        // Each API client is a singleton holding the one HttpClient it was given when it was first
        // resolved.
        services.AddSingleton<ICloudProfileApi>(sp => new CloudProfileApiClient(ApiClient(sp), sp.GetRequiredService<ILogger<CloudProfileApiClient>>()));
        services.AddSingleton<ICloudSessionApi>(sp => new CloudSessionApiClient(ApiClient(sp), sp.GetRequiredService<ILogger<CloudSessionApiClient>>()));
        services.AddSingleton<ISttCredentialProvider>(sp => new BackendSttCredentialProvider(
            ApiClient(sp), sp.GetRequiredService<IOptions<BackendOptions>>(), sp.GetRequiredService<ILogger<BackendSttCredentialProvider>>()));
        services.AddSingleton<ISpeechToText, DeepgramSpeechToText>();

        // As with DataRoot, an empty value falls back to the public endpoint.
        var anthropicBase = new Uri(config[AnthropicBaseUrlKey] is { Length: > 0 } url ? url : "https://api.anthropic.com/");
        services.AddHttpClient<ClaudeLanguageModel>(c => c.BaseAddress = anthropicBase);
        // The chosen model is wrapped in FallbackLanguageModel with the event bus. In Relay mode,
        // requests go through the backend client with its bearer handler. Otherwise the typed
        // ClaudeLanguageModel calls the Anthropic base above directly.
        services.AddSingleton<ILanguageModel>(sp => new FallbackLanguageModel(
            backend.Mode == BackendMode.Relay
                ? new RelayLanguageModel(ApiClient(sp), sp.GetRequiredService<ILogger<RelayLanguageModel>>())
                : sp.GetRequiredService<ClaudeLanguageModel>(),
            sp.GetRequiredService<IEventBus>(),
            sp.GetRequiredService<ILogger<FallbackLanguageModel>>()));

        // In Relay mode, AuthService is registered as itself so the three interfaces below map to
        // one instance and share its sign-in state.
        if (backend.Mode == BackendMode.Relay)
        {
            services.AddSingleton<AuthService>();
            services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<AuthService>());
            services.AddSingleton<IIdentityState>(sp => sp.GetRequiredService<AuthService>());
            // The data-owner provider also receives whether sync is enabled in the backend
            // options.
            services.AddSingleton<IDataOwnerProvider>(sp => new IdentityDataOwnerProvider(sp.GetRequiredService<AuthService>(), backend.Sync.Enabled));
        }
        else
        {
            // Other modes use local auth, identity and owner implementations, with no sign-in
            // flow.
            services.AddSingleton<IAuthService, LocalAuthService>();
            services.AddSingleton<IIdentityState, LocalIdentityState>();
            services.AddSingleton<IDataOwnerProvider, LocalDataOwnerProvider>();
        }

        // Registered as itself because ConsoleShell resolves CopilotOrchestrator directly, and the
        // hosted-service registration must give back that same instance.
        services.AddSingleton<CopilotOrchestrator>();

        // Start order: the session restore and the API key first, so the profile bootstrap sees
        // the restored account; then profiles, session sync and the orchestrator.
        services.AddHostedService<ShellStartup>();
        // Resolves the existing singleton instead of letting AddHostedService construct a second
        // ProfileService.
        services.AddHostedService(sp => sp.GetRequiredService<ProfileService>());
        services.AddHostedService(sp => sp.GetRequiredService<CloudSessionSync>());
        services.AddHostedService(sp => sp.GetRequiredService<CopilotOrchestrator>());
        // The sign-in callback listener is added only in Relay mode, where IAuthService and
        // IIdentityState both resolve to AuthService.
        if (backend.Mode == BackendMode.Relay) services.AddHostedService<SignInCallbackListener>();
    }

    /// <summary>
    /// Creates the named backend client through the factory, so callers of ApiClient get the
    /// pipeline with the bearer handler.
    /// </summary>
    private static HttpClient ApiClient(IServiceProvider sp) =>
        sp.GetRequiredService<IHttpClientFactory>().CreateClient(BackendApiClient);
}
