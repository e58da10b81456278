/*
 * Starts the app: runs Velopack's install and update hooks, lets only one process continue, builds
 * the generic host, then runs the Avalonia desktop lifetime and always ends with a forced exit. A
 * second launch sends its deep link, or a default open URI, over the SingleInstance pipe to the
 * first process and returns. The first process keeps its own launch link in PendingDeepLink until
 * SetDeepLinkHandled clears it. Links from later launches reach TrayController through the pipe
 * callback. BuildHost only builds the host, StartHost starts it, and ShutdownAndExit stops and
 * disposes it.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using SyroRio.Companion.App.Tray;
using SyroRio.Companion.Core.Hosting;
using SyroRio.Companion.Core.Platform;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Velopack;

namespace SyroRio.Companion.App;

internal static class Program
{
    /// <summary>
    /// Sent when a second launch has no deep link, so the primary process still gets a message.
    /// </summary>
    private const string OpenExistingInstanceUri = "syrorio://open";

    private static IHost? _host;
    private static SingleInstance? _instance;

    /// <summary>
    /// Assigned only after the host is built, so reading it earlier yields null despite the
    /// non-nullable type.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = default!;
    public static string?          PendingDeepLink { get; private set; }

    public static void SetDeepLinkHandled() => PendingDeepLink = null;

    [STAThread]
    public static void Main(string[] args)
    {
        Diagnostics.Install();

        // Velopack must run first — before Avalonia if possible (the bootstrap pattern).
        // Handles install / uninstall / update hook mode silently and exits those processes.
        var velopackBuilder = VelopackApp.Build();
        // The check inside the first-run lambda keeps the Windows-only dialog call guarded,
        // because the outer check does not cover code inside the lambda.
        if (OperatingSystem.IsWindows())
        {
            velopackBuilder
                .OnAfterInstallFastCallback(_ => RegisterUriScheme())
                .OnAfterUpdateFastCallback(_ => RegisterUriScheme())
                .OnFirstRun(_ =>
                {
                    if (OperatingSystem.IsWindows())
                    {
                        ShowFirstInstallCompleteDialog();
                    }
                });
        }

        // Must run before the single-instance gate, because Velopack hook processes are handled
        // and exited here rather than treated as real launches.
        velopackBuilder.Run();

        // Detect deep-link in args
        var deepLinkArg = Array.Find(args, a => a.StartsWith("syrorio:", StringComparison.OrdinalIgnoreCase));

        // Single-instance gate
        _instance = new SingleInstance("SyroRioCompanion");
        // Returns false when the named mutex already existed, meaning another process is the
        // primary.
        if (!_instance.TryAcquire())
        {
            _instance.SendToPrimary(deepLinkArg ?? OpenExistingInstanceUri);
            // Returns before any host or UI exists, so this process only forwards the message and
            // ends.
            _instance.Dispose();
            return;
        }

        // Build Generic Host (owns config, DI, lifetime, shutdown)
        _host = BuildHost(args);
        Services = _host.Services;
        // Set before Avalonia starts so the UI can pick up the link from the launch arguments.
        PendingDeepLink = deepLinkArg;

        // Started only after Services is assigned, because the callback resolves TrayController
        // from it.
        _instance.StartServer(uri => Services.GetRequiredService<TrayController>().HandleDeepLink(uri));

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            Diagnostics.Write(ex, "Fatal");
        }
        finally
        {
            // Runs whether the Avalonia lifetime returns normally or throws.
            ShutdownAndExit();
        }
    }

    /// <summary>
    /// Our own teardown (host + single-instance), then a hard exit via
    /// <see cref="Environment.Exit"/>.
    /// </summary>
    private static void ShutdownAndExit()
    {
        Diagnostics.Info("Shutdown: Avalonia lifetime ended; beginning teardown.");
        try
        {
            // StopAsync's 5s budget already bounds host shutdown; the 8s wait catches the
            // rare case where StopAsync itself stalls — then we exit regardless.
            var teardown = Task.Run(async () =>
            {
                if (_host is not null)
                {
                    Diagnostics.Info("Shutdown: stopping host…");
                    // The 5 s stop budget fits inside the 8 s wait below. If StopAsync hangs past
                    // 8 s, the wait gives up and the process exits anyway.
                    await _host.StopAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    Diagnostics.Info("Shutdown: host stopped.");
                    _host.Dispose();
                }
                _instance?.Dispose();
                Diagnostics.Info("Shutdown: resources disposed.");
            });

            // On timeout the teardown task keeps running, but Environment.Exit in the finally
            // block ends the process regardless.
            if (!teardown.Wait(TimeSpan.FromSeconds(8)))
            {
                Diagnostics.Info("Shutdown: teardown timed out; forcing exit.");
            }
        }
        catch (Exception ex)
        {
            Diagnostics.Write(ex, "Shutdown");
        }
        finally
        {
            Diagnostics.Info("Shutdown: Environment.Exit(0).");
            Environment.Exit(0);
        }
    }

    /// <summary>Start the background host (tray, hotkey, context source).</summary>
    public static void StartHost() => _host?.Start();

    private static IHost BuildHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = ResolveEnvironment()
        });

        // Clears the default providers so Serilog is the only logging sink.
        builder.Logging.ClearProviders();
        // Writes to the console and to a daily rolling file. Serilog inserts the date into
        // "app-.log", keeps 14 files and caps each file at 1 GiB.
        builder.Services.AddSerilog(config => config
            .MinimumLevel.Information()
            .Enrich.FromLogContext()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(AppPaths.DataDirectory, "logs", "app-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                fileSizeLimitBytes: 1_073_741_824,
                outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}"));

        builder.Services.AddSyroRioCompanion(builder.Configuration);
        builder.Services.AddSingleton<Core.Launch.ILaunchConfirmation, AvaloniaLaunchConfirmation>();
        builder.Services.AddSingleton<TrayController>();
        builder.Services.AddHostedService<UpdateService>();

        return builder.Build();
    }

    private static string ResolveEnvironment()
    {
        // A DOTNET_ENVIRONMENT variable wins. Otherwise the assembly's "Environment" metadata is
        // used, and without that Production.
        var env = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
        if (env is null)
        {
            var environmentAttr = Assembly.GetExecutingAssembly()
                                          .GetCustomAttributes<AssemblyMetadataAttribute>()
                                          .FirstOrDefault(a => a.Key == "Environment");
            env = environmentAttr?.Value ?? Environments.Production;
        }
        return env;
    }

    private static void RegisterUriScheme()
    {
        // Runs from the Velopack install and update callbacks, so the scheme points at the current
        // executable after each update.
        UriSchemeRegistrar.RegisterForCurrentUser("syrorio", Environment.ProcessPath);
    }

    [DllImport("user32.dll", EntryPoint = "MessageBoxW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>
    /// These flags are OR'ed together for the first-install dialog: OK button, info icon,
    /// foreground and topmost.
    /// </summary>
    private const uint MB_OK                = 0x00000000;
    private const uint MB_ICONINFORMATION   = 0x00000040;
    private const uint MB_SETFOREGROUND     = 0x00010000;
    private const uint MB_TOPMOST           = 0x00040000;

    /// <summary>
    /// Show an "Installation complete" message box on first run, brought to the
    /// foreground and kept on top.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void ShowFirstInstallCompleteDialog()
    {
        // The failure is logged and swallowed so a dialog failure cannot break the first-run hook.
        try
        {
            MessageBoxW(
                IntPtr.Zero,
                $"Installation complete.{Environment.NewLine}{Environment.NewLine}SyroRio Companion will run in the system tray.",
                "SyroRio Companion",
                MB_OK | MB_ICONINFORMATION | MB_SETFOREGROUND | MB_TOPMOST);
        }
        catch (Exception ex)
        {
            Diagnostics.Write(ex, "InstallCompleteDialog");
        }
    }

    /// <summary>
    /// ShowInDock = false keeps the app out of the macOS Dock, leaving it tray-only.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
                     .UsePlatformDetect()
                     .With(new MacOSPlatformOptions { ShowInDock = false })
                     .LogToTrace();
}
