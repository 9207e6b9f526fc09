/*
 * Code-behind for the main window. It picks up an AppViewModel from the DataContext, listens for
 * its navigation requests, builds the matching page view for each NavItem and hands it back
 * through SetPage. The sidebar items are built in code, with bindings to NavItem properties. A
 * pointer press on an item calls SelectNav on the view model. Startup work runs once the window
 * has opened, and an exception from it is logged instead of being thrown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Styling;
using System.IO;
using Dalvidex.ViewModels;

namespace Dalvidex.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The attached view model is kept here so that Attach can unsubscribe from it when the
    /// DataContext changes.
    /// </summary>
    private AppViewModel? _vm;

    public MainWindow()
    {
        InitializeComponent();
        NavList.ItemTemplate = CreateNavItemTemplate();
        DataContextChanged += (_, _) => Attach();
        // StartupAsync runs only if an AppViewModel is already attached when the window opens. The
        // catch stops an exception from escaping this async event handler.
        Opened += async (_, _) =>
        {
            try { if (_vm != null) await _vm.StartupAsync(); }
            catch (System.Exception ex) { Dalvidex.Core.Log.Write("Start: " + ex); }
        };
    }

    // Die erste Seite wählt das View-Modell schon im Konstruktor – sie wird hier nachgeholt.
    private void Attach()
    {
        // Unsubscribe first, so that a replaced view model no longer swaps pages and a reassigned
        // one does not get a second handler.
        if (_vm != null) _vm.NavigationRequested -= ShowPage;
        _vm = DataContext as AppViewModel;
        if (_vm == null) return;
        _vm.NavigationRequested += ShowPage;
        if (_vm.SelectedNav is { } selected) ShowPage(selected);
    }

    private void ShowPage(NavItem item)
    {
        if (_vm is not { } vm) return;
        // Any unrecognised Kind falls back to the dashboard. A "group" item without an Arg opens
        // the Allgemein group.
        Control page = item.Kind switch
        {
            "group" => new TweakGroupView(vm, item.Arg ?? Dalvidex.Core.TweakGroups.Allgemein),
            "bios" => new BiosView(),
            "services" => new ServicesView(),
            "debloat" => new DebloatView(),
            "restore" => new RestoreView(),
            "info" => new InfoView(),
            _ => new DashboardView(),
        };
        page.DataContext = vm;
        // For groups, the title and subtitle come from PageText.ForGroup, using an empty string
        // when Arg is null. Every other page uses the item's own title with an empty subtitle.
        var (title, subtitle) = item.Kind == "group" ? PageText.ForGroup(item.Arg ?? "") : (item.Title, "");
        vm.SetPage(title, subtitle, page);
    }

    private void NavItem_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The sender's DataContext is the NavItem the template was bound to. Presses are ignored
        // until a view model is attached.
        if ((sender as Control)?.DataContext is NavItem item && _vm != null)
            _vm.SelectNav(item);
    }

    private IDataTemplate CreateNavItemTemplate()
    {
        // The template accepts any item and builds a new control for each one. Its bindings
        // resolve against that item.
        return new FuncDataTemplate<object>((_, _) => CreateNavItem());
    }

    private Control CreateNavItem()
    {
        var item = new Border
        {
            Margin = new Thickness(0, 1, 0, 1),
            Height = 34
        };
        item.Classes.Add("navitem");
        // The selected and locked style classes are toggled from the item's boolean properties, so
        // styles can target them.
        item.BindClass("selected", new Binding("IsSelected"), null);
        item.BindClass("locked", new Binding("IsLocked"), null);
        // Direct and Bubble routing let presses on the icon or text bubble up to this border.
        item.AddHandler(PointerPressedEvent, NavItem_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        item.Bind(IsEnabledProperty, new Binding("IsAvailable"));
        item.Bind(ToolTip.TipProperty, new Binding("LockHint"));

        // The columns hold the icon, a stretching title, and a right column shared by the badge,
        // the PRO marker and the selection bar.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        item.Child = grid;

        var icon = new Avalonia.Controls.Shapes.Path
        {
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(11, 0, 0, 0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icon"));
        grid.Children.Add(icon);

        var title = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 1);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        grid.Children.Add(title);

        var badge = new Border
        {
            Margin = new Thickness(6, 0, 12, 0)
        };
        badge.Classes.Add("badge");
        Grid.SetColumn(badge, 2);
        badge.Bind(IsVisibleProperty, new Binding("HasBadge"));
        var badgeText = new TextBlock
        {
            FontSize = 9.5,
            FontWeight = FontWeight.SemiBold
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        // The resource observable keeps the foreground in step if the TextSecondary resource
        // changes.
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("TextSecondary"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        var proBadge = new Border
        {
            Margin = new Thickness(6, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        proBadge.Classes.Add("probadge");
        // This shares column 2 with the count badge. HasBadge and ShowLock decide which of the two
        // is shown.
        Grid.SetColumn(proBadge, 2);
        proBadge.Bind(IsVisibleProperty, new Binding("ShowLock"));
        proBadge.Bind(ToolTip.TipProperty, new Binding("LockHint"));
        var proText = new TextBlock
        {
            Text = "PRO",
            FontSize = 9,
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 0.5
        };
        proText.Bind(TextBlock.ForegroundProperty, proText.GetResourceObservable("TextMuted"));
        proBadge.Child = proText;
        grid.Children.Add(proBadge);

        // The bar sits against the right edge, 4 units from it, and is shown only for the selected
        // item.
        var selectionBar = new Border
        {
            Margin = new Thickness(0, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        selectionBar.Classes.Add("navbar");
        Grid.SetColumn(selectionBar, 2);
        selectionBar.Bind(IsVisibleProperty, new Binding("IsSelected"));
        grid.Children.Add(selectionBar);

        return item;
    }
}
