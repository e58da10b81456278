using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace SyroRio.Companion.App;

public partial class LaunchNotificationWindow : Window
{
    public LaunchNotificationWindow()
    {
        InitializeComponent();
    }

    public LaunchNotificationWindow(string title, string message, string connectCommand) : this()
    {
        Title = title;
        this.FindControl<TextBlock>("TitleText")!.Text = title;
        this.FindControl<TextBlock>("MessageText")!.Text = message;
        this.FindControl<SelectableTextBlock>("ConnectText")!.Text = connectCommand;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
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
        Activate();
        this.FindControl<Button>("DoneButton")!.Focus();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        this.FindControl<Button>("CloseButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("DoneButton")!.Click += (_, _) => Close();
    }
}
