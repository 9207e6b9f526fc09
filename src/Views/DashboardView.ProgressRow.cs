/*
 * Builds one fixed-height row showing an item's icon, name, progress bar and percentage, or a
 * "PRO" badge in place of the count. Every value comes from bindings, so the row stays empty until
 * its DataContext supplies Icon, Name, Percent, PercentText, ShowCount and ShowLock.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace Dalvidex.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Static and parameterless, so each call returns a new, independent control tree.
    /// </summary>
    private static Control BuildProgressRow()
    {
        // Column widths: the icon sizes to its content, the name is fixed at 92, the bar fills the
        // remaining width, and the last 38 holds the percent text or badge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,92,*,38"), Height = 25 };

        var icon = new Path { Width = 11, Height = 11, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        icon.Bind(Path.DataProperty, new Binding("Icon"));
        // A dynamic resource keeps the fill tracking theme changes at runtime.
        icon.Bind(Shape.FillProperty, new DynamicResourceExtension("TextMuted"));
        grid.Children.Add(icon);

        var name = new TextBlock { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        name.Classes.Add("small");
        grid.Children.Add(name);

        var bar = new ProgressBar { Height = 5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(bar, 2);
        bar.Classes.Add("compact");
        bar.Bind(ProgressBar.ValueProperty, new Binding("Percent"));
        // The bar and the percent text share the ShowCount flag, so they appear and hide together.
        bar.Bind(Visual.IsVisibleProperty, new Binding("ShowCount"));
        grid.Children.Add(bar);

        var percent = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(percent, 3);
        percent.Bind(TextBlock.TextProperty, new Binding("PercentText"));
        percent.Classes.Add("meta");
        percent.Bind(Visual.IsVisibleProperty, new Binding("ShowCount"));
        grid.Children.Add(percent);

        var badgeText = new TextBlock { Text = "PRO", FontSize = 9, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.5 };
        badgeText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted"));
        var badge = new Border { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Child = badgeText };
        // The badge shares column 3 with the percent text, and ShowLock and ShowCount decide which
        // one is visible; if both are true, both render in the same cell.
        Grid.SetColumn(badge, 3);
        badge.Classes.Add("probadge");
        badge.Bind(Visual.IsVisibleProperty, new Binding("ShowLock"));
        grid.Children.Add(badge);

        return grid;
    }
}
