namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// How one launch attempt ended; every value but Launched maps to a <see cref="LaunchWarningKind"/>.
/// </summary>
public enum LaunchOutcome
{
    Launched,
    SteamNotFound,
    GameNotInstalled,
    Failed,
}
