namespace SyroRio.Companion.Core.Updates;

/// <summary>
/// The gate's answer: what blocks a restart right now, if anything.
/// </summary>
public sealed record UpdateRestartDecision(UpdateRestartBlocker Blocker)
{
    public bool CanRestart => Blocker == UpdateRestartBlocker.None;
}
