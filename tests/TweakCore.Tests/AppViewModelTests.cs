using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Dalvidex.Core;
using Dalvidex.ViewModels;
using Xunit;

namespace TweakCore.Tests;

/// <summary>Das View-Modell, wie App es baut – ohne Sitzung, denn der Lizenz-Stand-in lehnt immer ab.</summary>
public class AppViewModelTests
{
    [AvaloniaFact]
    public void RefreshStats_scores_applied_tweaks_and_fills_the_category_rows()
    {
        var vm = new AppViewModel();
        var general = vm.Tweaks.Where(t => t.Group == TweakGroups.Allgemein && !t.IsAction).ToList();
        var counted = vm.Tweaks.Count(t => !t.IsAction);
        general[0].SetFromScan(true);
        general[1].SetFromScan(true);
        general[2].SetFromScan(null, unavailable: true);
        foreach (var t in vm.Tweaks.Where(t => t.Group == TweakGroups.Fortnite && !t.IsAction)) t.SetFromScan(true);
        var fortnite = vm.Tweaks.Count(t => t.Group == TweakGroups.Fortnite && !t.IsAction);

        vm.RefreshStats();

        Assert.Equal(counted, vm.TotalCount);
        Assert.Equal(2 + fortnite, vm.AppliedCount);
        Assert.Equal(counted - 2 - fortnite - 1, vm.OpenCount);
        Assert.Equal((int)Math.Round((2.0 + fortnite) / (counted - 1) * 100), vm.Score);
        Assert.Equal(5, vm.Categories.Count);
        var gen = vm.Categories[0];
        Assert.Equal((Loc.Group(TweakGroups.Allgemein), 2, general.Count, false), (gen.Name, gen.Applied, gen.Total, gen.IsLocked));
        Assert.True(vm.Categories[4].IsLocked);                 // Fortnite ist Pro
        Assert.Equal(0, vm.Categories[4].Percent);
        Assert.Equal(general.Count.ToString(), vm.Nav.Single(n => n.Arg == TweakGroups.Allgemein).Badge);
        Assert.True(vm.FortniteChecks[1].Ok);                   // game.priority an
    }

    [AvaloniaFact]
    public void Toggle_without_a_session_is_refused_and_nothing_runs()
    {
        var vm = new AppViewModel();
        var tweak = vm.Tweaks.First(t => t.Id == "gen.showext");
        tweak.SetFromScan(false);
        tweak.IsOn = true;                                      // Klick des Anwenders
        Dispatcher.UIThread.RunJobs();
        Assert.False(tweak.IsOn);
        Assert.False(tweak.IsBusy);
        Assert.Equal(Loc.T("licRelog"), vm.ToastText);
        Assert.Empty(vm.Activity);
    }

    [AvaloniaFact]
    public async Task Windows_jobs_refuse_without_a_session_or_outside_the_tier()
    {
        var vm = new AppViewModel();
        foreach (var t in vm.Tweaks) t.SetFromScan(false);
        await vm.ApplyGroupAsync(TweakGroups.Allgemein, true);
        Assert.Equal(Loc.T("licRelog"), vm.ToastText);
        Assert.DoesNotContain(vm.Tweaks, t => t.IsOn || t.IsBusy);

        foreach (var job in new Func<Task>[] { vm.StartIntegrityAsync, vm.StartCleanupAsync, vm.CreateRestorePointAsync,
                                               () => vm.ApplyServicePresetAsync(3) })
        {
            vm.ShowToast("", "info");
            await job();
            Assert.Equal(Loc.T("licRelog"), vm.ToastText);
        }
        vm.RestoreBackup(new BackupItem { Name = "registry-20260101-000000.reg" });
        Assert.False(vm.ConfirmVisible);
        Assert.Equal("idle", vm.IntegritySteps[0].Status);
        Assert.Equal(Loc.T("clnIdle"), vm.CleanupStatus);

        // Dienste und Debloat sind Pro-Seiten: in der Freistufe bleibt der Schalter, wie er war.
        vm.Services[0].IsDisabled = true;
        Assert.False(vm.Services[0].IsDisabled);
        vm.ServiceBundlesUi[0].IsOn = true;
        Assert.False(vm.ServiceBundlesUi[0].IsOn);
        vm.Apps[0].SetFromScan(true);
        vm.Apps[0].IsInstalled = false;
        Assert.True(vm.Apps[0].IsInstalled);
        Assert.Equal(Loc.T("tierLockedToast"), vm.ToastText);
    }

