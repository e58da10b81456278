namespace SyroRio.Companion.Core.Launch;

// Small value object, so a plain record can be used
public sealed record LaunchConfirmationResult {
    public required bool Confirmed { get; init; }
    public required LauncherKind Launcher { get; init; }

    /// <summary>
    /// Pairs the approval with the launcher it applies to, so callers never build a result whose
    /// flag and launcher disagree.
    /// </summary>
    public static LaunchConfirmationResult Confirm( LauncherKind launcher )
        => new() { Confirmed = true, Launcher = launcher };

    public static LaunchConfirmationResult Dismiss( LauncherKind launcher )
        => new() { Confirmed = false, Launcher = launcher };
}
