/*
 * Drives the tray app headlessly through Avalonia's test platform. Each tray test builds a real
 * TrayController over a CompanionService wired to in-memory fakes, starts the service, then feeds
 * it deep links or clicks native menu items by their header. A static class handler records every
 * window that opens, so assertions find dialogs by type in that shared list instead of holding
 * references to them. The assembly attribute makes this class the test application, and its
 * BuildAvaloniaApp sets up the headless platform. One plain fact checks how a second launch hands
 * its link to the first, and a theory drives the launch confirmation dialog on its own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SyroRio.Companion.App;
using SyroRio.Companion.App.Tray;
using SyroRio.Companion.Core;
using SyroRio.Companion.Core.Contracts;
using SyroRio.Companion.Core.Hosting;
using SyroRio.Companion.Core.Launch;
using SyroRio.Companion.Core.Pairing;
using SyroRio.Companion.Core.Platform;

[assembly: AvaloniaTestApplication(typeof(SyroRio.Companion.Tests.AppTests))]

namespace SyroRio.Companion.Tests;

public class AppTests
{
    /// <summary>
    /// Shared by every test in the process and never cleared. Tests therefore look at the last
    /// window of a type, or compare counts taken before and after an action, rather than at the
    /// list's full contents.
    /// </summary>
    private static readonly List<Window> Opened = new();
    private static readonly ServerAssignment Assignment = new() { ContestId = "cup", MatchId = "m1", IpAddress = "10.0.0.5", GamePort = 27015 };

    /// <summary>
    /// Runs once when the type loads. The handler then fires for every Window subclass that opens,
    /// including dialogs the tray opens without the test asking.
    /// </summary>
    static AppTests() => Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => Opened.Add(window));

    /// <summary>
    /// Found through the assembly attribute above. Configuring App.App with the headless platform
    /// means no display is needed.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Register does nothing, so building the tray registers no URI scheme on the machine.
    /// </summary>
    private sealed class NoRegistrar : IUriSchemeRegistrar
    {
        public void Register() { }
    }

    /// <summary>
    /// Minimal host environment. "Production" is the value the About window shows in its
    /// environment line, as the About test checks.
    /// </summary>
    private sealed class Environment : IHostEnvironment
    {
        public string EnvironmentName { get; set; } = "Production";
        public string ApplicationName { get; set; } = "SyroRio.Companion";
        public string ContentRootPath { get; set; } = "";
        public Microsoft.Extensions.FileProviders.IFileProvider ContentRootFileProvider { get; set; } = null!;
    }

    /// <summary>
    /// Initialize runs before the service starts. Awaiting ExecuteTask waits for the service's
    /// background startup, so each test begins from the settled unpaired state. That state holds
    /// because the fake pairing has no credential and the folder is empty. The caller owns the
    /// returned TempDir and must dispose it.
    /// </summary>
    private static async Task<(TrayController Tray, FakePairing Pairing, FakeLive Live, TempDir Dir)> TrayAsync()
    {
        var dir = new TempDir();
        var pairing = new FakePairing();
        var live = new FakeLive();
        var companion = new CompanionService(dir.Credentials(pairing), live,
            new FakeContests(), new FakeConfirmation(), new FakeLauncher(), new FakeReporter(), new MemoryPreferences(),
            NullLogger<CompanionService>.Instance);
        var tray = new TrayController(companion, new WindowsAutoStartManager(), new NoRegistrar(), new Environment(),
            Options.Create(new CompanionOptions { WebsiteUrl = "https://syrorio.test/" }), NullLogger<TrayController>.Instance);
        tray.Initialize();
        await companion.StartAsync(CancellationToken.None);
        await companion.ExecuteTask!;
        return (tray, pairing, live, dir);
    }

    /// <summary>
    /// Reads the first tray icon registered on the running application. It only works after
    /// TrayAsync has created one.
    /// </summary>
    private static NativeMenu Menu() => TrayIcon.GetIcons(Application.Current!)![0].Menu!;

    /// <summary>
    /// The first menu item carries the status text, such as the failure message the refused-code
    /// test waits for.
    /// </summary>
    private static string? StatusLine() => ((NativeMenuItem)Menu().Items[0]).Header;

    /// <summary>
    /// Headers must match exactly, including the ellipsis character in the pair item. First throws
    /// when no item has that header.
    /// </summary>
    private static NativeMenuItem Item(string header) => Menu().Items.OfType<NativeMenuItem>().First(i => i.Header == header);

    /// <summary>
    /// Raises the item's Clicked event through Avalonia's exporter bridge, because the headless
    /// platform has no real menu to click.
    /// </summary>
    private static void Click(string header) => ((INativeMenuItemExporterEventsImplBridge)Item(header)).RaiseClicked();

    [AvaloniaFact]
    public async Task A_pair_link_pairs_through_the_dialog_and_a_join_link_subscribes()
    {
        var (tray, pairing, live, dir) = await TrayAsync();
        using var _ = dir;
        // Setting Redeemed makes the fake accept any code. Left null, as in the next test, every
        // code is refused.
        pairing.Redeemed = new DeviceCredential { Token = "opaque" };
        tray.HandleDeepLink("syrorio://pair/GOOD");

        // The dialog's title changes to the success text once pairing finishes. Waiting on the
        // last PairingDialog's title therefore waits for the whole redeem round trip.
        await CompanionServiceTests.WaitUntil(() => Opened.OfType<PairingDialog>().LastOrDefault()?.Title == "SyroRio device paired");
        // Gives menu updates that follow pairing a moment to land before the enabled states are
        // read.
        await Task.Delay(50);
        Assert.Equal("GOOD", pairing.Code);
        Assert.False(Item("Pair this device…").IsEnabled);
        Assert.True(Item("Unpair this device").IsEnabled);

        // The path segment after join is the contest id passed to the live client's subscribe.
        tray.HandleDeepLink("syrorio://join/summer");
        await CompanionServiceTests.WaitUntil(() => live.Subscribed.Contains("summer"));
    }

    [AvaloniaFact]
    public async Task A_refused_code_says_try_again_and_an_empty_code_is_ignored()
    {
        var (tray, pairing, _, dir) = await TrayAsync();
        using var _d = dir;
        tray.HandleDeepLink("syrorio://pair/WRONG");
        // Redeemed is null here, so the fake refuses the code and the status line reports the
        // failure.
        await CompanionServiceTests.WaitUntil(() => StatusLine() == "Pairing failed — try again from the website.");
        Assert.Equal("SyroRio pairing failed", Opened.OfType<PairingDialog>().Last().Title);

        // Counting windows first lets the check ignore dialogs left open by earlier tests.
        var dialogs = Opened.Count;
        // An empty code still parses as a Pair link with an empty value. The tray drops it without
        // opening a dialog or calling redeem, which is why Code still holds "WRONG".
        tray.HandleDeepLink("syrorio://pair/");
        // Nothing signals that nothing happened, so the test waits a fixed 100 ms before
        // asserting.
        await Task.Delay(100);
        Assert.Equal(dialogs, Opened.Count);
        Assert.Equal("WRONG", pairing.Code);
    }

    [AvaloniaFact]
    public async Task Open_links_and_items_open_the_pair_page_while_unpaired_and_the_website()
    {
        var (tray, _, _, dir) = await TrayAsync();
        using var _d = dir;
        var log = Path.Combine(dir.Path, "opened.log");
        var handler = Path.Combine(dir.Path, "xdg-open");
        // The shell script appends its first argument, the URI being opened, as one line of the
        // log. The user-execute bit makes the script runnable.
        File.WriteAllText(handler, $"#!/bin/sh\necho \"$1\" >> '{log}'\n");
        File.SetUnixFileMode(handler, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = System.Environment.GetEnvironmentVariable("PATH");
        // Putting the temp folder first makes this script win over any other xdg-open on PATH. The
        // finally block restores PATH so later tests are unaffected.
        System.Environment.SetEnvironmentVariable("PATH", dir.Path + ":" + path);
        try
        {
            tray.HandleDeepLink("syrorio://open");
            // The log only exists after the first write, so its existence means the open link
            // reached the opener.
            await CompanionServiceTests.WaitUntil(() => File.Exists(log));
            Click("Open SyroRio");
            await CompanionServiceTests.WaitUntil(() => File.ReadAllLines(log).Length == 2);
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("PATH", path);
        }
        // While unpaired, the open link goes to the pair page under the configured website, and
        // the menu item goes to the site root.
        Assert.Equal(["https://syrorio.test/pair", "https://syrorio.test/"], File.ReadAllLines(log));
        // The start-on-login item is enabled exactly when running on Windows.
        Assert.Equal(OperatingSystem.IsWindows(), Item("Start on login").IsEnabled);
    }

    [Fact]
    public void A_second_launch_forwards_its_link_to_the_first()
    {
        // A fresh GUID in the name keeps this pair of instances apart from any other run.
        var name = "SyroRioTest" + Guid.NewGuid().ToString("N");
        using var first = new SingleInstance(name);
        using var second = new SingleInstance(name);
        var received = new TaskCompletionSource<string>();
        // The first instance to acquire the name starts the server that receives forwarded links.
        // The second then fails to acquire the name and sends its link to the first instead.
        Assert.True(first.TryAcquire());
        first.StartServer(received.SetResult);

        Assert.False(second.TryAcquire());
        second.SendToPrimary("syrorio://pair/CODE");
        // The five-second bound makes a lost message fail the test instead of hanging it.
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal("syrorio://pair/CODE", received.Task.Result);
    }

    [AvaloniaTheory]
    [InlineData("LaunchButton", true)]
    [InlineData("NotNowButton", false)]
    [InlineData(null, false)]
    public async Task The_confirmation_dialog_answers_launch_not_now_or_escape(string? button, bool launch)
    {
        // Rows: the launch button answers true, while the not-now button and Escape (the null row)
        // answer false.
        var confirmation = new AvaloniaLaunchConfirmation();
        // A title that is only a space falls back to the generic contest text checked below. The
        // server text is the assignment's host and port joined by a colon.
        var answer = confirmation.ConfirmLaunchAsync(new LaunchConfirmationRequest { Assignment = Assignment, ContestTitle = " " });
        var dialog = Opened.OfType<LaunchConfirmationDialog>().Last();
        Assert.Equal("Your next match", dialog.FindControl<TextBlock>("ContestText")!.Text);
        Assert.Equal("10.0.0.5:27015", dialog.FindControl<TextBlock>("ServerText")!.Text);
        // While a dialog is already open, a second request is answered false at once.
        Assert.False(await confirmation.ConfirmLaunchAsync(new LaunchConfirmationRequest { Assignment = Assignment }));

        // Escape goes through a simulated key press, and the buttons through a raised Click routed
        // event.
        if (button is null) dialog.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        else dialog.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(launch, await answer);
    }

    [AvaloniaFact]
    public async Task About_shows_version_and_build_in_one_window_that_escape_closes()
    {
        var (_, _, _, dir) = await TrayAsync();
        using var _d = dir;
        Click("About SyroRio Companion");
        // The second click must reuse the window: Assert.Single over visible AboutWindows fails if
        // another one opened.
        Click("About SyroRio Companion");
        var about = Assert.Single(Opened.OfType<AboutWindow>(), w => w.IsVisible);
        Assert.Equal("Production", about.FindControl<TextBlock>("EnvironmentText")!.Text);

        // Built directly to check version splitting. Text before the first '+' is the version, and
        // the rest ("abc+x") is the build, which makes the build panel visible.
        var split = new AboutWindow("1.4.0+abc+x", "Staging");
        Assert.Equal("1.4.0", split.FindControl<SelectableTextBlock>("VersionText")!.Text);
        Assert.Equal("abc+x", split.FindControl<SelectableTextBlock>("BuildText")!.Text);
        Assert.True(split.FindControl<StackPanel>("BuildPanel")!.IsVisible);

        // After Escape the window is no longer visible.
        about.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(about.IsVisible);
    }
}
