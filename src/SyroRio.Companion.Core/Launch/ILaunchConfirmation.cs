using SyroRio.Companion.Core.Contracts;

namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// Real implementation shows a modal; tests substitute a programmable fake.
/// </summary>
public interface ILaunchConfirmation
{
    /// <summary>Returns true if the user clicks Launch, false on Cancel.</summary>
    Task<bool> ConfirmLaunchAsync(LaunchConfirmationRequest request);
}
