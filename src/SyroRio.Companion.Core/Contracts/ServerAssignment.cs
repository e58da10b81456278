namespace SyroRio.Companion.Core.Contracts;

/// <summary>
/// The dedicated server a user has been verified to qualify for, as pushed over the
/// realtime hub (<c>ServerAssigned</c>).
/// </summary>
public sealed record ServerAssignment
{
    public required string ContestId { get; init; }

    public required string MatchId { get; init; }

    public required string IpAddress { get; init; }

    /// <summary>
    /// Not required, so an assignment built without a port carries 0, and that 0 still enters
    /// DedupKey.
    /// </summary>
    public int GamePort { get; init; }

    /// <summary>
    /// Built from <c>MatchId</c> + the endpoint: ONLY those three, deliberately excluding
    /// <c>ContestId</c>, so the same match offered again under a new contest still dedupes.
    /// </summary>
    public string DedupKey => $"{MatchId}|{IpAddress}:{GamePort}";
}
