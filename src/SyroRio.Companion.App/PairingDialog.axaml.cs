/*
 * A window that shows pairing in progress, then switches to a success or failure state when
 * Complete is called, focusing the confirm button and closing itself after 8 or 10 seconds.
 * InitializeComponent loads the XAML and looks up the named controls into fields that the other
 * members use. Two one-shot dispatcher timers are kept, one for re-activation and one for
 * auto-dismiss. Each is replaced on reuse and disposed on close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace SyroRio.Companion.App;

public partial class PairingDialog : Window
{
    private static readonly TimeSpan FailureVisibleFor = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan SuccessVisibleFor = TimeSpan.FromSeconds(8);
    private IDisposable? _activationTimer;
    /// <summary>
    /// Set in OnClosed so a late Complete call returns early instead of updating controls or
    /// starting a new dismiss timer.
    /// </summary>
    private bool _closed;
    private TextBlock _detailText = null!;
    private IDisposable? _dismissTimer;
    private Button _doneButton = null!;
    private TextBlock _nextStepText = null!;
    private ProgressBar _progress = null!;
    private TextBlock _stateHintText = null!;
    private TextBlock _statusText = null!;
    private TextBlock _titleText = null!;

    public PairingDialog() => InitializeComponent();

    public void Complete(bool success, string message)
    {
        if (_closed) return;
        _progress.IsIndeterminate = false;
        _progress.IsVisible = false;
        _statusText.Text = success ? "ACCOUNT LINKED" : "ACTION NEEDED";
        _statusText.Foreground = (IBrush?)this.FindResource(success ? "CompanionCyan" : "CompanionAlert");
        _titleText.Text = success ? "Device paired." : "Let's try that again.";
        Title = success ? "SyroRio device paired" : "SyroRio pairing failed";
        _detailText.Text = message;
        _stateHintText.Text = success ? "Ready for your next match" : "Open SyroRio to pair again";
        _nextStepText.Text = success
            ? "Keep Companion running. It will pick up your next server assignment."
            : "Request a new pairing link from the website, then open it on this device.";
        _doneButton.IsVisible = true;
        _doneButton.Content = success ? "Done" : "Got it";
        BringForward();
        _doneButton.Focus();
        // Disposing the earlier timer makes a second Complete restart the countdown rather than
        // leave two pending Close calls.
        _dismissTimer?.Dispose();
        _dismissTimer = DispatcherTimer.RunOnce(Close, success ? SuccessVisibleFor : FailureVisibleFor);
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _activationTimer?.Dispose();
        _dismissTimer?.Dispose();
        base.OnClosed(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Base runs first, so Escape closes the window only when no focused child has already
        // handled the key.
        base.OnKeyDown(e);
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
        BringForward();
    }

    private void BringForward()
    {
        // The window is activated now and again after 150 ms. Disposing the old timer first keeps
        // at most one pending re-activation when this is called repeatedly.
        Activate();
        _activationTimer?.Dispose();
        _activationTimer = DispatcherTimer.RunOnce(Activate, TimeSpan.FromMilliseconds(150));
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        _detailText = this.FindControl<TextBlock>("DetailText")!;
        _doneButton = this.FindControl<Button>("DoneButton")!;
        _nextStepText = this.FindControl<TextBlock>("NextStepText")!;
        _progress = this.FindControl<ProgressBar>("Progress")!;
        _stateHintText = this.FindControl<TextBlock>("StateHintText")!;
        _statusText = this.FindControl<TextBlock>("StatusText")!;
        _titleText = this.FindControl<TextBlock>("TitleText")!;

        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
        _doneButton.Click += (_, _) => Close();
        this.FindControl<TextBlock>("FooterText")!.Text = OperatingSystem.IsMacOS()
            ? "Companion runs quietly in your menu bar."
            : "Companion runs quietly in your system tray.";
    }
}
