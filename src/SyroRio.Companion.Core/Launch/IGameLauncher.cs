/*
 * Seam that launches the game for a server assignment and returns its outcome.
 */
using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Launch;

public interface IGameLauncher
{
    Task<LaunchOutcome> LaunchAsync(ServerAssignment assignment, CancellationToken cancellationToken = default);
}
