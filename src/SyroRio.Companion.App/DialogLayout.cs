using Avalonia.Controls;

namespace SyroRio.Companion.App;

/// <summary>
/// Caps a dialog's size to its screen's working area, less a 32-pixel margin.
/// </summary>
internal static class DialogLayout
{
    public static void ConstrainToScreen(Window window)
    {
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen is null)
        {
            return;
        }

        // The working area is in device pixels, so it is divided by Scaling to get the units
        // MaxWidth uses. For example, 2560 at 2.0 gives 1280 − 32 = 1248. Any smaller existing cap
        // is kept, and the result is never below 1.
        window.MaxWidth = Math.Min(window.MaxWidth, Math.Max(1, screen.WorkingArea.Width / screen.Scaling - 32));
        window.MaxHeight = Math.Min(window.MaxHeight, Math.Max(1, screen.WorkingArea.Height / screen.Scaling - 32));
    }
}
