namespace SyroRio.Companion.Core.Platform;

/// <summary>
/// Manages the "start with Windows" autostart entry.
/// </summary>
public interface IAutoStartManager
{
    /// <summary>
    /// Gate Enable and Disable on this; the entry is a Windows autostart.
    /// </summary>
    bool IsSupported { get; }

    bool IsEnabled();

    void Enable();

    void Disable();
}
