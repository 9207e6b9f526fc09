using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Dalvidex.Core;
using Dalvidex.ViewModels;
using Dalvidex.Views;
using Xunit;

namespace TweakCore.Tests;

public class CatalogTests
{
    private static readonly string[] Prefixes = { "gen.", "adv.", "net.", "priv.", "game." };

    [Fact]
    public void Catalog_holds_every_tweak_id_of_LocCatalog_once_with_its_texts()
    {
        var ids = TweakCatalog.All.Select(t => t.Id).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());
        var named = LocCatalog.En.Keys.Where(k => Prefixes.Any(k.StartsWith))
            .Select(k => k[..k.LastIndexOf('.')]).Distinct().OrderBy(x => x).ToList();
        Assert.Equal(165, named.Count);
        Assert.Equal(named, ids.OrderBy(x => x).ToList());
        foreach (var t in TweakCatalog.All)
        {
            Assert.True(Loc.CatalogHas(t.Id, "t") && Loc.CatalogHas(t.Id, "d"), t.Id);
            Assert.Equal(t.Warning != null, Loc.CatalogHas(t.Id, "w"));
            Assert.Equal(t.Warning != null || t.Risk == TweakRisk.Danger, t.Risk != TweakRisk.None);
            Assert.NotEqual("other", Tier.PageOfGroup(t.Group));
            Assert.Equal(Prefixes.Single(p => t.Id.StartsWith(p)) switch
            {
                "gen." => TweakGroups.Allgemein, "adv." => TweakGroups.Erweitert, "net." => TweakGroups.Netzwerk,
                "priv." => TweakGroups.Datenschutz, _ => TweakGroups.Fortnite,
            }, t.Group);
            Assert.NotEqual("tag_" + t.Tag, Loc.T("tag_" + t.Tag));
        }
        Assert.True(TweakCatalog.All.Single(t => t.Id == "game.config").HasPicker);
        Assert.Equal(new[] { "adv.gpumsi", "adv.hvci", "adv.storidle", "adv.vbs", "adv.vbus", "game.hags", "gen.installsvc", "gen.svchost", "net.ipv6" },
            TweakCatalog.All.Where(t => t.NeedsRestart).Select(t => t.Id).OrderBy(x => x, StringComparer.Ordinal));
        Assert.All(new[] { "adv.killbg", "net.flush", "gen.tempclean" },
            id => Assert.True(TweakCatalog.All.Single(t => t.Id == id).IsAction));
        Assert.All(new[] { "adv.vbs", "adv.sehop", "adv.cfg", "game.defexclude" },
            id => Assert.Equal(TweakRisk.Danger, TweakCatalog.All.Single(t => t.Id == id).Risk));
    }

    [Fact]
    public void Execute_without_a_session_refuses_and_writes_nothing()
    {
        var applied = false;
        var tweak = new Tweak { Id = "gen.showext", Title = "t", Description = "d", Apply = _ => applied = true };
        Assert.False(tweak.Execute(true));
        Assert.False(applied);
        Assert.False(TweakCatalog.All.Single(t => t.Id == "gen.hibernate").Execute(true));
    }

    [Fact]
    public void SetSection_and_ReadIni_round_trip_keeps_other_lines_and_encoding()
    {
        var file = Path.Combine(Path.GetTempPath(), "gus-" + Guid.NewGuid() + ".ini");
        File.WriteAllText(file, "[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=True\r\nResolutionSizeX=1920\r\n[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\n", Encoding.Unicode);
        var (text, enc) = FortniteConfig.ReadIni(file);
        Assert.Equal(Encoding.Unicode.WebName, enc.WebName);
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        lines = FortniteConfig.SetSection(lines, "/Script/FortniteGame.FortGameUserSettings", "bUseVSync", "False");
        lines = FortniteConfig.SetSection(lines, "ScalabilityGroups", "sg.TextureQuality", "0");
        lines = FortniteConfig.SetSection(lines, "D3DRHIPreference", "PreferredRHI", "dx11");
        File.WriteAllText(file, string.Join("\r\n", lines), enc);

        var (again, enc2) = FortniteConfig.ReadIni(file);
        Assert.Equal(Encoding.Unicode.WebName, enc2.WebName);
        Assert.Contains("bUseVSync=False", again);
        Assert.DoesNotContain("bUseVSync=True", again);
        Assert.Contains("ResolutionSizeX=1920", again);
        Assert.Contains("sg.ShadowQuality=3\r\nsg.TextureQuality=0", again);
        Assert.EndsWith("[D3DRHIPreference]\r\nPreferredRHI=dx11", again.TrimEnd());
        File.Delete(file);
    }

    [AvaloniaFact]
    public void Picker_saves_only_catalog_keys_and_loads_them_back()
    {
        Assert.Equal(52, FortniteGus.Catalog().Count);   // jede Spec-Zeile hat ihren Wert im Master
        var window = new GusPickerWindow();
        var rows = window.FindControl<ItemsControl>("RowsHost")!.ItemsSource!.Cast<GusRowVm>().ToList();
        Assert.All(rows, r => Assert.True(r.IsOn));   // ohne Auswahldatei: alle
        window.FindControl<Button>("AllOffBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        rows.Single(r => r.Key == "bUseVSync").IsOn = true;
        window.FindControl<Button>("SaveBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(new[] { "bUseVSync" }, FortniteGus.LoadSelection());

        File.AppendAllLines(FortniteGus.SelectionFile, new[] { "NotAKey", "# Kommentar", "sg.ShadowQuality" });
        Assert.Equal(new[] { "bUseVSync", "sg.ShadowQuality" }, FortniteGus.LoadSelection().OrderBy(k => k));
        FortniteGus.SaveSelection(new[] { "NotAKey", "FrameRateLimit" });
        Assert.Equal(new[] { "FrameRateLimit" }, File.ReadAllLines(FortniteGus.SelectionFile));

        // Erkennung: nur die genaue Zeile zählt, nicht FrontendFrameRateLimit=0.000000.
        var ini = FortniteLocation.ConfigFile()!;
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllText(ini, "[/Script/FortniteGame.FortGameUserSettings]\r\nFrameRateLimit=144.000000\r\nFrontendFrameRateLimit=0.000000\r\n");
        Assert.False(FortniteGus.LooksSelectedApplied());
        File.WriteAllText(ini, "[/Script/FortniteGame.FortGameUserSettings]\r\nFrameRateLimit=0.000000\r\n");
        Assert.True(FortniteGus.LooksSelectedApplied());
        File.Delete(ini);
        File.Delete(FortniteGus.SelectionFile);

        // Speichern scheitert (Auswahldatei nicht schreibbar): Meldung, das Fenster bleibt offen.
        var vm = new AppViewModel();
        var owner = new Window { DataContext = vm };
        owner.Show();
        var picker = new GusPickerWindow();
        _ = picker.ShowDialog(owner);
        Directory.CreateDirectory(FortniteGus.SelectionFile);
        picker.FindControl<Button>("SaveBtn")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Directory.Delete(FortniteGus.SelectionFile);
        Assert.Equal((Loc.T("actionFail"), true), (vm.ToastText, picker.IsVisible));
        owner.Close();
    }

    [Fact]
    public void Task_flag_reads_back_the_state_it_writes()
    {
        foreach (var state in new[] { 0x0, 0x1, 0x3, 0x7 })
        {
            Assert.True(TaskFlag.DisabledFrom(TaskFlag.NextState(state, true)));
            Assert.False(TaskFlag.DisabledFrom(TaskFlag.NextState(state, false)));
        }
    }

    [Theory]
    [InlineData("MicrosoftEdgeAutoLaunch_1234", "\"C:\\Program Files\\msedge.exe\" --no-startup-window", true)]
    [InlineData("com.squirrel.Teams.Teams", "Update.exe --processStart Teams.exe", true)]
    [InlineData("Overwolf", "C:\\Overwolf\\OverwolfLauncher.exe", true)]
    [InlineData("Corsair iCUE5 Software", "iCUE.exe --autorun", true)]
    [InlineData("Steam", "\"C:\\Program Files (x86)\\Steam\\steam.exe\" -silent", false)]
    [InlineData("EpicGamesLauncher", "EpicGamesLauncher.exe -silent", false)]
    [InlineData("SecurityHealth", "%windir%\\system32\\SecurityHealthSystray.exe", false)]
    public void Autostart_rule_takes_clutter_and_keeps_steam_and_epic(string name, string command, bool goes)
        => Assert.Equal(goes, AutostartClean.ShouldGo(name, command));
}
