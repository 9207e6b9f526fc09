using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dalvidex;
using Dalvidex.Core;
using Dalvidex.ViewModels;
using Dalvidex.Views;
using Xunit;

namespace TweakCore.Tests;

public class WindowTests
{
    private static (MainWindow Window, AppViewModel Vm) Open()
    {
        var vm = new AppViewModel();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, vm);
    }

    [AvaloniaFact]
    public void Main_window_opens_on_the_dashboard_under_the_sign_in_card_and_builds_each_free_page()
    {
        var (window, vm) = Open();
        Assert.IsType<DashboardView>(vm.CurrentPage);
        Assert.True(window.FindControl<Button>("LoginButton")!.IsEffectivelyVisible);
        Assert.Equal(vm.Nav.Count, window.FindControl<ItemsControl>("NavList")!.ItemCount);

        var expected = new Dictionary<string, Type>
        {
            ["general"] = typeof(TweakGroupView), ["bios"] = typeof(BiosView),
            ["restore"] = typeof(RestoreView), ["info"] = typeof(InfoView), ["start"] = typeof(DashboardView),
        };
        foreach (var item in vm.Nav.Where(n => Tier.FreePages.Contains(n.PageId)).Reverse())
        {
            vm.SelectNav(item);
            Dispatcher.UIThread.RunJobs();
            Assert.IsType(expected[item.PageId], vm.CurrentPage);
            Assert.Same(window, TopLevel.GetTopLevel((Control)vm.CurrentPage!));
        }
        Assert.Equal(LocUi.De["nav_home"], vm.CurrentPageTitle);
        window.Close();
    }

    [AvaloniaFact]
    public void Tweak_page_filters_by_tag_tab_and_search()
    {
        var (window, vm) = Open();
        vm.SelectNav(vm.Nav.Single(n => n.Arg == TweakGroups.Allgemein));
        Dispatcher.UIThread.RunJobs();
        var page = (TweakGroupView)vm.CurrentPage!;
        var cards = page.FindControl<ItemsControl>("CardsHost")!;
        var all = vm.Tweaks.Count(t => t.Group == TweakGroups.Allgemein);
        Assert.Equal(all, cards.ItemCount);
        Assert.Equal(PageText.ForGroup(TweakGroups.Allgemein).Kicker, page.FindControl<TextBlock>("SubtitleText")!.Text);

        var tabs = page.FindControl<StackPanel>("TabHost")!.Children.OfType<Button>().ToList();
        var privacyTab = tabs.Single(b => (string?)b.Tag == "Datenschutz");
        privacyTab.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(vm.Tweaks.Count(t => t.Group == TweakGroups.Allgemein && t.Tag == "Datenschutz"), cards.ItemCount);
        Assert.Contains("active", privacyTab.Classes);

        tabs[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        page.FindControl<TextBox>("SearchBox")!.Text = "ruhezustand";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(new[] { "gen.hibernate" }, cards.ItemsSource!.Cast<TweakViewModel>().Select(t => t.Id));
        window.Close();
    }

    [AvaloniaFact]
    public void Fatal_start_error_is_written_to_startfehler_and_shown()
    {
        var file = App.CrashFile;
        try
        {
            App.ReportFatal("Hauptfenster konnte nicht aufgebaut werden", new InvalidOperationException("kaputt"));
            var text = File.ReadAllText(file);
            Assert.Contains("Galtetro Tweaks 1.3.3", text);
            Assert.Contains("Ursache: Hauptfenster konnte nicht aufgebaut werden", text);
            Assert.Contains("InvalidOperationException: kaputt", text);
            Assert.Contains("Protokoll: " + Paths.LogFile, text);
        }
        finally { File.Delete(file); }

        var window = new StartupErrorWindow("Die Oberfläche konnte nicht aufgebaut werden.", new Exception("boom"));
        window.Show();
        var detail = window.FindControl<SelectableTextBlock>("DetailText")!.Text!;
        Assert.StartsWith("Die Oberfläche konnte nicht aufgebaut werden.", detail);
        Assert.Contains("boom", detail);
        window.Close();
    }
}
