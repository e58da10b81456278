using Microsoft.Extensions.Logging;
using SyroRio.Companion.Core.Contracts;
using SyroRio.Companion.Core.Steam;

namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// Has Steam start CS2 connected to the assigned server.
/// </summary>
public sealed class SteamGameLauncher : IGameLauncher
{
    public const int CounterStrike2AppId = 730;

    private readonly ISteamEnvironment _steam;
    private readonly IUriOpener _opener;
    private readonly ILogger<SteamGameLauncher> _logger;

    public SteamGameLauncher(ISteamEnvironment steam, IUriOpener opener, ILogger<SteamGameLauncher> logger)
    {
        _steam = steam;
        _opener = opener;
        _logger = logger;
    }

    private static string LaunchUri(ServerAssignment assignment) =>
        $"steam://run/{CounterStrike2AppId}//+connect%20{assignment.IpAddress}:{assignment.GamePort}";

    public Task<LaunchOutcome> LaunchAsync(ServerAssignment assignment, CancellationToken cancellationToken = default)
    {
        if (!_steam.IsSteamInstalled())
        {
            return Task.FromResult(LaunchOutcome.SteamNotFound);
        }
        // Only a known-missing game stops here; an unknown answer goes on to Steam.
        if (_steam.IsAppInstalled(CounterStrike2AppId) == false)
        {
            return Task.FromResult(LaunchOutcome.GameNotInstalled);
        }

        try
        {
            _opener.Open(LaunchUri(assignment));
            return Task.FromResult(LaunchOutcome.Launched);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Opening the Steam link failed.");
            return Task.FromResult(LaunchOutcome.Failed);
        }
    }
}
