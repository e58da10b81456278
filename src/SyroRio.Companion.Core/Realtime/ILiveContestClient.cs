using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Realtime;

/// <summary>
/// Realtime hub connection for live contest updates and server assignments.
/// </summary>
public interface ILiveContestClient : IAsyncDisposable
{
    /// <summary>
    /// Raised with a fresh assignment offer.
    /// </summary>
    event Func<ServerAssignment, Task> ServerAssigned;

    /// <summary>
    /// Plain Action, unlike ServerAssigned, so handlers run synchronously and cannot be awaited.
    /// </summary>
    event Action<CompanionStatus> StatusChanged;

    Task StartAsync(CancellationToken cancellationToken = default);

    Task SubscribeAsync(string contestId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Separate from the DisposeAsync inherited from IAsyncDisposable.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);
}
