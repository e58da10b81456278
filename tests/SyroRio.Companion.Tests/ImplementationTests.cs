/*
 * Tests the real Core implementations at their edges. The pairing client runs against a scripted
 * HttpMessageHandler, and the Steam launcher against small Steam and URI-opener classes.
 * SteamEnvironment and JsonPreferencesStore run against temp folders, and the service registration
 * against in-memory configuration. Each edge is a nested class whose constructor arguments fix its
 * answers, so no network or real Steam install is touched.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SyroRio.Companion.Core.Contracts;
using SyroRio.Companion.Core.Hosting;
using SyroRio.Companion.Core.Launch;
using SyroRio.Companion.Core.Pairing;
using SyroRio.Companion.Core.Preferences;
using SyroRio.Companion.Core.Steam;
using SyroRio.Companion.Core.Updates;

namespace SyroRio.Companion.Tests;

public class ImplementationTests
{
    /// <summary>
    /// Answers every request with one status and body, and records the request path. Status 0
    /// throws HttpRequestException instead, like a connection that never got a response.
    /// </summary>
    private sealed class Answer(HttpStatusCode status, string body = "") : HttpMessageHandler
    {
        public string? Path;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Path = request.RequestUri!.AbsolutePath;
            return status == 0
                ? throw new HttpRequestException("refused")
                : Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    /// <summary>
    /// The base address resolves the client's relative request paths. Every request is answered by
    /// the handler inside the process.
    /// </summary>
    private static PairingClient Client(Answer answer) =>
        new(new HttpClient(answer) { BaseAddress = new Uri("http://127.0.0.1:5080/") }, NullLogger<PairingClient>.Instance);

    [Fact]
    public async Task Pairing_client_redeems_a_code_and_a_refused_code_gives_null()
    {
        var accepted = new Answer(HttpStatusCode.OK, """{"token":"t","refreshToken":"r"}""");
        var credential = await Client(accepted).RedeemAsync("CODE");
        Assert.Equal(("t", "r"), (credential!.Token, credential.RefreshToken));
        Assert.Equal("/api/companion/pair/redeem", accepted.Path);
        // A 404 on redeem gives null rather than an exception.
        Assert.Null(await Client(new Answer(HttpStatusCode.NotFound)).RedeemAsync("USED"));
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, TokenRefreshStatus.Success)]
    [InlineData(HttpStatusCode.Unauthorized, TokenRefreshStatus.Expired)]
    [InlineData(HttpStatusCode.BadGateway, TokenRefreshStatus.Failed)]
    [InlineData((HttpStatusCode)0, TokenRefreshStatus.Failed)]
    public async Task Pairing_client_maps_refresh_answers(HttpStatusCode status, TokenRefreshStatus expected)
    {
        var result = await Client(new Answer(status, """{"token":"t2","refreshToken":"r2"}""")).RefreshAsync("r");
        Assert.Equal(expected, result.Status);
        Assert.Equal(expected == TokenRefreshStatus.Success, result.Credential?.Token == "t2");
    }

    private sealed class Steam(bool installed, bool? game) : ISteamEnvironment
    {
        public bool IsSteamInstalled() => installed;
        /// <summary>
        /// Gives the configured answer only for app 730 and false for any other id. A null answer,
        /// as the third row shows, still lets the launch go ahead.
        /// </summary>
        public bool? IsAppInstalled(int appId) => appId == 730 ? game : false;
    }

    private sealed class Opener(bool fails) : IUriOpener
    {
        public readonly List<string> Opened = new();

        public void Open(string uri)
        {
            if (fails) throw new InvalidOperationException("no handler");
            Opened.Add(uri);
        }
    }

    /// <summary>
    /// Rows: missing Steam wins over an installed game, a missing game blocks the launch, an
    /// unknown game still launches, and an opener that throws gives Failed with nothing opened.
    /// </summary>
    [Theory]
    [InlineData(false, true, false, LaunchOutcome.SteamNotFound)]
    [InlineData(true, false, false, LaunchOutcome.GameNotInstalled)]
    [InlineData(true, null, false, LaunchOutcome.Launched)]
    [InlineData(true, true, true, LaunchOutcome.Failed)]
    public async Task Steam_launcher_checks_steam_then_the_game_then_opens_the_link(bool steam, bool? game, bool openerFails, LaunchOutcome expected)
    {
        var opener = new Opener(openerFails);
        var launcher = new SteamGameLauncher(new Steam(steam, game), opener, NullLogger<SteamGameLauncher>.Instance);
        var outcome = await launcher.LaunchAsync(new ServerAssignment { ContestId = "c", MatchId = "m", IpAddress = "1.2.3.4", GamePort = 27015 });

        Assert.Equal(expected, outcome);
        // A successful launch opens exactly one URI that runs app 730 with a connect argument of
        // host and port, with the space encoded as %20.
        Assert.Equal(expected == LaunchOutcome.Launched ? ["steam://run/730//+connect%201.2.3.4:27015"] : [], opener.Opened);
    }

    [Fact]
    public void Steam_environment_finds_an_app_in_any_listed_library()
    {
        using var dir = new TempDir();
        var root = Directory.CreateDirectory(Path.Combine(dir.Path, "Steam")).FullName;
        // A root folder that simply exists counts as Steam installed. Without a library list, the
        // app's presence is unknown (null).
        var environment = new SteamEnvironment(root);
        Assert.True(environment.IsSteamInstalled());
        Assert.Null(environment.IsAppInstalled(730));

        var second = Path.Combine(dir.Path, "Games");
        Directory.CreateDirectory(Path.Combine(root, "steamapps"));
        Directory.CreateDirectory(Path.Combine(second, "steamapps"));
        File.WriteAllText(Path.Combine(second, "steamapps", "appmanifest_730.acf"), "\"AppState\" { }");
        // The library list names the root and the second folder, but the manifest exists only in
        // the second, so finding the app shows every listed library is searched.
        File.WriteAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{root}\"\n\t}}\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{second}\"\n\t}}\n}}\n");

        Assert.True(environment.IsAppInstalled(730));
        // Once the libraries are readable, a missing manifest gives false rather than null.
        Assert.False(environment.IsAppInstalled(440));
        Assert.False(new SteamEnvironment(Path.Combine(dir.Path, "missing")).IsSteamInstalled());
    }

    [Fact]
    public void Preferences_are_kept_across_instances()
    {
        using var dir = new TempDir();
        Assert.False(new JsonPreferencesStore(dir.Path).SkipLaunchConfirmation);
        // The setter saves at once: a third, separate instance over the folder reads the value
        // back.
        new JsonPreferencesStore(dir.Path).SkipLaunchConfirmation = true;
        Assert.True(new JsonPreferencesStore(dir.Path).SkipLaunchConfirmation);
    }

    [Fact]
    public async Task The_registration_resolves_the_service_and_the_update_path()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Companion:ApiBaseUrl"] = "http://127.0.0.1:5080" })
            .Build();
        // ValidateOnBuild makes the build fail if any registered service cannot be constructed.
        // Only the API base URL is configured.
        await using var services = new ServiceCollection().AddLogging().AddSyroRioCompanion(configuration)
            .BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });

        // The core registration alone resolves ILaunchConfirmation to
        // UnattendedLaunchConfirmation.
        Assert.IsType<UnattendedLaunchConfirmation>(services.GetRequiredService<ILaunchConfirmation>());
        Assert.NotNull(services.GetRequiredService<StagedUpdateApplier>());
        // The only hosted service is the same instance as the CompanionService singleton.
        Assert.Same(services.GetRequiredService<CompanionService>(),
            services.GetServices<Microsoft.Extensions.Hosting.IHostedService>().Single());
    }
}
