using System.Net.Http.Json;
using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Discovery;

/// <summary>
/// Reads the active contests from the API.
/// </summary>
public sealed class ContestDiscoveryClient : IContestDiscoveryClient
{
    private readonly HttpClient _http;

    public ContestDiscoveryClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<IReadOnlyList<ActiveContest>> GetActiveContestsAsync(CancellationToken cancellationToken = default) =>
        await _http.GetFromJsonAsync<List<ActiveContest>>("api/companion/contests/active", cancellationToken) ?? [];
}
