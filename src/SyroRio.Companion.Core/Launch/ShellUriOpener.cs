using System.Diagnostics;

namespace SyroRio.Companion.Core.Launch;

/// <summary>
/// Opens a URI with the desktop's default handler.
/// </summary>
public sealed class ShellUriOpener : IUriOpener
{
    public void Open(string uri)
    {
        // UseShellExecute hands the link to its handler instead of running it as a program.
        using var process = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
    }
}
