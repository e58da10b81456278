namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// Opens a URI through the default handler.
/// </summary>
public interface IUriOpener
{
    /// <summary>
    /// Synchronous and returns nothing, so callers get no result of the open.
    /// </summary>
    void Open(string uri);
}
