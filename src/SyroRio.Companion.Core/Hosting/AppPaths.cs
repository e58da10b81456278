namespace SyroRio.Companion.Core.Hosting;

/// <summary>
/// Per-user locations the companion writes to.
/// </summary>
public static class AppPaths
{
    /// <summary>Logs, the stored credential and preferences live here.</summary>
    public static string DataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "SyroRio Companion");
}
