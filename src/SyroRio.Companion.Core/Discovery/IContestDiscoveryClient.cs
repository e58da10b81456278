using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Discovery;

/// <summary>
/// Discovers contests live right now.
/// </summary>
public interface IContestDiscoveryClient
{
    /// <summary>Returns actively advertised contests.</summary>
    Task<IReadOnlyList<ActiveContest>> GetActiveContestsAsync(CancellationToken cancellationToken = default);
}
