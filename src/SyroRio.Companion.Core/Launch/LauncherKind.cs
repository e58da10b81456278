namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// Steam vs. GeForce NOW.
/// </summary>
public enum LauncherKind
{
    /// <summary>Steam + CS2.</summary>
    Steam,

    /// <summary>NVIDIA GeForceNow.</summary>
    GeForceNow
}
