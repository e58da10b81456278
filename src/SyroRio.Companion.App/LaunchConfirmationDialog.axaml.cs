/*
 * Shows a window asking the user to confirm launching into a match, filling in the contest title
 * (with a fallback) and the server's ip:port from the request. Confirmed becomes true only through
 * the launch button, so callers read it after the window closes.
 */
using System;
using SyroRio.Companion.Core.Launch;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace SyroRio.Companion.App;

public partial class LaunchConfirmationDialog : Window
{
    private IDisposable? _activationTimer;
    /// <summary>
    /// Set in InitializeComponent, which every constructor runs before OnOpened uses it.
    /// </summary>
    private Button _launchButton = null!;

    public LaunchConfirmationDialog()
    {
        InitializeComponent();
    }

    public LaunchConfirmationDialog(LaunchConfirmationRequest request) : this()
    {
        this.FindControl<TextBlock>("ContestText")!.Text =
            string.IsNullOrWhiteSpace(request.ContestTitle)
                ? "Your next match"
                : request.ContestTitle;
        this.FindControl<TextBlock>("ServerText")!.Text =
            $"{request.Assignment.IpAddress}:{request.Assignment.GamePort}";
    }

    public bool Confirmed { get; private set; }

    protected override void OnClosed(EventArgs e)
    {
        _activationTimer?.Dispose();
        base.OnClosed(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only an Escape no earlier handler claimed closes the dialog, leaving Confirmed false.
        if (!e.Handled && e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        DialogLayout.ConstrainToScreen(this);
        Activate();
        // Re-activates once after 150 ms; OnClosed disposes the handle so it does not fire later.
        _activationTimer = DispatcherTimer.RunOnce(Activate, TimeSpan.FromMilliseconds(150));
        _launchButton.Focus();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);

        _launchButton = this.FindControl<Button>("LaunchButton")!;
        _launchButton.Click += (_, _) =>
        {
            Confirmed = true;
            Close();
        };

        this.FindControl<Button>("NotNowButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
    }
}
