/*
 * Result of a token refresh: success, an expired token, or another failure.
 */
namespace SyroRio.Companion.Core.Pairing;

public enum TokenRefreshStatus
{
    Success,
    Expired,
    Failed,
}
