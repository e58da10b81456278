namespace SyroRio.Companion.Core;

/// <summary>
/// High-level state shown in the tray tooltip and used to gate pairing/assignment handling.
/// </summary>
public enum CompanionStatus
{
    /// <summary>
    /// NotPaired comes first, so it is the enum's zero default.
    /// </summary>
    NotPaired,
    Connecting,
    Connected,
    Reconnecting,
    Disconnected,
    Launching,
    Error,
}
