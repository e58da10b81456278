using SyroRio.Companion.Core.Hosting;

namespace SyroRio.Companion.Core.Updates;

/// <summary>
/// Blocks an update restart while a launch runs, while the contests are unknown, and while a
/// contest is live or about to start.
/// </summary>
public sealed class UpdateRestartGate : IUpdateRestartGate
{
    /// <summary>A contest that starts within this window counts as starting soon.</summary>
    public static readonly TimeSpan StartingSoonWindow = TimeSpan.FromMinutes(30);

    private readonly CompanionService _companion;
    private readonly TimeProvider _time;

    public UpdateRestartGate(CompanionService companion, TimeProvider time)
    {
        _companion = companion;
        _time = time;
    }

    public UpdateRestartDecision Evaluate()
    {
        if (_companion.IsLaunching)
        {
            return new UpdateRestartDecision(UpdateRestartBlocker.LaunchInProgress);
        }

        var contests = _companion.ActiveContests;
        if (contests is null)
        {
            return new UpdateRestartDecision(UpdateRestartBlocker.ContestsUnknown);
        }

        var now = _time.GetUtcNow();
        if (contests.Any(c => c.StartsAtUtc <= now && now < c.EndsAtUtc))
        {
            return new UpdateRestartDecision(UpdateRestartBlocker.ContestLive);
        }

        if (contests.Any(c => now < c.StartsAtUtc && c.StartsAtUtc <= now + StartingSoonWindow))
        {
            return new UpdateRestartDecision(UpdateRestartBlocker.ContestStartingSoon);
        }

        return new UpdateRestartDecision(UpdateRestartBlocker.None);
    }
}
