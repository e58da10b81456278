/*
 * Finds a Steam root, from the constructor argument or a per-platform search, and tells whether
 * Steam and a given app are installed. IsAppInstalled reads steamapps/libraryfolders.vdf under
 * that root, takes every quoted "path" value through the generated regex, and looks in each
 * library for the app's appmanifest file.
 */
using System.Text.RegularExpressions;

namespace SyroRio.Companion.Core.Steam;

/// <summary>
/// Finds the local Steam client and reads its library folders.
/// </summary>
public sealed partial class SteamEnvironment : ISteamEnvironment
{
    private readonly string? _steamRoot;

    public SteamEnvironment(string? steamRoot = null)
    {
        _steamRoot = steamRoot ?? FindSteamRoot();
    }

    public bool IsSteamInstalled() => _steamRoot is not null && Directory.Exists(_steamRoot);

    /// <summary>
    /// Null means unknown: either no root was found or the library file could not be read because
    /// of an IO or access error; other exceptions propagate.
    /// </summary>
    public bool? IsAppInstalled(int appId)
    {
        if (_steamRoot is null)
        {
            return null;
        }

        string libraries;
        try
        {
            libraries = File.ReadAllText(Path.Combine(_steamRoot, "steamapps", "libraryfolders.vdf"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        // Each doubled backslash in a captured path becomes a single one, so C:\\Games gives
        // C:\Games; a file with no path entries gives false.
        return LibraryPath().Matches(libraries)
            .Select(m => m.Groups[1].Value.Replace(@"\\", @"\"))
            .Any(library => File.Exists(Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf")));
    }

    private static string? FindSteamRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            // On Windows the registry value is returned without checking that the folder exists;
            // IsSteamInstalled makes that check.
            return key?.GetValue("SteamPath") as string;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] candidates = OperatingSystem.IsMacOS()
            ? [Path.Combine(home, "Library", "Application Support", "Steam")]
            : [Path.Combine(home, ".steam", "steam"), Path.Combine(home, ".local", "share", "Steam")];
        return candidates.FirstOrDefault(Directory.Exists);
    }

    [GeneratedRegex("\"path\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.IgnoreCase)]
    private static partial Regex LibraryPath();
}
