/*
 * Builds the tray icon and its menu, then keeps them in step with the companion service. It
 * subscribes to the service's events and posts each handler onto the UI thread. Initialize runs
 * once: it registers the URI scheme, builds the menu, subscribes to events and applies the current
 * status. Only then does it process any deep link that Program stored earlier. Menu clicks, deep
 * links and update notices all act through companion service calls. Failures in opening URLs,
 * showing windows, relaunching or unpairing are logged, not thrown. Three flags make sure the
 * macOS startup pairing prompt fires at most once per run, and never while a deep link is already
 * pairing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Threading;
using SyroRio.Companion.Core;
using SyroRio.Companion.Core.Hosting;
using SyroRio.Companion.Core.Launch;
using SyroRio.Companion.Core.Platform;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Reflection;

namespace SyroRio.Companion.App.Tray;

/// <summary>
/// Owns the tray icon and its menu. Every label and enabled-state here is driven
/// by <see cref="CompanionService"/> events rather than local guesses.
/// </summary>
public sealed class TrayController
{
    private readonly CompanionService _companion;
    private readonly IAutoStartManager _autoStart;
    private readonly IUriSchemeRegistrar _uriScheme;
    private readonly IHostEnvironment _environment;
    private readonly CompanionOptions _options;
    private readonly ILogger<TrayController> _logger;

    /// <summary>
    /// Stays null until BuildTrayIcon runs, so every handler checks it before use.
    /// </summary>
    private TrayIcon? _trayIcon;
    private NativeMenuItem? _statusItem;
    private NativeMenuItem? _relaunchItem;
    private NativeMenuItem? _pairItem;
    private NativeMenuItem? _unpairItem;
    private NativeMenuItem? _autoStartItem;
    private NativeMenuItem? _skipConfirmItem;
    /// <summary>
    /// Replaced, not duplicated, each time ShowUpdateReady is called.
    /// </summary>
    private NativeMenuItem? _updateItem;
    /// <summary>
    /// Holds the single About window. It is cleared when that window closes so the next click opens
    /// a fresh one.
    /// </summary>
    private AboutWindow? _aboutWindow;
    /// <summary>
    /// Set once the startup pairing page has been opened, so it cannot open twice in one run.
    /// </summary>
    private bool _promptedForPairingThisRun;
    /// <summary>
    /// True when the process started with a deep link, which is already handling pairing itself.
    /// </summary>
    private bool _suppressStartupPairPrompt;
    /// <summary>
    /// Only the first PairingChanged event can trigger the startup prompt. This flag is cleared
    /// when that event arrives.
    /// </summary>
    private bool _waitingForInitialPairingState = true;

    public TrayController(
        CompanionService companion,
        IAutoStartManager autoStart,
        IUriSchemeRegistrar uriScheme,
        IHostEnvironment environment,
        IOptions<CompanionOptions> options,
        ILogger<TrayController> logger)
    {
        _companion = companion;
        _autoStart = autoStart;
        _uriScheme = uriScheme;
        _environment = environment;
        _options = options.Value;
        _logger = logger;
    }

    public void Initialize()
    {
        _uriScheme.Register();

        BuildTrayIcon();
        Diagnostics.Info("Tray: initialized.");

        // Posting moves each event onto the UI thread, so the handlers can change menu items
        // whichever thread raised the event.
        _companion.StatusChanged += status => Dispatcher.UIThread.Post(() => ApplyStatus(status));
        _companion.Warning += warning => Dispatcher.UIThread.Post(() => ApplyWarning(warning));
        _companion.GameLaunching += info => Dispatcher.UIThread.Post(() => OnGameLaunching(info));
        _companion.PairingChanged += paired => Dispatcher.UIThread.Post(() => OnPairingChanged(paired));
        // The subscriptions only report later changes, so the current status is applied here by
        // hand.
        ApplyStatus(_companion.Status);
        UpdatePairingItems();

        // Handle a deep link captured by Program before the tray existed; suppress
        // the automatic first-run pairing prompt because the link is already handling pairing.
        _suppressStartupPairPrompt = !string.IsNullOrEmpty(Program.PendingDeepLink);
        // This must come after BuildTrayIcon and the subscriptions, so the link's pairing dialog
        // and header updates have a menu to write to.
        if (_suppressStartupPairPrompt)
        {
            HandleDeepLink(Program.PendingDeepLink!);
            Program.SetDeepLinkHandled();
        }
    }

    /// <summary>
    /// Routes a <c>syrorio://</c> link: open the pair page, wire up a pairing code,
    /// or request a join for an invite token. Malformed links are ignored.
    /// </summary>
    public void HandleDeepLink(string raw)
    {
        var parsed = CompanionUri.Parse(_options.UriScheme, raw);
        Diagnostics.Info($"Deep link: kind={parsed.Kind}, hasValue={!string.IsNullOrWhiteSpace(parsed.Value)}.");

        // The lambda is async and nothing awaits it, so any error that escapes it would be lost;
        // that is why the whole body sits inside a try/catch.
        Dispatcher.UIThread.Post(async () =>
        {
            PairingDialog? dialog = null;
            try
            {
                switch (parsed.Kind)
                {
                    case CompanionUriKind.Open:
                        OpenDefaultSurface();
                        break;
                    // The guard sends a Pair or Join link with a blank value to the default arm,
                    // where it is only logged.
                    case CompanionUriKind.Pair when !string.IsNullOrWhiteSpace(parsed.Value):
                        dialog = ShowPairingDialog();
                        var paired = await _companion.PairAsync(parsed.Value!);
                        Diagnostics.Info($"Deep link: pairing completed with result={paired} (api={_options.ApiBaseUrl}).");
                        _logger.LogInformation("Deep-link pairing {Result}.", paired ? "succeeded" : "failed");
                        // The dialog is null if it could not be shown; the header below still
                        // reports the result.
                        dialog?.Complete(paired,
                            paired ? "Your device is paired. You're ready to play."
                                    : "That link didn't work — try pairing again from the website.");
                        SetHeader(paired ? "Paired — waiting for your match" : "Pairing failed — try again from the website.");
                        break;
                    case CompanionUriKind.Join when !string.IsNullOrWhiteSpace(parsed.Value):
                        _companion.RequestJoin(parsed.Value!);
                        break;
                    default:
                        _logger.LogDebug("Ignored unrecognised deep link: {Raw}", raw);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Deep-link handling failed for {Kind} link.", parsed.Kind);
                // A pairing that threw still ends its open dialog rather than leaving it waiting.
                dialog?.Complete(false, "That link didn't work — try pairing again from the website.");
                SetHeader("Pairing failed — try again.");
            }
        });
    }

    /// <summary>
    /// Ends the tray process so a staged Velopack update can apply, then Velopack
    /// relaunches. Marshals to the UI thread when called from elsewhere.
    /// </summary>
    public void RequestShutdown()
    {
        _logger.LogInformation("Shutdown requested; exiting so a staged update can apply.");
        // Shutdown runs directly when already on the UI thread and is posted otherwise.
        if (Dispatcher.UIThread.CheckAccess()) Shutdown();
        else Dispatcher.UIThread.Post(Shutdown);
    }

    /// <summary>Shows the one-click "Restart to update" tray item.</summary>
    public void ShowUpdateReady(string version, Action restartNow)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var menu = _trayIcon?.Menu;
            if (menu is null) return;

            // Removing the previous item first keeps a single update entry, even if a newer
            // version is reported later.
            if (_updateItem is not null) menu.Items.Remove(_updateItem);
            _updateItem = new NativeMenuItem($"Restart to update (v{version})");
            _updateItem.Click += (_, _) => restartNow();
            // Inserting at index 1 puts the item directly under the status line; Math.Min keeps an
            // empty menu from throwing by using index 0 instead.
            menu.Items.Insert(Math.Min(1, menu.Items.Count), _updateItem);
        });
    }

    /// <summary>Double-click target: open the site, pairing if needed.</summary>
    public void OpenDefaultSurface()
    {
        // A paired device goes straight to the website; an unpaired one goes to the pair page.
        if (_companion.IsPaired) OpenUrl(_options.WebsiteUrl);
        else OpenUrl(PairUrl());
    }

    private void BuildTrayIcon()
    {
        var menu = new NativeMenu();

        // The status item is disabled, so it works as a label that ApplyStatus, SetHeader and
        // ApplyWarning rewrite.
        _statusItem = new NativeMenuItem("Starting…") { IsEnabled = false };
        menu.Add(_statusItem);
        menu.Add(new NativeMenuItemSeparator());

        // The relaunch item stays disabled until OnGameLaunching supplies a game name.
        _relaunchItem = new NativeMenuItem("Relaunch (waiting for a server)") { IsEnabled = false };
        // The returned task is discarded; RelaunchAsync catches and logs its own failures.
        _relaunchItem.Click += (_, _) => _ = RelaunchAsync();
        menu.Add(_relaunchItem);

        _skipConfirmItem = new NativeMenuItem("Skip Launch Confirmation")
        {
            ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = _companion.SkipLaunchConfirmation
        };
        _skipConfirmItem.Click += (_, _) => ToggleSkipLaunchConfirmation();
        menu.Add(_skipConfirmItem);

        menu.Add(new NativeMenuItemSeparator());

        _pairItem = new NativeMenuItem("Pair this device…") { IsEnabled = !_companion.IsPaired };
        _pairItem.Click += (_, _) => OpenUrl(PairUrl());
        menu.Add(_pairItem);

        _unpairItem = new NativeMenuItem("Unpair this device") { IsEnabled = _companion.IsPaired };
        _unpairItem.Click += (_, _) => _ = UnpairAsync();
        menu.Add(_unpairItem);

        var openSyrorio = new NativeMenuItem("Open SyroRio");
        openSyrorio.Click += (_, _) => OpenUrl(_options.WebsiteUrl);
        menu.Add(openSyrorio);

        // On platforms without auto-start support the checkbox is shown but greyed out.
        _autoStartItem = new NativeMenuItem("Start on login")
        {
            ToggleType = NativeMenuItemToggleType.CheckBox,
            IsChecked = _autoStart.IsEnabled(),
            IsEnabled = _autoStart.IsSupported
        };
        _autoStartItem.Click += (_, _) => ToggleAutoStart();
        menu.Add(_autoStartItem);

        var aboutItem = new NativeMenuItem("About SyroRio Companion");
        aboutItem.Click += (_, _) => ShowAbout();
        menu.Add(aboutItem);

        menu.Add(new NativeMenuItemSeparator());

        var quitItem = new NativeMenuItem("Quit");
        quitItem.Click += (_, _) =>
        {
            _logger.LogInformation("Quit selected; requesting application shutdown.");
            Shutdown();
        };
        menu.Add(quitItem);

        _trayIcon = new TrayIcon
        {
            Icon = LoadIcon(),
            ToolTipText = "SyroRio Companion",
            IsVisible = true,
            Menu = menu
        };
        // Registering the icon with the application is what makes it appear in the system tray.
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { _trayIcon });
    }

    /// <summary>
    /// Returns null if the asset cannot be opened, and callers then set a null icon. Each call
    /// reads the asset again.
    /// </summary>
    private static WindowIcon? LoadIcon()
    {
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(
                new Uri("avares://SyroRio.Companion/Assets/tray.ico"));
            return new WindowIcon(stream);
        }
        catch
        {
            return null;
        }
    }

    private void OnGameLaunching(LaunchInfo info)
    {
        if (_relaunchItem is not null)
        {
            // Both the label and the enabled state stay at the most recent launch; later status
            // changes do not reset them.
            _relaunchItem.Header = "Relaunch " + info.DisplayName;
            _relaunchItem.IsEnabled = true;
        }

        ShowLaunchNotification(info);
    }

    private void ApplyStatus(CompanionStatus status)
    {
        Diagnostics.Info($"Status: {status}.");
        var text = StatusText(status);
        if (_statusItem is not null) _statusItem.Header = text;
        if (_trayIcon is not null) _trayIcon.ToolTipText = "SyroRio Companion — " + text;
        // The pairing items are refreshed on every status change as well as on pairing events.
        UpdatePairingItems();
    }

    /// <summary>Pair is greyed out while paired; Unpair is greyed out while unpaired.</summary>
    private void UpdatePairingItems()
    {
        var paired = _companion.IsPaired;
        if (_pairItem is not null) _pairItem.IsEnabled = !paired;
        if (_unpairItem is not null) _unpairItem.IsEnabled = paired;
    }

    /// <summary>
    /// Fires on the UI thread when the paired state changes. macOS app-based Finder
    /// launches need an explicit pairing prompt when the app starts unpaired.
    /// </summary>
    private void OnPairingChanged(bool paired)
    {
        // The items update on every pairing change, but the prompt logic below only runs for the
        // first one.
        UpdatePairingItems();

        if (!_waitingForInitialPairingState)
            return;

        _waitingForInitialPairingState = false;
        if (!paired && ShouldPromptForPairingOnStartup())
            PromptForPairing();
    }

    private bool ShouldPromptForPairingOnStartup()
    {
        // All three conditions must hold: running on macOS, no deep link at startup, and no prompt
        // yet this run.
        return OperatingSystem.IsMacOS() && !_suppressStartupPairPrompt && !_promptedForPairingThisRun;
    }

    private void PromptForPairing()
    {
        _promptedForPairingThisRun = true;
        SetHeader("Opening SyroRio to pair this device…");
        OpenUrl(PairUrl());
    }

    private void ApplyWarning(LaunchWarning warning)
    {
        _logger.LogWarning("Launch warning: {Message}", warning.Message);
        // The warning replaces the status line only until the next status change overwrites it.
        SetHeader(warning.Message);
    }

    private void SetHeader(string text)
    {
        // Only the menu label changes; the tooltip keeps the text from the last ApplyStatus.
        if (_statusItem is not null) _statusItem.Header = text;
    }

    private static string StatusText(CompanionStatus status) => status switch
    {
        CompanionStatus.NotPaired => "Not paired — open Pair this device…",
        CompanionStatus.Connecting => "Connecting…",
        CompanionStatus.Connected => "Connected — waiting for your match",
        CompanionStatus.Reconnecting => "Reconnecting…",
        CompanionStatus.Disconnected => "Disconnected",
        CompanionStatus.Launching => "Launching CS2…",
        CompanionStatus.Error => "Connection problem",
        _ => "SyroRio Companion"
    };

    private void ShowLaunchNotification(LaunchInfo info)
    {
        try
        {
            var window = new LaunchNotificationWindow(
                "Launching CS2…",
                $"Connecting you to {info.Assignment.IpAddress}:{info.Assignment.GamePort}.",
                info.ConnectCommand);
            window.Show();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show launch notification.");
        }
    }

    private void ShowAbout()
    {
        if (_aboutWindow is not null)
        {
            // A second About click brings the existing window forward instead of opening another.
            _aboutWindow.Activate();
            return;
        }

        _aboutWindow = new AboutWindow(GetVersion(), _environment.EnvironmentName)
        {
            Icon = LoadIcon()
        };
        _aboutWindow.Closed += (_, _) => _aboutWindow = null;
        _aboutWindow.Show();
    }

    private static string GetVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The informational version is used first, then the assembly version, then the word
        // "unknown".
        return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "unknown";
    }

    private PairingDialog? ShowPairingDialog()
    {
        try
        {
            var dialog = new PairingDialog
            {
                Icon = LoadIcon()
            };
            dialog.Show();
            return dialog;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to show pairing dialog.");
            return null;
        }
    }

    private async Task RelaunchAsync()
    {
        try { await _companion.RelaunchLastAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Relaunch failed."); }
    }

    private async Task UnpairAsync()
    {
        try
        {
            await _companion.SignOutAsync();
            // The header changes only when sign-out succeeds; on failure the previous text stays.
            SetHeader("Unpaired — pair again from the website.");
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Unpair failed."); }
    }

    private void ToggleAutoStart()
    {
        if (_autoStartItem is null) return;

        if (_autoStart.IsEnabled()) _autoStart.Disable();
        else _autoStart.Enable();

        // The checkbox is set from a fresh read of the state, so it shows the real state even if
        // Enable or Disable had no effect.
        _autoStartItem.IsChecked = _autoStart.IsEnabled();
    }

    private void ToggleSkipLaunchConfirmation()
    {
        if (_skipConfirmItem is null) return;

        _companion.SkipLaunchConfirmation = !_companion.SkipLaunchConfirmation;
        // The checkbox mirrors the service's property after the flip, so the two cannot drift
        // apart.
        _skipConfirmItem.IsChecked = _companion.SkipLaunchConfirmation;
        _logger.LogInformation("Skip launch confirmation {State}.",
            _companion.SkipLaunchConfirmation ? "enabled" : "disabled");
    }

    /// <summary>
    /// A trailing slash is trimmed first, so a site URL with or without one gives a single slash
    /// before pair.
    /// </summary>
    private string PairUrl() => _options.WebsiteUrl.TrimEnd('/') + "/pair";

    private void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the operating system, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to open URL {Url}.", url);
        }
    }

    private void Shutdown()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // The tray icon is disposed before the lifetime shuts down.
            _trayIcon?.Dispose();
            lifetime.Shutdown();
            return;
        }

        _logger.LogWarning("No classic desktop lifetime found; forcing process exit.");
        // Without a desktop lifetime there is no orderly shutdown path, so the process exits with
        // code 0.
        Environment.Exit(0);
    }
}
