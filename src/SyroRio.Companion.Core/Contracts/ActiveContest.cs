namespace SyroRio.Companion.Core.Contracts;

/// <summary>
/// A contest the website advertises as live or upcoming, with its schedule in UTC.
/// </summary>
public sealed record ActiveContest
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public DateTimeOffset StartsAtUtc { get; init; }

    public DateTimeOffset EndsAtUtc { get; init; }
}
