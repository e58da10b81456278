namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// The companion's device identity, as issued by the pairing endpoint.
///
/// <para><see cref="Token"/> is the short-lived access JWT used as the bearer credential.
/// <see cref="RefreshToken"/> is the long-lived token the companion exchanges for a fresh JWT
/// when the access token nears expiry. A credential without a refresh token still works until its
/// access token expires, then re-pairing is required.</para>
/// </summary>
public sealed record DeviceCredential
{
    /// <summary>
    /// Being required, a stored JSON without Token fails to deserialize, and the store then reports
    /// unpaired.
    /// </summary>
    public required string Token { get; init; }

    public string? RefreshToken { get; init; }

    /// <summary>
    /// Stored JSON that carries this value overwrites the default.
    /// </summary>
    public DateTimeOffset ObtainedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
