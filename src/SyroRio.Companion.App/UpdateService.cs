using SyroRio.Companion.App.Tray;
using SyroRio.Companion.Core;
using SyroRio.Companion.Core.Updates;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Velopack;

namespace SyroRio.Companion.App;

/// <summary>
/// Background host service that checks the Velopack update feed, downloads updates
/// silently and applies them when no tournament is live or due.
/// <para>
/// While the apply is deferred the feed keeps being checked, so a newer release
/// replaces the staged one before the apply finally runs.
/// </para>
/// </summary>
internal sealed class UpdateService : BackgroundService
{
    /// <summary>Wait after launch before the first feed check (update traffic shouldn't compete with startup).</summary>
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(30);

    private readonly StagedUpdateApplier _applier;
    private readonly ILogger<UpdateService> _logger;
    private readonly CompanionOptions _options;
    private readonly TimeProvider _time;
    private readonly TrayController _tray;

    public UpdateService(IOptions<CompanionOptions> options, ILogger<UpdateService> logger, StagedUpdateApplier applier, TimeProvider time, TrayController tray)
    {
        _options = options.Value;
        _logger = logger;
        _applier = applier;
        _time = time;
        _tray = tray;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // An empty or whitespace feed URL turns auto-update off for the whole run.
        if (string.IsNullOrWhiteSpace(_options.UpdateFeedUrl))
        {
            _logger.LogInformation("Auto-update disabled (no Companion:UpdateFeedUrl configured).");
            return;
        }

        try
        {
            var manager = new UpdateManager(_options.UpdateFeedUrl);

            // Dev/portable runs aren't Velopack-installed; skip silently.
            if (!manager.IsInstalled)
            {
                _logger.LogInformation("Not a Velopack install (dev/portable run); auto-update skipped.");
                return;
            }

            // A package staged by a previous run is offered in the tray.
            var leftOver = manager.UpdatePendingRestart;
            if (leftOver is not null)
            {
                _logger.LogWarning("Update {Version} is downloaded but was not applied at startup; offering it in the tray.", leftOver.Version);
                // The offer is made before the first-check delay, so a package staged by a
                // previous run is visible at once.
                OfferInTray(manager, leftOver);
            }

            await Task.Delay(FirstCheckDelay, _time, stoppingToken).ConfigureAwait(false);
            await RunAsync(manager, leftOver, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Normal during shutdown.
        }
        catch (Exception ex)
        {
            // Must NEVER take the app down — the tray and tracking keep working on the current version.
            _logger.LogWarning(ex, "Auto-update disabled for this run after an unexpected error.");
        }
    }

    /// <summary>
    /// Long-running phase: keeps checking the feed while a cycle is staged-but-deferred,
    /// so a published replacement swaps in underneath before the apply finally runs.
    /// </summary>
    private async Task RunAsync(UpdateManager manager, VelopackAsset? leftOver, CancellationToken stoppingToken)
    {
        VelopackAsset? staged = leftOver;
        // A package left over from a previous run is only offered in the tray;
        // freshly downloaded ones apply automatically.
        var autoApply = leftOver is null;
        // Set to now, so the first loop iteration checks the feed immediately.
        var nextFeedCheck = _time.GetUtcNow();

        // Once the applier has applied, the loop stops and no further checks run.
        while (!stoppingToken.IsCancellationRequested && !_applier.HasApplied)
        {
            if (_time.GetUtcNow() >= nextFeedCheck)
            {
                var update = await TryDownloadUpdateAsync(manager, stoppingToken).ConfigureAwait(false);
                // Measured from when the download finishes, so a slow download pushes the next
                // check back.
                nextFeedCheck = _time.GetUtcNow() + _options.UpdateCheckInterval;

                // A version that differs from what we are holding supersedes it.
                if (update is not null && update.Version != staged?.Version)
                {
                    staged = update;
                    autoApply = true;
                    _logger.LogInformation("Update {Version} staged; it applies automatically when no tournament is live or due.", staged.Version);
                    OfferInTray(manager, staged);
                }
            }

            if (staged is not null && autoApply)
            {
                // Copied into a local so the closure keeps this asset even if staged is replaced
                // later.
                var asset = staged;
                var applied = _applier.TryApplyAutomatically(
                    asset.Version.ToString(),
                    () => ApplyAndRestart(manager, asset));
                if (applied)
                {
                    return;
                }
            }

            // Re-check fast while a restart is deferred, so a deferral never hangs
            // around for a whole check interval; otherwise the normal feed cadence.
            var interval = staged is not null && autoApply
                ? _options.UpdateDeferredRecheckInterval
                : _options.UpdateCheckInterval;
            await Task.Delay(interval, _time, stoppingToken).ConfigureAwait(false);
        }
    }

    private async Task<VelopackAsset?> TryDownloadUpdateAsync(UpdateManager manager, CancellationToken ct)
    {
        try
        {
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result means no update, and the caller keeps whatever is already staged.
            if (update is null) { _logger.LogDebug("No update available."); return null; }

            var version = update.TargetFullRelease.Version;
            _logger.LogInformation("Update {Version} available; downloading…", version);

            await manager.DownloadUpdatesAsync(update, null, ct).ConfigureAwait(false);
            return update.TargetFullRelease;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A failed check must NEVER take the app down — log and retry next interval.
            _logger.LogWarning(ex, "Update check failed; will retry next interval.");
            return null;
        }
    }

    /// <summary>
    /// Staged-update affordance: the tray shows that an update is ready and offers
    /// to apply it now for when the user does not want to wait.
    /// </summary>
    private void OfferInTray(UpdateManager manager, VelopackAsset asset)
    {
        var version = asset.Version.ToString();
        // Each call replaces the tray offer, so it always points at the newest staged asset.
        _tray.ShowUpdateReady(version, () =>
        {
            try
            {
                // One path gates both this button and the automatic apply.
                _applier.ApplyNow(version, () => ApplyAndRestart(manager, asset));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Applying update {Version} from the tray failed.", version);
            }
        });
    }

    /// <summary>Hands the update to Velopack to apply after exit with a restart, then shuts the app down.</summary>
    private void ApplyAndRestart(UpdateManager manager, VelopackAsset asset)
    {
        // Velopack waits for this process to exit before applying, so the shutdown request must
        // follow.
        manager.WaitExitThenApplyUpdates(asset, silent: true, restart: true, restartArgs: null);
        _tray.RequestShutdown();
    }
}
