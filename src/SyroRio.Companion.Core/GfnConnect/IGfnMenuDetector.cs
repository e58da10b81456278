namespace SyroRio.Companion.Core.GfnConnect;

/// <summary>
/// Watches the GFN window for the moment CS2's <b>main menu</b> appears — the cue that the launch is over and it is safe
/// to inject the connect command. Implemented per platform.
/// </summary>
public interface IGfnMenuDetector : IDisposable
{
    /// <summary>True on platforms where detection is implemented.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Raised on the detector's background thread the moment the menu is seen. Fires at most once per
    /// <see cref="Start"/>; polling stops once it has fired.
    /// </summary>
    event Action? MenuDetected;

    /// <summary>Begin watching on a background thread, which first loads the OCR model. A no-op if already running.</summary>
    void Start();

    /// <summary>Stop watching. Safe to call repeatedly and from any state.</summary>
    void Stop();
}
