namespace SyroRio.Companion.Core.Pairing;

/// <summary>
/// The answer to a refresh: the new credential on Success, none otherwise.
/// </summary>
public sealed record TokenRefreshResult(TokenRefreshStatus Status, DeviceCredential? Credential = null);
