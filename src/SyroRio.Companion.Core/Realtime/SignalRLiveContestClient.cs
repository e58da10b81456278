using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SyroRio.Companion.Core.Contracts;
using SyroRio.Companion.Core.Pairing;

namespace SyroRio.Companion.Core.Realtime;

/// <summary>
/// The realtime hub over SignalR: reconnects on its own and renews the contest subscriptions after
/// each (re)connect.
/// </summary>
public sealed class SignalRLiveContestClient : ILiveContestClient
{
    private readonly HubConnection _connection;
    private readonly HashSet<string> _subscriptions = new();
    private readonly ILogger<SignalRLiveContestClient> _logger;

    public SignalRLiveContestClient(IOptions<CompanionOptions> options, ICredentialProvider credentials, ILogger<SignalRLiveContestClient> logger)
    {
        _logger = logger;
        var hub = new Uri(options.Value.ApiBaseAddress, "hubs/companion");
        _connection = new HubConnectionBuilder()
            .WithUrl(hub, o => o.AccessTokenProvider = async () => await credentials.GetAccessTokenAsync())
            .WithAutomaticReconnect()
            .Build();

        // Not awaited, so a handler that waits on the user never holds the connection.
        _connection.On<ServerAssignment>("ServerAssigned", assignment => { _ = DispatchAsync(assignment); });
        _connection.Reconnecting += _ =>
        {
            StatusChanged?.Invoke(CompanionStatus.Reconnecting);
            return Task.CompletedTask;
        };
        _connection.Reconnected += async _ =>
        {
            StatusChanged?.Invoke(CompanionStatus.Connected);
            await RenewSubscriptionsAsync(CancellationToken.None);
        };
        _connection.Closed += _ =>
        {
            StatusChanged?.Invoke(CompanionStatus.Disconnected);
            return Task.CompletedTask;
        };
    }

    public event Func<ServerAssignment, Task>? ServerAssigned;

    public event Action<CompanionStatus>? StatusChanged;

    /// <summary>Connects, or reconnects with the current token when already connected.</summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_connection.State != HubConnectionState.Disconnected)
        {
            await _connection.StopAsync(cancellationToken);
        }
        await _connection.StartAsync(cancellationToken);
        StatusChanged?.Invoke(CompanionStatus.Connected);
        await RenewSubscriptionsAsync(cancellationToken);
    }

    /// <summary>Remembered, so it is renewed after a reconnect; sent at once when connected.</summary>
    public async Task SubscribeAsync(string contestId, CancellationToken cancellationToken = default)
    {
        lock (_subscriptions)
        {
            _subscriptions.Add(contestId);
        }
        if (_connection.State == HubConnectionState.Connected)
        {
            await _connection.InvokeAsync("Subscribe", contestId, cancellationToken);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken = default) => _connection.StopAsync(cancellationToken);

    public ValueTask DisposeAsync() => _connection.DisposeAsync();

    private async Task RenewSubscriptionsAsync(CancellationToken cancellationToken)
    {
        string[] contests;
        lock (_subscriptions)
        {
            contests = _subscriptions.ToArray();
        }
        foreach (var contestId in contests)
        {
            await _connection.InvokeAsync("Subscribe", contestId, cancellationToken);
        }
    }

    private async Task DispatchAsync(ServerAssignment assignment)
    {
        try
        {
            if (ServerAssigned is { } handler)
            {
                await handler(assignment);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Handling server assignment {Key} failed.", assignment.DedupKey);
        }
    }
}
