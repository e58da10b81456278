using System.Threading.Tasks;

namespace SyroRio.Companion.Core.Launch;

// Failsafe, in case no UI confirmation implementation exists for a process.
public sealed class UnattendedLaunchConfirmation : ILaunchConfirmation {
    /// <summary>
    /// Approves every request without prompting and completes synchronously.
    /// </summary>
    public Task<bool> ConfirmLaunchAsync( LaunchConfirmationRequest request )
        => Task.FromResult( true );
}
