/*
 * A user control whose content comes entirely from its paired XAML, loaded at construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Dalvidex.Views;

public partial class InfoView : UserControl
{
    public InfoView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds this control's children from the markup and attaches them to this instance.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
