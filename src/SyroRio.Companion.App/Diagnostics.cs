/*
 * Provides best-effort logging for the app. Install attaches to a parent console on Windows and
 * routes unhandled and unobserved task exceptions to Write. Write and Info append timestamped
 * lines to a log file under the data directory and echo them to stderr. Every method swallows its
 * own exceptions so logging never stops the app.
 */
using System.Runtime.InteropServices;
using SyroRio.Companion.Core.Hosting;

namespace SyroRio.Companion.App;

internal static class Diagnostics
{
    /// <summary>
    /// Win32 ATTACH_PARENT_PROCESS value for AttachConsole.
    /// </summary>
    private const int AttachParentProcess = -1;
    /// <summary>
    /// Serializes file appends across threads in this process.
    /// </summary>
    private static readonly object Gate = new();

    public static string LogPath
    {
        get
        {
            // The directory is created on every read, so appends never hit a missing folder.
            var directory = Path.Combine(AppPaths.DataDirectory, "logs");
            Directory.CreateDirectory(directory);
            return Path.Combine(directory, "companion.log");
        }
    }

    public static void Install()
    {
        try
        {
            // AttachConsole returns false when there is no parent console, and the streams are
            // then left as they are.
            if (OperatingSystem.IsWindows() && AttachConsole(AttachParentProcess))
            {
                ReopenConsoleStreams();
            }

            AppDomain.CurrentDomain.UnhandledException += (_, e) => Write(e.ExceptionObject as Exception, "AppDomain.UnhandledException");
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                Write(e.Exception, "TaskScheduler.UnobservedTaskException");
                // Marks the exception as handled after logging it.
                e.SetObserved();
            };
        }
        catch
        {
            // Diagnostics must never prevent startup.
        }
    }

    public static void Write(Exception? ex, string source)
    {
        try
        {
            // Uses the "O" round-trip timestamp format.
            var line = $"[{DateTimeOffset.Now:O}] {source}: {ex}{Environment.NewLine}";
            lock (Gate)
            {
                File.AppendAllText(LogPath, line);
            }
            Console.Error.WriteLine(line);
        }
        catch
        {
            // Diagnostic logging cannot take down the app.
        }
    }

    public static void Info(string message)
    {
        try
        {
            var line = $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}";
            lock (Gate)
            {
                File.AppendAllText(LogPath, line);
            }
            Console.Error.WriteLine(line);
        }
        catch
        {
            // Diagnostics stay best-effort.
        }
    }

    private static void ReopenConsoleStreams()
    {
        try
        {
            // AutoFlush makes each write reach the attached console immediately.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
        }
        catch
        {
            // Leave the original console pipes in place on failure.
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);
}
