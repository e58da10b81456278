/*
 * Registers the configured URI scheme for the current user, so opening a link with that scheme
 * starts this executable with the link as an argument. On Windows it writes a per-user registry
 * class key. On Linux it writes a desktop entry and asks xdg tools to make it the scheme handler.
 * On other systems it only logs. Register catches and logs any failure as a warning, and running
 * it again rewrites the same entries.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SyroRio.Companion.Core.Platform;

/// <summary>
/// Ensures the app's custom URI scheme is registered for the current user, so pairing links
/// open this app. Safe to call on every startup (registration is idempotent); it only writes
/// per-user locations.
/// </summary>
public sealed class UriSchemeRegistrar : IUriSchemeRegistrar
{
    private readonly CompanionOptions _options;
    private readonly ILogger<UriSchemeRegistrar> _logger;

    public UriSchemeRegistrar(IOptions<CompanionOptions> options, ILogger<UriSchemeRegistrar> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public void Register()
    {
        try
        {
            if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
            {
                // ProcessPath can be null, and then RegisterForCurrentUser does nothing.
                RegisterForCurrentUser(_options.UriScheme, Environment.ProcessPath);
            }
            else
            {
                _logger.LogDebug("URI scheme registration is handled by the app bundle on this OS (macOS).");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to register {Scheme}:// URI scheme.", _options.UriScheme);
        }
    }

    /// <summary>Registers <paramref name="scheme"/> for the current user, pointing at <paramref name="exePath"/>.</summary>
    public static void RegisterForCurrentUser(string scheme, string? exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return;
        if (OperatingSystem.IsWindows())
        {
            RegisterWindows(scheme, exePath);
        }
        else if (OperatingSystem.IsLinux())
        {
            RegisterLinux(scheme, exePath);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void RegisterWindows(string scheme, string exePath)
    {
        using var protocol = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scheme}");
        // The default value names the class, and the empty URL Protocol value marks the key as a
        // URL handler.
        protocol.SetValue(string.Empty, $"URL:{scheme}");
        protocol.SetValue("URL Protocol", string.Empty);
        using var command = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
            $@"Software\Classes\{scheme}\shell\open\command");
        // For a scheme foo, the command lives under Software\Classes\foo\shell\open\command. %1 is
        // replaced with the full link and quoted so spaces survive.
        command.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
    }

    [SupportedOSPlatform("linux")]
    private static void RegisterLinux(string scheme, string exePath)
    {
        var applications = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "applications");
        Directory.CreateDirectory(applications);
        var desktopPath = Path.Combine(applications, "syrorio-companion.desktop");
        // Exec passes the link through %u, MimeType ties the entry to the scheme, and NoDisplay
        // keeps it out of application menus.
        var entry = $"[Desktop Entry]\r\n" +
                    $"Type=Application\r\n" +
                    $"Name=SyroRio Companion\r\n" +
                    $"Exec=\"{exePath}\" %u\r\n" +
                    $"NoDisplay=true\r\n" +
                    $"Terminal=false\r\n" +
                    $"MimeType=x-scheme-handler/{scheme};\r\n" +
                    $"Categories=Utility;";
        File.WriteAllText(desktopPath, entry);
        // Both tools are optional. TryRun swallows their absence or failure, leaving only the
        // written file.
        TryRun("xdg-mime", "default", "syrorio-companion.desktop", $"x-scheme-handler/{scheme}");
        TryRun("update-desktop-database", applications);
    }

    private static void TryRun(string fileName, params string[] arguments)
    {
        try
        {
            var info = new ProcessStartInfo(fileName)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Adding each argument to ArgumentList passes it as one argument with no manual
            // quoting, which needs UseShellExecute set to false.
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            using var process = Process.Start(info);
            // Waits at most five seconds, and a process still running after that is left running.
            // Start can return null, hence the null check.
            process?.WaitForExit(5000);
        }
        catch
        {
            // xdg-mime / update-desktop-database can be absent; registration stays best-effort.
        }
    }
}
