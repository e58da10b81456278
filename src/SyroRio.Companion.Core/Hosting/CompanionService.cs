using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SyroRio.Companion.Core.Contracts;
using SyroRio.Companion.Core.Discovery;
using SyroRio.Companion.Core.Launch;
using SyroRio.Companion.Core.Pairing;
using SyroRio.Companion.Core.Preferences;
using SyroRio.Companion.Core.Realtime;

namespace SyroRio.Companion.Core.Hosting;

/// <summary>
/// Ties pairing, the realtime hub and launching together. A singleton that also runs as a hosted
/// service: starting it loads the credential and, when paired, connects.
/// </summary>
public sealed class CompanionService : BackgroundService
{
    private readonly ICredentialProvider _credentials;
    private readonly ILiveContestClient _live;
    private readonly IContestDiscoveryClient _contests;
    private readonly ILaunchConfirmation _confirmation;
    private readonly IGameLauncher _launcher;
    private readonly ILaunchReporter _reporter;
    private readonly IPreferencesStore _preferences;
    private readonly ILogger<CompanionService> _logger;
    private readonly HashSet<string> _handled = new();
    private CompanionStatus _liveStatus = CompanionStatus.Connecting;
    private ServerAssignment? _lastAssignment;
    private int _launching;

    public CompanionService(
        ICredentialProvider credentials,
        ILiveContestClient live,
        IContestDiscoveryClient contests,
        ILaunchConfirmation confirmation,
        IGameLauncher launcher,
        ILaunchReporter reporter,
        IPreferencesStore preferences,
        ILogger<CompanionService> logger)
    {
        _credentials = credentials;
        _live = live;
        _contests = contests;
        _confirmation = confirmation;
        _launcher = launcher;
        _reporter = reporter;
        _preferences = preferences;
        _logger = logger;
    }

    public CompanionStatus Status { get; private set; } = CompanionStatus.NotPaired;

    public bool IsPaired => _credentials.IsPaired;

    public bool SkipLaunchConfirmation
    {
        get => _preferences.SkipLaunchConfirmation;
        set => _preferences.SkipLaunchConfirmation = value;
    }

    /// <summary>The contests of the last successful read; null before one, or when the last read failed.</summary>
    public IReadOnlyList<ActiveContest>? ActiveContests { get; private set; }

    public bool IsLaunching => Volatile.Read(ref _launching) > 0;

    public event Action<CompanionStatus>? StatusChanged;
    public event Action<bool>? PairingChanged;
    public event Action<LaunchWarning>? Warning;
    public event Action<LaunchInfo>? GameLaunching;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _live.StatusChanged += OnLiveStatusChanged;
        _live.ServerAssigned += HandleAssignmentAsync;

        // The start's own report is forwarded here: through OnPairingChanged an unpaired start would
        // stop the hub and report NotPaired from the thread pool, late enough to undo a quick pairing.
        await _credentials.InitializeAsync(stoppingToken);
        _credentials.PairingChanged += OnPairingChanged;
        PairingChanged?.Invoke(IsPaired);
        if (IsPaired)
        {
            await ConnectAsync(stoppingToken);
        }
        else
        {
            SetStatus(CompanionStatus.NotPaired);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        await _live.StopAsync(cancellationToken);
    }

    public async Task<bool> PairAsync(string code)
    {
        var paired = await _credentials.PairWithCodeAsync(code);
        if (paired)
        {
            await ConnectAsync(CancellationToken.None);
        }
        return paired;
    }

    /// <summary>Losing the credential raises PairingChanged(false), which disconnects.</summary>
    public Task SignOutAsync() => _credentials.SignOutAsync();

