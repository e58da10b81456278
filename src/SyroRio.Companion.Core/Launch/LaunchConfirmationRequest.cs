using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// What the confirmation prompt shows: the assigned server and, when known, the contest's title.
/// </summary>
public sealed record LaunchConfirmationRequest
{
    public required ServerAssignment Assignment { get; init; }

    public string? ContestTitle { get; init; }
}
