using System.Net.Http.Json;
using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// Reports each launch attempt to the API.
/// </summary>
public sealed class LaunchReporter : ILaunchReporter
{
    private readonly HttpClient _http;

    public LaunchReporter(HttpClient http)
    {
        _http = http;
    }

    public async Task ReportAsync(ServerAssignment assignment, LaunchOutcome outcome, bool automatic)
    {
        using var response = await _http.PostAsJsonAsync("api/companion/launches", new
        {
            assignment.ContestId,
            assignment.MatchId,
            assignment.IpAddress,
            assignment.GamePort,
            Outcome = outcome.ToString(),
            Automatic = automatic,
        });
        response.EnsureSuccessStatusCode();
    }
}
