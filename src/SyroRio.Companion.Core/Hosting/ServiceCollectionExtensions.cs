using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SyroRio.Companion.Core.Discovery;
using SyroRio.Companion.Core.Launch;
using SyroRio.Companion.Core.Pairing;
using SyroRio.Companion.Core.Platform;
using SyroRio.Companion.Core.Preferences;
using SyroRio.Companion.Core.Realtime;
using SyroRio.Companion.Core.Steam;
using SyroRio.Companion.Core.Updates;

namespace SyroRio.Companion.Core.Hosting;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the core: options, credential, hub, launcher, update gate and the service itself.
    /// The fail-safe confirmation is added with TryAdd, so an app's own registration wins.
    /// </summary>
    public static IServiceCollection AddSyroRioCompanion(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<CompanionOptions>(configuration.GetSection(CompanionOptions.SectionName));
        services.TryAddSingleton(TimeProvider.System);

        services.AddSingleton<CompanionService>();
        services.AddHostedService(sp => sp.GetRequiredService<CompanionService>());
        services.AddSingleton<IUpdateRestartGate, UpdateRestartGate>();
        services.AddSingleton<StagedUpdateApplier>();

        services.AddSingleton<ISecretProtector>(_ =>
            OperatingSystem.IsWindows() ? new DpapiSecretProtector() : new PlainSecretProtector());
        services.AddSingleton<ITokenStore>(sp => new FileTokenStore(
            AppPaths.DataDirectory, sp.GetRequiredService<ISecretProtector>(), sp.GetRequiredService<ILogger<FileTokenStore>>()));
        services.AddSingleton<ICredentialProvider, CredentialProvider>();
        services.AddSingleton<IPreferencesStore>(_ => new JsonPreferencesStore(AppPaths.DataDirectory));
        services.AddSingleton<IUriSchemeRegistrar, UriSchemeRegistrar>();
        services.AddSingleton<IAutoStartManager, WindowsAutoStartManager>();
        services.AddSingleton<ILiveContestClient, SignalRLiveContestClient>();
        services.AddSingleton<ISteamEnvironment>(_ => new SteamEnvironment());
        services.AddSingleton<IUriOpener, ShellUriOpener>();
        services.AddSingleton<IGameLauncher, SteamGameLauncher>();
        services.TryAddSingleton<ILaunchConfirmation, UnattendedLaunchConfirmation>();

        // The pairing client must not carry AuthTokenHandler: refresh runs under the credential lock.
        services.AddTransient<AuthTokenHandler>();
        services.AddHttpClient<IPairingClient, PairingClient>(ConfigureApi);
        services.AddHttpClient<IContestDiscoveryClient, ContestDiscoveryClient>(ConfigureApi)
                .AddHttpMessageHandler<AuthTokenHandler>();
        services.AddHttpClient<ILaunchReporter, LaunchReporter>(ConfigureApi)
                .AddHttpMessageHandler<AuthTokenHandler>();
        return services;
    }

    private static void ConfigureApi(IServiceProvider services, HttpClient http) =>
        http.BaseAddress = services.GetRequiredService<IOptions<CompanionOptions>>().Value.ApiBaseAddress;
}