    [AvaloniaFact]
    public void ChangeLanguage_switches_nav_titles_and_row_texts_live()
    {
        var vm = new AppViewModel();
        var tweak = vm.Tweaks.First(t => t.Id == "gen.hibernate");
        var service = vm.Services.First(s => s.Entry.Id == "s.diagtrack");
        var seen = new List<string?>();
        tweak.PropertyChanged += (_, e) => seen.Add(e.PropertyName);
        vm.PropertyChanged += (_, e) => seen.Add(e.PropertyName);
        try
        {
            vm.ChangeLanguage("en");
            Assert.True(vm.IsEnglish);
            Assert.Equal(LocUi.En["nav_home"], vm.Nav[0].Title);
            Assert.Equal(LocUi.En["grp_Datenschutz"], vm.Nav.Single(n => n.Arg == TweakGroups.Datenschutz).Title);
            Assert.Equal(LocCatalog.En["gen.hibernate.t"], tweak.Title);
            Assert.Contains(nameof(TweakViewModel.Title), seen);
            Assert.Equal(LocCatalog.En["s.diagtrack.t"], service.Name);
            Assert.Equal(LocUi.En["intSfc"], vm.IntegritySteps.Single(s => s.Id == "sfc").Label);
            Assert.Equal(LocUi.En["tierFreeHint"], vm.TierHint);
            Assert.Equal(string.Format(LocUi.En["progressActive"], vm.AppliedCount, vm.TotalCount), vm.ProgressText);
            Assert.Contains(nameof(AppViewModel.ProgressText), seen);
            Assert.Equal("en", File.ReadAllText(Path.Combine(Paths.DataDir, "lang.txt")));
        }
        finally { vm.ChangeLanguage("de"); }
        Assert.Equal("Ruhezustand aus", tweak.Title);
        Assert.Equal(LocUi.De["nav_home"], vm.Nav[0].Title);
    }

    [AvaloniaFact]
    public void Pro_page_in_the_free_tier_stays_locked_with_a_toast()
    {
        var vm = new AppViewModel();
        var start = vm.SelectedNav;
        var services = vm.Nav.Single(n => n.Kind == "services");
        Assert.True(services.IsLocked && services.ShowLock && !services.HasBadge);
        vm.SelectNav(services);
        Assert.Same(start, vm.SelectedNav);
        Assert.Equal(Loc.T("tierLockedToast"), vm.ToastText);
        var bios = vm.Nav.Single(n => n.Kind == "bios");
        vm.SelectNav(bios);
        Assert.Same(bios, vm.SelectedNav);
        Assert.True(bios.IsSelected && !start!.IsSelected);
    }

    [AvaloniaFact]
    public void Backup_list_shows_the_backups_of_the_old_profile_folder()
    {
        var vm = new AppViewModel();
        var config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var fresh = Path.Combine(Path.GetTempPath(), "galtetro-legacy-" + Guid.NewGuid());
        Directory.CreateDirectory(Path.Combine(fresh, "TweakCore", "backups"));
        File.WriteAllText(Path.Combine(fresh, "TweakCore", "backups", "registry-20250101-120000.reg"), "Windows Registry Editor Version 5.00");
        try
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", fresh);
            vm.RefreshBackups();
            Assert.Equal("registry-20250101-120000.reg", Assert.Single(vm.Backups).Name);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); }
    }

    [AvaloniaFact]
    public async Task Rescan_reads_every_row_and_reports_it()
    {
        var vm = new AppViewModel();
        await vm.RefreshAsync();
        Dispatcher.UIThread.RunJobs();
        Assert.NotEqual(Loc.T("notYet"), vm.LastScanText);
        Assert.Equal(Loc.T("scanDone"), vm.Activity[0].Text);
        Assert.DoesNotContain(vm.Tweaks, t => t.IsOn);         // Vorschau-Modus: nichts ist gesetzt
        Assert.Equal(vm.Apps.Count - (vm.Apps.Count + 2) / 3, vm.Apps.Count(a => a.IsInstalled));
        Assert.Equal(5, vm.Categories.Count);
        Assert.False(vm.IsBusy);
    }

    [AvaloniaFact]
    public async Task Sign_out_keeps_the_lock_and_forgets_the_session()
    {
        var vm = new AppViewModel();
        License.StoreSession(new string('A', 64), "42", "Spieler");
        Assert.True(License.HasStoredActivation);
        await vm.SignOutAsync();
        Assert.True(vm.IsLocked);
        Assert.False(License.HasStoredActivation);
        Assert.False(File.Exists(License.LicenseFilePath));
        Assert.Equal(Loc.T("signedOut"), vm.Activity[0].Text);
        Assert.False(vm.HasAccount);
    }
}
