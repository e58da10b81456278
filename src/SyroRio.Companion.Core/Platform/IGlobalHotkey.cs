namespace SyroRio.Companion.Core.Platform;

/// <summary>
/// A system-global keyboard shortcut that works even when another window (such as CS2) has focus, where only an
/// OS-level hook can observe it.
/// </summary>
public interface IGlobalHotkey : IDisposable
{
    /// <summary>True on platforms/OSes where a working implementation is wired up.</summary>
    bool IsSupported { get; }

    /// <summary>Human-readable name of the shortcut.</summary>
    string DisplayName { get; }

    /// <summary>Fires once per activation of the shortcut.</summary>
    event Action? Pressed;

    /// <summary>
    /// Start listening. Arms only when <see cref="IsSupported"/> is true; on an unsupported platform this is a no-op,
    /// so callers can invoke it unconditionally.
    /// </summary>
    void Arm();

    /// <summary>Stop listening. Safe to call repeatedly or before anything was armed.</summary>
    void Disarm();
}
