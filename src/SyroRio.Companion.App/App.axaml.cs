/*
 * At framework startup on a desktop lifetime, keeps the process running without windows,
 * initializes the tray controller from the service container, routes OS activation events to it,
 * and only then starts the host.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SyroRio.Companion.App.Tray;
using Microsoft.Extensions.DependencyInjection;

namespace SyroRio.Companion.App;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The app keeps running after its last window closes, so closing a dialog does not end
            // the process.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var controller = Program.Services.GetRequiredService<TrayController>();
            controller.Initialize();

            // The feature can be absent on some platforms; the else branch only logs that.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
            {
                Diagnostics.Info("Activation: attached IActivatableLifetime handler.");
                activatable.Activated += (_, e) =>
                {
                    // Only OpenUri and Reopen activations are handled; any other kind is ignored.
                    if (e.Kind == ActivationKind.OpenUri && e is ProtocolActivatedEventArgs open)
                    {
                        Diagnostics.Info("Activation: received OpenUri.");
                        controller.HandleDeepLink(open.Uri.ToString());
                    }
                    else if (e.Kind == ActivationKind.Reopen)
                    {
                        Diagnostics.Info("Activation: received Reopen.");
                        controller.OpenDefaultSurface();
                    }
                };
            }
            else
            {
                Diagnostics.Info("Activation: IActivatableLifetime feature unavailable.");
            }

            // Runs after the tray and activation handler are wired up.
            Program.StartHost();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
