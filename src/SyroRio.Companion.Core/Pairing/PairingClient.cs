using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// Pairing over HTTP at the API base address. Its HttpClient carries no AuthTokenHandler:
/// CredentialProvider refreshes while holding its lock, and the handler would wait on it again.
/// </summary>
public sealed class PairingClient : IPairingClient
{
    private readonly HttpClient _http;
    private readonly ILogger<PairingClient> _logger;

    public PairingClient(HttpClient http, ILogger<PairingClient> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>Null when the code is refused (unknown or already used).</summary>
    public async Task<DeviceCredential?> RedeemAsync(string code, CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/companion/pair/redeem", new { code }, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Pairing code refused ({Status}).", (int)response.StatusCode);
            return null;
        }
        return await response.Content.ReadFromJsonAsync<DeviceCredential>(cancellationToken);
    }

    public async Task<TokenRefreshResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync("api/companion/token/refresh", new { refreshToken }, cancellationToken);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return new TokenRefreshResult(TokenRefreshStatus.Expired);
            }
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Token refresh failed ({Status}).", (int)response.StatusCode);
                return new TokenRefreshResult(TokenRefreshStatus.Failed);
            }
            var credential = await response.Content.ReadFromJsonAsync<DeviceCredential>(cancellationToken);
            return new TokenRefreshResult(TokenRefreshStatus.Success, credential);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "Token refresh failed.");
            return new TokenRefreshResult(TokenRefreshStatus.Failed);
        }
    }
}
