/*
 * Kinds of launch warning: Steam missing, game not installed, or launch failed.
 */
namespace SyroRio.Companion.Core.Launch;

public enum LaunchWarningKind
{
    SteamNotFound,
    GameNotInstalled,
    LaunchFailed,
}
