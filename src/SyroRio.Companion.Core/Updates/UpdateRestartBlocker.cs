/*
 * Reasons an update restart is held back; None is the zero default.
 */
namespace SyroRio.Companion.Core.Updates;

public enum UpdateRestartBlocker
{
    None,
    ContestLive,
    ContestStartingSoon,
    LaunchInProgress,
    ContestsUnknown,
}
