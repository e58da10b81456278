using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// A launch that went ahead, as the tray shows it.
/// </summary>
public sealed record LaunchInfo
{
    public required string DisplayName { get; init; }

    public required ServerAssignment Assignment { get; init; }

    /// <summary>The console command that joins the same server by hand.</summary>
    public string ConnectCommand => $"connect {Assignment.IpAddress}:{Assignment.GamePort}";
}

/// <summary>
/// A launch that could not go ahead, with the text the tray's status line shows.
/// </summary>
public sealed record LaunchWarning(LaunchWarningKind Kind, string Message);
