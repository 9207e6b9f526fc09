/*
 * Lists every catalog setting as a row with a checkbox, checked when its key is in the saved
 * selection, and writes the checked keys back on save. The constructor localizes the texts, then
 * builds and binds the rows once; the bulk toggles and save all work on that shared row list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dalvidex.Core;
using Dalvidex.ViewModels;

namespace Dalvidex.Views;

public partial class GusPickerWindow : Window
{
    private readonly ObservableCollection<GusRowVm> _rows = new();

    public GusPickerWindow()
    {
        InitializeComponent();
        Title = Loc.T("gusTitle");
        // Each lookup is null-checked, so a missing named control is skipped instead of throwing.
        if (this.FindControl<TextBlock>("TitleText") is { } titleText) titleText.Text = Loc.T("gusTitle");
        if (this.FindControl<TextBlock>("HintText") is { } hintText) hintText.Text = Loc.T("gusHint");
        if (this.FindControl<Button>("AllOnBtn") is { } allOnBtn) allOnBtn.Content = Loc.T("gusAll");
        if (this.FindControl<Button>("AllOffBtn") is { } allOffBtn) allOffBtn.Content = Loc.T("gusNone");
        if (this.FindControl<Button>("SaveBtn") is { } saveBtn) saveBtn.Content = Loc.T("gusSave");

        var current = FortniteGus.LoadSelection();
        foreach (var s in FortniteGus.Catalog())
        {
            // IsOn starts true only for keys found in the saved selection.
            _rows.Add(new GusRowVm
            {
                Key = s.Key,
                Label = s.Label,
                Detail = s.Section + " / " + s.Key,
                Value = s.Value,
                IsOn = current.Contains(s.Key),
            });
        }
        if (this.FindControl<ItemsControl>("RowsHost") is { } rowsHost) rowsHost.ItemsSource = _rows;
    }

    private void AllOn_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var r in _rows) r.IsOn = true;
    }

    private void AllOff_Click(object? sender, RoutedEventArgs e)
    {
        foreach (var r in _rows) r.IsOn = false;
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The query is lazy, so the rows checked when SaveSelection enumerates it are what
            // gets written.
            var selected = _rows.Where(r => r.IsOn).Select(r => r.Key);
            FortniteGus.SaveSelection(selected);
            if (Owner?.DataContext is AppViewModel vm)
                vm.ShowToast(Loc.T("gusSave"), "ok");
            // Closing happens only after a successful save; on failure the window stays open with
            // its choices intact.
            Close();
        }
        catch (Exception ex)
        {
            Log.Write("GUS picker save: " + ex.Message);
            if (Owner?.DataContext is AppViewModel vm)
                vm.ShowToast(Loc.T("actionFail"), "error");
        }
    }
}
