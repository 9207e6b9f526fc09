/*
 * Builds a services screen from the AppViewModel's service list: a row of category tab buttons and
 * a filtered list of service rows grouped under category headings. The selected category and the
 * search text are held in fields, and every tab click or search edit rebuilds the list through
 * Render. Attach runs whenever the DataContext changes and wires everything up. Preset and restore
 * buttons call view-model actions through SafeAsync.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dalvidex.Core;
using Dalvidex.ViewModels;

namespace Dalvidex.Views;

/// <summary>Dienste-Ansicht: Dienste-Bündel, Profil-Presets und filterbare Dienste-Liste.</summary>
public partial class ServicesView : UserControl
{
    private AppViewModel? _vm;
    private StackPanel? _host;
    private StackPanel? _tabs;
    /// <summary>
    /// Kept so a tab's click handler can remove the active class from every tab before marking
    /// itself.
    /// </summary>
    private readonly List<Button> _tabButtons = [];
    private const string AllCat = "Alle";
    /// <summary>
    /// Holds the raw category key or AllCat, never the localized label, because Render compares it
    /// with each service's Category.
    /// </summary>
    private string _category = AllCat;
    private string _query = "";

    public ServicesView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach();
    }

    private void Attach()
    {
        _vm = DataContext as AppViewModel;
        if (_vm is null) return;
        _host = this.FindControl<StackPanel>("GroupsHost");
        _tabs = this.FindControl<StackPanel>("TabHost");
        if (this.FindControl<TextBox>("SearchBox") is { } search)
            search.TextChanged += (_, _) => { _query = search.Text ?? ""; Render(); };
        BuildTabs();
        Render();
    }

    private void BuildTabs()
    {
        if (_tabs is null || _vm is null) return;
        _tabs.Children.Clear();
        _tabButtons.Clear();
        // AllCat comes first, then categories in order of first appearance, with duplicates
        // skipped; services in A, B, A give tabs Alle, A, B.
        var cats = new List<string> { AllCat };
        foreach (var s in _vm.Services)
            if (!cats.Contains(s.Category)) cats.Add(s.Category);
        foreach (var c in cats)
        {
            var b = new Button { Content = c == AllCat ? Loc.T("all") : Loc.Category(c), Padding = new Avalonia.Thickness(10, 0) };
            b.Classes.Add("tab");
            if (c == _category) b.Classes.Add("active");
            b.Click += (_, _) =>
            {
                _category = c;
                foreach (var t in _tabButtons) t.Classes.Remove("active");
                b.Classes.Add("active");
                Render();
            };
            _tabButtons.Add(b);
            _tabs.Children.Add(b);
        }
    }

    private void Render()
    {
        if (_host is null || _vm is null) return;
        _host.Children.Clear();
        Avalonia.Controls.Templates.IDataTemplate? tpl = null;
        // If the resource is missing, tpl stays null and rows are built without a template.
        if (TryGetResource("ServiceRowTemplate", null, out var t))
            tpl = t as Avalonia.Controls.Templates.IDataTemplate;

        // A whitespace-only query matches everything; otherwise Name, Description or ServiceName
        // must contain it, ignoring case. Groups are sorted by their raw key.
        var groups = _vm.Services
            .Where(s => _category == AllCat || s.Category == _category)
            .Where(s => string.IsNullOrWhiteSpace(_query)
                        || s.Name.Contains(_query, StringComparison.OrdinalIgnoreCase)
                        || s.Description.Contains(_query, StringComparison.OrdinalIgnoreCase)
                        || s.ServiceName.Contains(_query, StringComparison.OrdinalIgnoreCase))
            .GroupBy(s => s.Category)
            .OrderBy(g => g.Key);
        foreach (var g in groups)
        {
            var head = new TextBlock { Text = Loc.Category(g.Key), Margin = new Avalonia.Thickness(2, 8, 0, 2) };
            head.Classes.Add("label");
            _host.Children.Add(head);
            foreach (var svc in g)
                _host.Children.Add(new ContentControl { Content = svc, ContentTemplate = tpl });
        }
        // The query is deferred, so this runs the filter again; with no match, a single notice
        // line is shown.
        if (!groups.Any())
        {
            var empty = new TextBlock { Text = Loc.T("noSvc") };
            empty.Classes.Add("meta");
            _host.Children.Add(empty);
        }
    }

    private async void PresetMin_Click(object? s, RoutedEventArgs e) => await SafeAsync(vm => vm.ApplyServicePresetAsync(1));
    private async void PresetMid_Click(object? s, RoutedEventArgs e) => await SafeAsync(vm => vm.ApplyServicePresetAsync(2));

    /// <summary>
    /// Does nothing without a view model; any exception is logged and turned into an error toast,
    /// so it does not escape the async void click handlers.
    /// </summary>
    private async System.Threading.Tasks.Task SafeAsync(Func<AppViewModel, System.Threading.Tasks.Task> action)
    {
        if (_vm is null) return;
        try { await action(_vm); }
        catch (Exception ex) { Log.Write("ServicesView: " + ex.Message); _vm.ShowToast(Loc.T("actionFail"), "error"); }
    }

    /// <summary>
    /// The level 3 preset runs only after the user confirms a dialog flagged as dangerous.
    /// </summary>
    private void PresetMax_Click(object? s, RoutedEventArgs e)
        => _vm?.AskConfirm(Loc.T("confirmExtreme"), Loc.T("confirmExtremeLong"),
               () => ApplyExtreme(), danger: true);

    private System.Threading.Tasks.Task ApplyExtreme() => SafeAsync(vm => vm.ApplyServicePresetAsync(3));

    private async void RestoreServices_Click(object? s, RoutedEventArgs e)
        => await SafeAsync(vm => vm.RestoreServicesAsync());
}
