/*
 * Tests CompanionService against the shared fakes. Each test builds the service over a fresh temp
 * credential folder and records its Warning and GameLaunching events in lists. Most tests start it
 * paired through StartPairedAsync. Assignments are pushed through the fake live client, and
 * because the fakes finish synchronously, awaiting Push returns only after confirmation, launch
 * and report have run. WaitUntil is the polling helper, also used by the tray tests, for effects
 * that finish in the background.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SyroRio.Companion.Core;
using SyroRio.Companion.Core.Contracts;
using SyroRio.Companion.Core.Hosting;
using SyroRio.Companion.Core.Launch;
using SyroRio.Companion.Core.Pairing;

namespace SyroRio.Companion.Tests;

public class CompanionServiceTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakePairing _pairing = new();
    private readonly FakeLive _live = new();
    /// <summary>
    /// The single active contest supplies the title "Spring Cup". The confirmation request and the
    /// launch info carry that title for assignments whose contest id is "cup".
    /// </summary>
    private readonly FakeContests _contests = new() { Contests = [new ActiveContest { Id = "cup", Title = "Spring Cup" }] };
    private readonly FakeConfirmation _confirmation = new();
    private readonly FakeLauncher _launcher = new();
    private readonly FakeReporter _reporter = new();
    private readonly MemoryPreferences _preferences = new();
    private readonly List<LaunchWarning> _warnings = new();
    private readonly List<LaunchInfo> _launches = new();
    internal readonly CompanionService Service;

    private static readonly ServerAssignment Assignment = new() { ContestId = "cup", MatchId = "m1", IpAddress = "10.0.0.5", GamePort = 27015 };

    public CompanionServiceTests()
    {
        Service = new CompanionService(_dir.Credentials(_pairing), _live, _contests, _confirmation, _launcher, _reporter, _preferences,
            NullLogger<CompanionService>.Instance);
        // These subscriptions fill the warning and launch lists that the assertions read.
        Service.Warning += _warnings.Add;
        Service.GameLaunching += _launches.Add;
    }

    /// <summary>
    /// Deleting the folder removes any credential written during the test.
    /// </summary>
    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// StartAsync only starts the background startup, and awaiting ExecuteTask waits for it, so
    /// PairAsync runs against a settled, unpaired service.
    /// </summary>
    private async Task StartPairedAsync()
    {
        await Service.StartAsync(CancellationToken.None);
        await Service.ExecuteTask!;
        _pairing.Redeemed = new DeviceCredential { Token = "opaque", RefreshToken = "r" };
        Assert.True(await Service.PairAsync("CODE"));
    }

    [Fact]
    public async Task Starts_unpaired_then_pairing_connects_and_subscribes_to_active_contests()
    {
        await Service.StartAsync(CancellationToken.None);
        await Service.ExecuteTask!;
        Assert.Equal(CompanionStatus.NotPaired, Service.Status);
        Assert.False(_live.Started);

        await StartPairedAsync();
        Assert.Equal(CompanionStatus.Connected, Service.Status);
        // Once paired, the service subscribes to each active contest id that discovery returns;
        // the fake returns one.
        Assert.Equal(["cup"], _live.Subscribed);
    }

    [Fact]
    public async Task Signing_out_stops_the_hub()
    {
        await StartPairedAsync();
        bool? paired = null;
        // Subscribed only after pairing, so the one recorded value comes from signing out.
        Service.PairingChanged += p => paired = p;
        await Service.SignOutAsync();

        // The status returns to NotPaired in the background, hence the polling.
        await WaitUntil(() => Service.Status == CompanionStatus.NotPaired);
        Assert.True(_live.Stopped);
        Assert.False(paired);
    }

    [Fact]
    public async Task A_confirmed_assignment_launches_reports_and_announces()
    {
        await StartPairedAsync();
        await _live.Push(Assignment);

        var asked = Assert.Single(_confirmation.Asked);
        Assert.Equal("Spring Cup", asked.ContestTitle);
        Assert.Equal([Assignment], _launcher.Launched);
        // The second tuple item is the automatic flag. It is false because the user was asked.
        Assert.Equal([(LaunchOutcome.Launched, false)], _reporter.Reports);
        var info = Assert.Single(_launches);
        Assert.Equal("Spring Cup", info.DisplayName);
        // The connect command is the assignment's host and port joined by a colon.
        Assert.Equal("connect 10.0.0.5:27015", info.ConnectCommand);
        Assert.Equal(CompanionStatus.Connected, Service.Status);
    }

    [Fact]
    public async Task A_declined_assignment_launches_nothing_and_the_same_one_again_is_ignored()
    {
        await StartPairedAsync();
        _confirmation.Answer = false;
        await _live.Push(Assignment);
        // The second push changes only the contest id and still gets no second confirmation. The
        // contest id is therefore not what makes an assignment count as new.
        await _live.Push(Assignment with { ContestId = "other" });

        Assert.Single(_confirmation.Asked);
        Assert.Empty(_launcher.Launched);
        Assert.Empty(_reporter.Reports);
    }

    [Fact]
    public async Task Skipping_confirmation_launches_unasked_and_reports_automatic()
    {
        await StartPairedAsync();
        // With the skip flag set, no question is asked and the report's automatic flag becomes
        // true.
        Service.SkipLaunchConfirmation = true;
        await _live.Push(Assignment);

        Assert.Empty(_confirmation.Asked);
        Assert.Equal([(LaunchOutcome.Launched, true)], _reporter.Reports);
    }

    [Theory]
    [InlineData(LaunchOutcome.SteamNotFound, LaunchWarningKind.SteamNotFound)]
    [InlineData(LaunchOutcome.GameNotInstalled, LaunchWarningKind.GameNotInstalled)]
    [InlineData(LaunchOutcome.Failed, LaunchWarningKind.LaunchFailed)]
    public async Task A_launch_that_cannot_go_ahead_warns_and_is_reported(LaunchOutcome outcome, LaunchWarningKind kind)
    {
        await StartPairedAsync();
        _launcher.Outcome = outcome;
        await _live.Push(Assignment);

        Assert.Equal(kind, Assert.Single(_warnings).Kind);
        Assert.Empty(_launches);
        Assert.Equal([(outcome, false)], _reporter.Reports);
    }

    [Fact]
    public async Task Relaunch_launches_the_last_assignment_again_unasked()
    {
        await StartPairedAsync();
        // With no assignment received yet, relaunch launches nothing.
        await Service.RelaunchLastAsync();
        Assert.Empty(_launcher.Launched);

        await _live.Push(Assignment);
        await Service.RelaunchLastAsync();
        // Relaunch reuses the pushed assignment without a second confirmation, yet still raises
        // GameLaunching.
        Assert.Equal([Assignment, Assignment], _launcher.Launched);
        Assert.Single(_confirmation.Asked);
        Assert.Equal(2, _launches.Count);
    }

    [Fact]
    public async Task Launching_shows_in_the_status_while_it_runs()
    {
        await StartPairedAsync();
        // During runs inside LaunchAsync, so these assertions see the service mid-launch. Once
        // Push returns, IsLaunching must be false again.
        _launcher.During = () =>
        {
            Assert.True(Service.IsLaunching);
            Assert.Equal(CompanionStatus.Launching, Service.Status);
            return Task.CompletedTask;
        };
        await _live.Push(Assignment);
        Assert.False(Service.IsLaunching);
    }

    [Fact]
    public async Task A_join_link_subscribes_to_its_contest()
    {
        await StartPairedAsync();
        Service.RequestJoin("summer");
        await WaitUntil(() => _live.Subscribed.Contains("summer"));
    }

    /// <summary>
    /// Polls every 10 ms for up to 200 rounds, about two seconds. It then checks once more, so a
    /// timeout fails as a plain assertion.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }
}
