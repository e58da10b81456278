/*
 * In-memory implementations of the Core interfaces that the service, provider and tray tests wire
 * together. Each fake records what it was asked in public fields and returns answers set in public
 * fields, all synchronously. A test sets an answer, acts, then reads the record. TempDir joins the
 * real file token store and credential provider to a throwaway folder. Jwt builds tokens whose
 * only readable part is the exp claim.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using SyroRio.Companion.Core;
using SyroRio.Companion.Core.Contracts;
using SyroRio.Companion.Core.Discovery;
using SyroRio.Companion.Core.Launch;
using SyroRio.Companion.Core.Pairing;
using SyroRio.Companion.Core.Preferences;
using SyroRio.Companion.Core.Realtime;

namespace SyroRio.Companion.Tests;

internal static class Jwt
{
    /// <summary>
    /// Builds a three-part token whose middle segment is base64url JSON holding only exp in Unix
    /// seconds. Padding is trimmed, and '+' and '/' become '-' and '_'. For example, an exp of 1000
    /// seconds encodes {"exp":1000} as the middle segment. The outer segments are fixed letters.
    /// </summary>
    public static string Expiring(DateTimeOffset exp) =>
        "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"exp\":{exp.ToUnixTimeSeconds()}}}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".s";
}

internal sealed class FakePairing : IPairingClient
{
    /// <summary>
    /// Null by default, so RedeemAsync refuses every code until a test sets a credential.
    /// </summary>
    public DeviceCredential? Redeemed;
    public string? Code;
    /// <summary>
    /// Failed by default: refreshes fail and the caller keeps its old token unless a test chooses
    /// Success or Expired.
    /// </summary>
    public TokenRefreshResult Refresh = new(TokenRefreshStatus.Failed);
    public int RefreshCalls;

    public Task<DeviceCredential?> RedeemAsync(string code, CancellationToken cancellationToken = default)
    {
        Code = code;
        return Task.FromResult(Redeemed);
    }

    public Task<TokenRefreshResult> RefreshAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        RefreshCalls++;
        return Task.FromResult(Refresh);
    }
}

internal sealed class FakeLive : ILiveContestClient
{
    public readonly List<string> Subscribed = new();
    public bool Started, Stopped;
    public event Func<ServerAssignment, Task>? ServerAssigned;
    public event Action<CompanionStatus>? StatusChanged;

    /// <summary>
    /// Calls the attached handler directly and returns its task. The null-forgiving call throws if
    /// no handler is attached.
    /// </summary>
    public Task Push(ServerAssignment assignment) => ServerAssigned!(assignment);

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        Started = true;
        // Raising Connected from StartAsync is what moves the service to Connected in these tests.
        StatusChanged?.Invoke(CompanionStatus.Connected);
        return Task.CompletedTask;
    }

    public Task SubscribeAsync(string contestId, CancellationToken cancellationToken = default)
    {
        // Locked because a subscription can be added from background work while a test polls
        // Contains.
        lock (Subscribed) Subscribed.Add(contestId);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        Stopped = true;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

internal sealed class FakeContests : IContestDiscoveryClient
{
    /// <summary>
    /// Setting Contests to null makes discovery throw HttpRequestException instead of returning a
    /// list.
    /// </summary>
    public IReadOnlyList<ActiveContest>? Contests = [];

    public Task<IReadOnlyList<ActiveContest>> GetActiveContestsAsync(CancellationToken cancellationToken = default) =>
        Contests is null ? throw new HttpRequestException("down") : Task.FromResult(Contests);
}

internal sealed class FakeConfirmation : ILaunchConfirmation
{
    public bool Answer = true;
    public readonly List<LaunchConfirmationRequest> Asked = new();

    public Task<bool> ConfirmLaunchAsync(LaunchConfirmationRequest request)
    {
        Asked.Add(request);
        return Task.FromResult(Answer);
    }
}

internal sealed class FakeLauncher : IGameLauncher
{
    public LaunchOutcome Outcome = LaunchOutcome.Launched;
    public readonly List<ServerAssignment> Launched = new();
    /// <summary>
    /// Runs in the middle of LaunchAsync, after the assignment is recorded, so a test can inspect
    /// the service mid-launch.
    /// </summary>
    public Func<Task>? During;

    public async Task<LaunchOutcome> LaunchAsync(ServerAssignment assignment, CancellationToken cancellationToken = default)
    {
        Launched.Add(assignment);
        if (During is not null) await During();
        return Outcome;
    }
}

internal sealed class FakeReporter : ILaunchReporter
{
    public readonly List<(LaunchOutcome Outcome, bool Automatic)> Reports = new();

    public Task ReportAsync(ServerAssignment assignment, LaunchOutcome outcome, bool automatic)
    {
        Reports.Add((outcome, automatic));
        return Task.CompletedTask;
    }
}

internal sealed class MemoryPreferences : IPreferencesStore
{
    public bool SkipLaunchConfirmation { get; set; }
}

internal sealed class FixedTime(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each TempDir gets a fresh, uniquely named folder under the system temp path. Dispose deletes
    /// it with all its contents.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("syrorio-test").FullName;

    /// <summary>The credential store and provider as the program joins them, over this folder.</summary>
    public FileTokenStore Store() => new(Path, new PlainSecretProtector(), NullLogger<FileTokenStore>.Instance);

    /// <summary>
    /// Each call builds a new store and provider over the same folder, so two calls behave like two
    /// processes sharing one folder.
    /// </summary>
    public CredentialProvider Credentials(IPairingClient pairing) => new(Store(), pairing, NullLogger<CredentialProvider>.Instance);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
