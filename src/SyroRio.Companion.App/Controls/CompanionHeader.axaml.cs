/*
 * Makes the header a drag handle for the window that hosts it. Any left-button press on the
 * control hands the pointer event to that window's move-drag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SyroRio.Companion.App.Controls;

public partial class CompanionHeader : UserControl
{
    public CompanionHeader()
    {
        InitializeComponent();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Right-button and middle-button presses are ignored. So is a press when the control is
        // not hosted in a Window.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            TopLevel.GetTopLevel(this) is Window window)
        {
            window.BeginMoveDrag(e);
        }
    }
}
