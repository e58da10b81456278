/*
 * Keeps one device credential in memory, loads and saves it through ITokenStore, and gets or
 * renews it through IPairingClient. InitializeAsync loads the stored credential at startup. After
 * that, GetAccessTokenAsync returns the access token, first refreshing it when it is within 60
 * seconds of expiry, or clearing it when it has expired with no refresh token. Pairing, sign-out
 * and this renewal step all change the credential under one SemaphoreSlim and raise PairingChanged
 * with the new paired state.
 */
using Microsoft.Extensions.Logging;

namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// Owns the in-memory device credential and its persistence.
/// </summary>
public sealed class CredentialProvider : ICredentialProvider
{
    private readonly ITokenStore _store;
    private readonly IPairingClient _pairing;
    private readonly ILogger<CredentialProvider> _logger;
    private DeviceCredential? _credential;
    /// <summary>
    /// Guards each change to _credential and the store call that goes with it. It is not reentrant,
    /// so code holding it must not call a method that waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public CredentialProvider(ITokenStore store, IPairingClient pairing, ILogger<CredentialProvider> logger)
    {
        _store = store;
        _pairing = pairing;
        _logger = logger;
    }

    public bool IsPaired => _credential is not null;

    public event Action<bool>? PairingChanged;

    /// <summary>
    /// Reads the store without the lock, so it is meant to run before other callers use the
    /// provider. PairingChanged fires once here with the resulting state, which can be false after
    /// the renewal step cleared the credential.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        _credential = await _store.LoadAsync(cancellationToken);
        if (_credential is not null && NeedsAttention(_credential))
        {
            // Stored token is near expiry or already past it — settle it before use.
            await ReconcileAsync(cancellationToken);
        }
        if (_credential is not null)
        {
            _logger.LogInformation("Loaded stored device credential (paired).");
        }
        PairingChanged?.Invoke(IsPaired);
    }

    public async Task<string?> GetAccessTokenAsync()
    {
        // Works on a local snapshot, then reads the field again after renewal. The caller gets the
        // renewed token, the unchanged token after a transient failure, or null after sign-out.
        var credential = _credential;
        if (credential is null)
        {
            return null;
        }
        if (NeedsAttention(credential))
        {
            await ReconcileAsync(CancellationToken.None);
        }
        return _credential?.Token;
    }

    public async Task<bool> PairWithCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // Waiting for the lock happens outside the try, so cancellation before the lock is
        // acquired throws instead of returning false.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var credential = await _pairing.RedeemAsync(code, cancellationToken);
            if (credential is null)
            {
                return false;
            }

            // Saving before assigning means a failed write leaves the in-memory credential
            // unchanged. That exception, like one from RedeemAsync, becomes a logged false.
            await _store.SaveAsync(credential, cancellationToken);
            _credential = credential;
            _logger.LogInformation("Device paired and credential stored.");
            PairingChanged?.Invoke(true);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pairing failed while storing the credential.");
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            await _store.ClearAsync(cancellationToken);
            _credential = null;
            _logger.LogInformation("Device signed out; credential cleared.");
            PairingChanged?.Invoke(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    // Refresh once the access token is within this window of expiry.
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(60);

    /// <summary>
    /// True when a refresh is due, or when there is no refresh token and the access token has
    /// expired. If the JWT expiry cannot be read, both checks are false and the token is used as it
    /// is.
    /// </summary>
    private static bool NeedsAttention(DeviceCredential credential) =>
        ShouldRefresh(credential) || (credential.RefreshToken is null && IsExpired(credential));

    private static bool ShouldRefresh(DeviceCredential credential)
    {
        if (string.IsNullOrEmpty(credential.RefreshToken)) return false;
        if (!JwtExpiry.TryGetExpiry(credential.Token, out var expiry)) return false;
        // With an expiry of 12:00:00 UTC and the 60-second skew, refresh starts at 11:59:00 or
        // later.
        return DateTimeOffset.UtcNow >= expiry - RefreshSkew;
    }

    private static bool IsExpired(DeviceCredential credential) =>
        JwtExpiry.TryGetExpiry(credential.Token, out var expiry) && DateTimeOffset.UtcNow >= expiry;

    private async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var credential = _credential;
            // Checked again under the lock because several callers can see the same stale token
            // and queue here. Only the first one does the work.
            if (credential is null || !NeedsAttention(credential))
            {
                return; // another thread already handled it
            }

            if (ShouldRefresh(credential))
            {
                // ShouldRefresh has already shown the refresh token is non-empty.
                var result = await _pairing.RefreshAsync(credential.RefreshToken!, cancellationToken);
                switch (result.Status)
                {
                    case TokenRefreshStatus.Success when result.Credential is not null:
                        await _store.SaveAsync(result.Credential, cancellationToken);
                        _credential = result.Credential;
                        _logger.LogInformation("Refreshed device access token.");
                        return;
                    case TokenRefreshStatus.Expired:
                        await ClearAndSignalAsync(cancellationToken, "Refresh token rejected; device signed out — re-pairing required.");
                        return;
                    // Also reached when Success carries no credential, which is then handled like
                    // a transient failure.
                    default:
                        // Transient: keep the stored token; the next call retries.
                        _logger.LogDebug("Token refresh failed transiently; will retry.");
                        return;
                }
            }

            // Access token expired and there is no refresh token to use.
            await ClearAndSignalAsync(cancellationToken, "Stored credential expired with no refresh token; device signed out — re-pairing required.");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>The lock must already be held.</summary>
    private async Task ClearAndSignalAsync(CancellationToken cancellationToken, string reason)
    {
        await _store.ClearAsync(cancellationToken);
        _credential = null;
        _logger.LogWarning("{Reason}", reason);
        PairingChanged?.Invoke(false);
    }
}
