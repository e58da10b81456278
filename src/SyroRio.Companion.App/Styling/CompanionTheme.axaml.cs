/*
 * A set of styles whose content is loaded from the matching XAML when it is constructed.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace SyroRio.Companion.App.Styling;

public class CompanionTheme : Styles
{
    public CompanionTheme()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
