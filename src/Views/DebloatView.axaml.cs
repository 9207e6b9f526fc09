/*
 * Shows the AppViewModel's apps as cards, filtered by a level tab and a search box. Each
 * data-context change runs Attach, which finds the named controls, binds the card host to one
 * shared observable collection, rebuilds the tabs and renders. Tab clicks and search edits update
 * _level or _query, then call Render to refill that collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Dalvidex.Core;
using Dalvidex.ViewModels;

namespace Dalvidex.Views;

/// <summary>
/// Debloat tab code-behind. Catalog data lives in the AppViewModel; this view
/// only builds the level tabs, filters the card list and applies the selection.
/// </summary>
public partial class DebloatView : UserControl
{
    private readonly ObservableCollection<DebloatViewModel> _visible = new();
    private readonly System.Collections.Generic.List<Button> _tabButtons = new();
    private AppViewModel? _vm;
    private ItemsControl? _cards;
    private StackPanel? _tabs;
    private TextBox? _search;
    private string _query = "";
    private int _level;
    /// <summary>
    /// Attach runs on every data-context change, so this flag keeps the search handler from being
    /// subscribed more than once.
    /// </summary>
    private bool _attached;

    public DebloatView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach();
    }

    private void Attach()
    {
        _vm = DataContext as AppViewModel;
        // With no AppViewModel, nothing is bound and Render does nothing.
        if (_vm is null) return;
        _cards = this.FindControl<ItemsControl>("CardsHost");
        if (_cards is not null) _cards.ItemsSource = _visible;
        _tabs = this.FindControl<StackPanel>("TabHost");
        _search = this.FindControl<TextBox>("SearchBox");
        if (!_attached)
        {
            _attached = true;
            if (_search is not null)
                _search.TextChanged += (_, _) =>
                {
                    _query = _search.Text ?? "";
                    Render();
                };
        }
        BuildTabs();
        Render();
    }

    private void BuildTabs()
    {
        if (_tabs is null) return;
        _tabs.Children.Clear();
        _tabButtons.Clear();
        (string Label, int Level)[] defs =
        {
            (Loc.T("all"), 0),
            (Loc.T("safe"), 1),
            (Loc.T("advanced"), 2),
            (Loc.T("caution"), 3),
        };
        foreach (var (label, lvl) in defs)
        {
            var b = new Button { Content = label, Padding = new(10, 0) };
            b.Classes.Add("tab");
            // Tabs are rebuilt on each attach, so the current _level keeps its highlight.
            if (lvl == _level) b.Classes.Add("active");
            // Each handler captures its own lvl and button from the loop.
            b.Click += (_, _) =>
            {
                _level = lvl;
                foreach (var tb in _tabButtons) tb.Classes.Remove("active");
                b.Classes.Add("active");
                Render();
            };
            _tabButtons.Add(b);
            _tabs.Children.Add(b);
        }
    }

    private void Render()
    {
        if (_vm is null) return;
        // Level 0 keeps all apps. Example: on level 2 with query "cam", a level-2 app named
        // "Camera" is kept because matching ignores case. A blank query keeps every app at that
        // level.
        var vis = _vm.Apps
            .Where(a => _level == 0 || a.Level == _level)
            .Where(a => string.IsNullOrWhiteSpace(_query) ||
                        a.Name.Contains(_query, System.StringComparison.OrdinalIgnoreCase) ||
                        a.Description.Contains(_query, System.StringComparison.OrdinalIgnoreCase));
        // Refilling the bound collection is what updates the cards on screen.
        _visible.Clear();
        foreach (var a in vis) _visible.Add(a);
    }
}