    /// <summary>A join link names a contest; subscribing makes its assignments reach this device.</summary>
    public void RequestJoin(string contestId)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _live.SubscribeAsync(contestId);
                _logger.LogInformation("Subscribed to contest {ContestId}.", contestId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Subscribing to contest {ContestId} failed.", contestId);
            }
        });
    }

    /// <summary>Launches the last assignment again without asking; nothing happens before a first launch.</summary>
    public Task RelaunchLastAsync()
    {
        var assignment = _lastAssignment;
        return assignment is null ? Task.CompletedTask : LaunchAsync(assignment, automatic: false);
    }

    private async Task ConnectAsync(CancellationToken cancellationToken)
    {
        SetStatus(CompanionStatus.Connecting);
        try
        {
            await _live.StartAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Connecting to the SyroRio hub failed.");
            SetStatus(CompanionStatus.Error);
            return;
        }

        try
        {
            ActiveContests = await _contests.GetActiveContestsAsync(cancellationToken);
            foreach (var contest in ActiveContests)
            {
                await _live.SubscribeAsync(contest.Id, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ActiveContests = null;
            _logger.LogWarning(ex, "Reading the active contests failed.");
        }
    }

    private void OnPairingChanged(bool paired)
    {
        PairingChanged?.Invoke(paired);
        if (paired)
        {
            return;
        }

        // Run apart from the credential provider, which raises this while holding its lock.
        _ = Task.Run(async () =>
        {
            try
            {
                await _live.StopAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Stopping the hub connection failed.");
            }
            SetStatus(CompanionStatus.NotPaired);
        });
    }

    private void OnLiveStatusChanged(CompanionStatus status)
    {
        _liveStatus = status;
        if (IsPaired && !IsLaunching)
        {
            SetStatus(status);
        }
    }

    private async Task HandleAssignmentAsync(ServerAssignment assignment)
    {
        lock (_handled)
        {
            if (!_handled.Add(assignment.DedupKey))
            {
                _logger.LogInformation("Ignoring assignment {Key}: already handled.", assignment.DedupKey);
                return;
            }
        }

        var automatic = SkipLaunchConfirmation;
        if (!automatic)
        {
            var request = new LaunchConfirmationRequest { Assignment = assignment, ContestTitle = TitleOf(assignment) };
            if (!await _confirmation.ConfirmLaunchAsync(request))
            {
                _logger.LogInformation("Launch of {Key} declined.", assignment.DedupKey);
                return;
            }
        }

        await LaunchAsync(assignment, automatic);
    }

    private async Task LaunchAsync(ServerAssignment assignment, bool automatic)
    {
        _lastAssignment = assignment;
        Interlocked.Increment(ref _launching);
        SetStatus(CompanionStatus.Launching);
        LaunchOutcome outcome;
        try
        {
            outcome = await _launcher.LaunchAsync(assignment);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Launching {Key} failed.", assignment.DedupKey);
            outcome = LaunchOutcome.Failed;
        }
        finally
        {
            Interlocked.Decrement(ref _launching);
        }

        try
        {
            await _reporter.ReportAsync(assignment, outcome, automatic);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reporting the launch of {Key} failed.", assignment.DedupKey);
        }

        // The status goes back first, so a warning stays on the status line afterwards.
        SetStatus(IsPaired ? _liveStatus : CompanionStatus.NotPaired);
        var endpoint = $"{assignment.IpAddress}:{assignment.GamePort}";
        switch (outcome)
        {
            case LaunchOutcome.Launched:
                GameLaunching?.Invoke(new LaunchInfo { DisplayName = TitleOf(assignment) ?? endpoint, Assignment = assignment });
                break;
            case LaunchOutcome.SteamNotFound:
                Warning?.Invoke(new LaunchWarning(LaunchWarningKind.SteamNotFound, "Steam not found — install Steam to join your match."));
                break;
            case LaunchOutcome.GameNotInstalled:
                Warning?.Invoke(new LaunchWarning(LaunchWarningKind.GameNotInstalled, "CS2 is not installed — install it in Steam to join your match."));
                break;
            default:
                Warning?.Invoke(new LaunchWarning(LaunchWarningKind.LaunchFailed, $"Couldn't launch CS2 — join from its console: connect {endpoint}"));
                break;
        }
    }

    private string? TitleOf(ServerAssignment assignment) =>
        ActiveContests?.FirstOrDefault(c => c.Id == assignment.ContestId)?.Title;

    private void SetStatus(CompanionStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }
}
