namespace SyroRio.Companion.Core.Platform;

/// <summary>
/// Registers the companion's URI protocol handler.
/// </summary>
public interface IUriSchemeRegistrar
{
    /// <summary>
    /// Returns void, so registration gives callers no success result.
    /// </summary>
    void Register();
}
