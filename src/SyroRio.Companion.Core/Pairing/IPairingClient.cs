/*
 * Seam for redeeming a pairing code and for refreshing tokens from a refresh token.
 */
namespace SyroRio.Companion.Core.Pairing;

public interface IPairingClient
{
    Task<DeviceCredential?> RedeemAsync(string code, CancellationToken cancellationToken = default);
    Task<TokenRefreshResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default);
}
