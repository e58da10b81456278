using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// Reports the outcome of a launch attempt, together with whether it was started automatically.
/// </summary>
public interface ILaunchReporter
{
    /// <summary>
    /// automatic separates launches started without the user from user-started ones.
    /// </summary>
    Task ReportAsync(ServerAssignment assignment, LaunchOutcome outcome, bool automatic);
}
