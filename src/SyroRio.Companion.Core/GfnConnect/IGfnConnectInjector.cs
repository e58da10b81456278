namespace SyroRio.Companion.Core.GfnConnect;

/// <summary>
/// Hands a connect command to the GFN window that is already running, by typing it and pressing Enter.
/// Implemented per platform; platforms that cannot inject report <see cref="IsSupported"/> = false.
/// </summary>
public interface IGfnConnectInjector
{
    /// <summary>True on platforms where injection can work.</summary>
    bool IsSupported { get; }

    /// <summary>Type <paramref name="connectCommand"/> into the GFN window and press Enter.</summary>
    Task<GfnInjectResult> InjectAsync(string connectCommand, CancellationToken cancellationToken = default);
}

/// <summary>The outcome of an attempt to inject into a GFN window.</summary>
public enum GfnInjectResult
{
    /// <summary>Sent.</summary>
    Sent,
    /// <summary>No GFN window is running at all.</summary>
    WindowNotFound,
    /// <summary>The current platform cannot inject.</summary>
    NotSupported,
    /// <summary>A window was found but sending the keystrokes failed.</summary>
    Failed
}
