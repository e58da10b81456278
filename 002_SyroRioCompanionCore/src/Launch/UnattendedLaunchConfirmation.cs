using System.Threading.Tasks;

namespace SyroRio.Companion.Core.Launch;

// Failsafe, in case no UI confirmation implementation exists for a process.
public sealed class UnattendedLaunchConfirmation : ILaunchConfirmation {
    /// <summary>
    /// Approves every request without prompting and completes synchronously; the launcher is echoed
    /// back unchanged.
    /// </summary>
    public Task<LaunchConfirmationResult> ConfirmLaunchAsync( LaunchConfirmationRequest request )
        => Task.FromResult( LaunchConfirmationResult.Confirm( request.Launcher ) );
}
