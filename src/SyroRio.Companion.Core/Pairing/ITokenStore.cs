namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// Persists the pairing credential across process restarts.
/// </summary>
public interface ITokenStore
{
    /// <summary>Returns <c>null</c> when no credential has been persisted.</summary>
    Task<DeviceCredential?> LoadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Write only through ICredentialProvider, otherwise PairingChanged never fires.
    /// </summary>
    Task SaveAsync(DeviceCredential credential, CancellationToken cancellationToken = default);

    /// <summary>
    /// Afterwards LoadAsync returns null again.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
