namespace SyroRio.Companion.Core.Steam;

/// <summary>
/// Treat a null from IsAppInstalled apart from false; only false shows the app missing.
/// </summary>
public interface ISteamEnvironment
{
    /// <summary>Whether the local Steam client can be found at all.</summary>
    bool IsSteamInstalled();

    /// <summary>
    /// Whether the user's Steam library already has this app installed. <c>null</c> when
    /// this can't be determined.
    /// </summary>
    bool? IsAppInstalled(int appId);
}
