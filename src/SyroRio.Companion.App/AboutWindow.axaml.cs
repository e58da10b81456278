/*
 * Shows an about dialog. Loading the layout wires both buttons to close the window and picks a
 * menu bar or system tray hint by platform. The two-argument constructor then fills in version,
 * environment and an optional build. On opening, the window is kept on screen, activated and
 * focused on Done, and Escape closes it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace SyroRio.Companion.App;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the layout is loaded before the named controls
    /// below are looked up.
    /// </summary>
    public AboutWindow(string version, string environment) : this()
    {
        // Splits at the first '+' only: "1.4.0+abc+x" gives version "1.4.0" and build "abc+x".
        // Without a '+', the build panel stays hidden.
        var parts = version.Split('+', 2);
        this.FindControl<SelectableTextBlock>("VersionText")!.Text = parts[0];
        this.FindControl<TextBlock>("EnvironmentText")!.Text = environment;

        if (parts.Length == 2)
        {
            this.FindControl<SelectableTextBlock>("BuildText")!.Text = parts[1];
            this.FindControl<StackPanel>("BuildPanel")!.IsVisible = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Leaves Escape alone when a child control has already handled it.
        if (e.Handled || e.Key != Key.Escape)
            return;

        Close();
        e.Handled = true;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        DialogLayout.ConstrainToScreen(this);
        Activate();
        // Focus goes to Done only after activation, so the newly active window starts with
        // keyboard focus on that button.
        this.FindControl<Button>("DoneButton")!.Focus();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("DoneButton")!.Click += (_, _) => Close();
        this.FindControl<TextBlock>("LocationText")!.Text = OperatingSystem.IsMacOS()
            ? "Find launcher preferences and pairing controls in the menu bar."
            : "Find launcher preferences and pairing controls in the system tray.";
    }
}
