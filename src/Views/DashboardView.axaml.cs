/*
 * Code-behind for the dashboard. It attaches a row template to CategoriesHost and toggles between
 * the CPU and RAM chart series. It also routes two buttons to navigation entries in the
 * AppViewModel found in DataContext.
 */
using Avalonia.Controls;
using Dalvidex.ViewModels;
using System;
using System.Linq;

namespace Dalvidex.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
        // This must follow InitializeComponent, which creates CategoriesHost. The template ignores
        // each item's data and returns a fresh BuildProgressRow result for every item.
        CategoriesHost.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildProgressRow());
    }

    private void ChartCpu_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        => ShowSeries("cpu");

    private void ChartRam_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        => ShowSeries("ram");

    private void ShowSeries(string kind)
    {
        // Any kind other than "cpu" shows the RAM series, so exactly one pair of paths and one
        // segment button end up active. Controls that FindControl cannot find are skipped.
        var isCpu = kind == "cpu";
        // No creamos curvas nuevas (se ve peor); simplemente mostramos/ocultamos las existentes.
        foreach (var name in new[] { "CpuArea", "CpuLine" })
            if (this.FindControl<Avalonia.Controls.Shapes.Path>(name) is { } p)
                p.IsVisible = isCpu;
        foreach (var name in new[] { "RamArea", "RamLine" })
            if (this.FindControl<Avalonia.Controls.Shapes.Path>(name) is { } p)
                p.IsVisible = !isCpu;

        if (this.FindControl<Button>("CpuSeg") is { } c) SetActive(c, isCpu);
        if (this.FindControl<Button>("RamSeg") is { } r) SetActive(r, !isCpu);
    }

    private static void SetActive(Button btn, bool active)
    {
        // The Contains check keeps "active" from being added twice on repeated clicks.
        if (active) { if (!btn.Classes.Contains("active")) btn.Classes.Add("active"); }
        else btn.Classes.Remove("active");
    }

    private void OpenInfo_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Nothing happens if DataContext is not an AppViewModel or no entry matches. When several
        // match, the first is selected.
        if (DataContext is AppViewModel app &&
            app.Nav.FirstOrDefault(n => n.Kind == "info") is { } item)
            app.SelectNav(item);
    }

    private void OpenFortnite_Click(object? sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This matches on Arg rather than Kind, against the Fortnite tweak group.
        if (DataContext is AppViewModel app &&
            app.Nav.FirstOrDefault(n => n.Arg == Dalvidex.Core.TweakGroups.Fortnite) is { } item)
            app.SelectNav(item);
    }
}
