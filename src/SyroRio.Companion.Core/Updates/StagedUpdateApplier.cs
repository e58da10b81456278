using Microsoft.Extensions.Logging;

namespace SyroRio.Companion.Core.Updates;

/// <summary>
/// The one path through which a staged update is applied, automatically when the gate allows it or
/// at once from the tray. An update is applied once only.
/// </summary>
public sealed class StagedUpdateApplier
{
    private readonly IUpdateRestartGate _gate;
    private readonly ILogger<StagedUpdateApplier> _logger;
    private int _applied;

    public StagedUpdateApplier(IUpdateRestartGate gate, ILogger<StagedUpdateApplier> logger)
    {
        _gate = gate;
        _logger = logger;
    }

    public bool HasApplied => Volatile.Read(ref _applied) == 1;

    /// <summary>Applies only when nothing blocks a restart; otherwise logs the deferral and returns false.</summary>
    public bool TryApplyAutomatically(string version, Action apply)
    {
        var decision = _gate.Evaluate();
        if (!decision.CanRestart)
        {
            _logger.LogInformation("Update {Version} deferred: {Blocker}.", version, decision.Blocker);
            return false;
        }
        return Apply(version, apply);
    }

    /// <summary>The user's own request: applies at once, whatever the gate says.</summary>
    public void ApplyNow(string version, Action apply) => Apply(version, apply);

    private bool Apply(string version, Action apply)
    {
        if (Interlocked.CompareExchange(ref _applied, 1, 0) != 0)
        {
            _logger.LogInformation("Update {Version} not applied: an update was already applied.", version);
            return false;
        }

        _logger.LogInformation("Applying update {Version}.", version);
        try
        {
            apply();
        }
        catch
        {
            // Nothing was applied, so a later attempt may try again.
            Volatile.Write(ref _applied, 0);
            throw;
        }
        return true;
    }
}
