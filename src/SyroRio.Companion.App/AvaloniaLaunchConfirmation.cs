using Avalonia.Controls;
using Avalonia.Threading;
using SyroRio.Companion.Core.Hosting;
using SyroRio.Companion.Core.Launch;

namespace SyroRio.Companion.App;

/// <summary>
/// Avalonia implementation of <see cref="ILaunchConfirmation"/>: shows a
/// <see cref="LaunchConfirmationDialog"/> for the request.
/// Only one confirmation window at a time; a second request is rejected.
/// </summary>
public sealed class AvaloniaLaunchConfirmation : ILaunchConfirmation
{
    private int _showing;

    public Task<bool> ConfirmLaunchAsync(LaunchConfirmationRequest request)
    {
        // 0 means free and 1 means a dialog is open. A concurrent request gets false at once, the
        // same as a decline.
        if (Interlocked.CompareExchange(ref _showing, 1, 0) != 0)
        {
            return Task.FromResult(false);
        }

        // Continuations run asynchronously, so awaiting code does not run inline inside the UI
        // thread's Closed handler.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Show()
        {
            LaunchConfirmationDialog? dialog = null;
            try
            {
                dialog = new LaunchConfirmationDialog(request);

                // Match the app icon rather than the inherited default.
                try
                {
                    using var icon = Avalonia.Platform.AssetLoader.Open(
                        new Uri("avares://SyroRio.Companion/Assets/tray.ico"));
                    dialog.Icon = new WindowIcon(icon);
                }
                catch
                {
                    // Falls back to the OS default; never blocks the prompt.
                }

                // Every shown dialog reopens the gate when it closes and reports its Confirmed
                // state at that moment.
                dialog.Closed += (_, _) =>
                {
                    Interlocked.Exchange(ref _showing, 0);
                    tcs.TrySetResult(dialog.Confirmed);
                };

                dialog.Show();
            }
            catch
            {
                // A failure constructing the dialog must not wedge the gate.
                Interlocked.Exchange(ref _showing, 0);
                tcs.TrySetResult(false);
            }
        }

        // The window must be created on the UI thread, so calls from other threads are posted
        // there.
        if (Dispatcher.UIThread.CheckAccess())
        {
            Show();
        }
        else
        {
            Dispatcher.UIThread.Post(Show);
        }

        return tcs.Task;
    }
}
