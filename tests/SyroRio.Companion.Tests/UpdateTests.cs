/*
 * Checks that staged updates install themselves only when the restart gate reports no blocker. The
 * gate reads contest and launch state from a companion service built over fakes, using a fixed
 * clock. Each test runs the service's startup pass to completion. It then inspects the gate's
 * blocker or counts how often the applier invokes its apply callback.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SyroRio.Companion.Core.Contracts;
using SyroRio.Companion.Core.Hosting;
using SyroRio.Companion.Core.Pairing;
using SyroRio.Companion.Core.Updates;

namespace SyroRio.Companion.Tests;

public class UpdateTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakeContests _contests = new();
    private readonly FakeLauncher _launcher = new();
    private readonly FakeLive _live = new();
    /// <summary>
    /// A fixed clock makes contest times, which are computed relative to it, deterministic across
    /// runs.
    /// </summary>
    private readonly FixedTime _time = new(new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero));
    private readonly CompanionService _service;
    private readonly StagedUpdateApplier _applier;

    public UpdateTests()
    {
        // Waits on the save so the credential is stored before the service is constructed over the
        // same directory.
        _dir.Store().SaveAsync(new DeviceCredential { Token = "opaque" }).Wait();
        _service = new CompanionService(_dir.Credentials(new FakePairing()), _live, _contests, new FakeConfirmation(), _launcher, new FakeReporter(),
            new MemoryPreferences(), NullLogger<CompanionService>.Instance);
        _applier = new StagedUpdateApplier(new UpdateRestartGate(_service, _time), NullLogger<StagedUpdateApplier>.Instance);
    }

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Tuple i becomes contest "ci" starting StartsInMinutes from now and ending LastsMinutes
    /// later. Awaiting ExecuteTask waits until the background run has read them.
    /// </summary>
    private async Task StartWith(params (int StartsInMinutes, int LastsMinutes)[] contests)
    {
        _contests.Contests = contests.Select((c, i) => new ActiveContest
        {
            Id = $"c{i}", Title = "Cup",
            StartsAtUtc = _time.GetUtcNow().AddMinutes(c.StartsInMinutes),
            EndsAtUtc = _time.GetUtcNow().AddMinutes(c.StartsInMinutes + c.LastsMinutes),
        }).ToList();
        await _service.StartAsync(CancellationToken.None);
        await _service.ExecuteTask!;
    }

    /// <summary>
    /// With a 60-minute length, -10 spans from ten minutes ago to fifty ahead, so it is live. A
    /// start 20 minutes away is soon. A start 90 minutes away and one that ended an hour ago do not
    /// block.
    /// </summary>
    [Theory]
    [InlineData(-10, 60, UpdateRestartBlocker.ContestLive)]
    [InlineData(20, 60, UpdateRestartBlocker.ContestStartingSoon)]
    [InlineData(90, 60, UpdateRestartBlocker.None)]
    [InlineData(-120, 60, UpdateRestartBlocker.None)]
    public async Task The_gate_follows_the_contest_schedule(int startsIn, int lasts, UpdateRestartBlocker expected)
    {
        await StartWith((startsIn, lasts));
        var applied = 0;
        // The callback must run exactly once on success and never when blocked.
        Assert.Equal(expected == UpdateRestartBlocker.None, _applier.TryApplyAutomatically("2.0.0", () => applied++));
        Assert.Equal(expected == UpdateRestartBlocker.None ? 1 : 0, applied);
    }

    [Fact]
    public async Task Unknown_contests_block_until_a_read_succeeds()
    {
        var gate = new UpdateRestartGate(_service, _time);
        // Before the service has run, contests are unknown. A null list keeps them unknown after
        // it runs.
        Assert.Equal(UpdateRestartBlocker.ContestsUnknown, gate.Evaluate().Blocker);
        _contests.Contests = null;
        await _service.StartAsync(CancellationToken.None);
        await _service.ExecuteTask!;
        Assert.Equal(UpdateRestartBlocker.ContestsUnknown, gate.Evaluate().Blocker);
    }

    [Fact]
    public async Task A_running_launch_blocks_and_the_user_can_apply_anyway_but_only_once()
    {
        await StartWith();
        var applied = 0;
        _service.SkipLaunchConfirmation = true;
        // Runs while the launch triggered by the pushed assignment is in progress. Automatic apply
        // is refused there, but ApplyNow applies anyway.
        _launcher.During = () =>
        {
            Assert.Equal(UpdateRestartBlocker.LaunchInProgress, new UpdateRestartGate(_service, _time).Evaluate().Blocker);
            Assert.False(_applier.TryApplyAutomatically("2.0.0", () => applied++));
            _applier.ApplyNow("2.0.0", () => applied++);
            return Task.CompletedTask;
        };
        await _live.Push(new ServerAssignment { ContestId = "c", MatchId = "m", IpAddress = "10.0.0.5", GamePort = 27015 });

        Assert.True(_applier.HasApplied);
        // After one apply, later automatic attempts fail and the counter stays at 1.
        Assert.False(_applier.TryApplyAutomatically("2.0.0", () => applied++));
        Assert.Equal(1, applied);
    }
}
