namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// In-memory credential lifecycle. All writes MUST flow through <see cref="PairWithCodeAsync"/>,
/// <see cref="SignOutAsync"/>, or internal refresh — reads are the only safe external access.
/// </summary>
public interface ICredentialProvider
{
    /// <summary>
    /// Read-only here: pairing state changes only through PairWithCodeAsync, SignOutAsync or
    /// internal refresh, and PairingChanged reports each change with the new value, so subscribers
    /// need not poll this property.
    /// </summary>
    bool IsPaired { get; }

    /// <summary>Fires after every credential-state change; <c>true</c> means now paired.</summary>
    event Action<bool> PairingChanged;

    /// <summary>Loads any persisted credential and attempts a token refresh if expiring.</summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The current access token for API calls.
    /// Must be called before every API request — tokens may have been refreshed since
    /// the last call.
    /// </summary>
    Task<string?> GetAccessTokenAsync();

    /// <summary>Redeems a pairing code; on success persists the credential and raises <see cref="PairingChanged"/>(true).</summary>
    Task<bool> PairWithCodeAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>Clears the credential, raises <see cref="PairingChanged"/>(false).</summary>
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
