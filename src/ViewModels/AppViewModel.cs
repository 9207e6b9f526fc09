/*
 * Runs the main window of an Avalonia desktop tool that reads and changes Windows settings,
 * services and installed app packages, and shows live CPU, RAM, disk and firmware data. The
 * constructor builds every list from the catalogs. StartupAsync then checks the program version
 * and any stored session, and CompleteUnlock plus InitializeAsync clear IsLocked, run the first
 * scan and start the two-second monitor. Heavy work runs in Task.Run, and results come back to
 * bound properties through the UI dispatcher. The shared IsBusy flag keeps scans and bulk actions
 * apart, while per-row IsBusy flags guard single toggles. Tier and CatalogUnlock checks are
 * repeated at the navigation, single-toggle and bulk levels.
 */
namespace Dalvidex.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using global::Avalonia.Media;
using Dalvidex.Core;

/// <summary>
/// Setters here use the bool that Set returns as "value changed". Only then do they raise the
/// computed properties that depend on that field, so a repeated assignment of the same value stays
/// quiet.
/// </summary>
public sealed class AppViewModel : ObservableObject
{
    /// <summary>
    /// Two-second sampler created in the constructor and started only by StartMonitor, which runs
    /// after the first scan. A DispatcherTimer ticks on the UI thread, so TickMonitor can write
    /// bound properties and collections directly.
    /// </summary>
    private readonly global::Avalonia.Threading.DispatcherTimer _monitor;
    /// <summary>
    /// Hides the toast 3.5 s after the last ShowToast. The tick stops the timer itself, so the
    /// timer fires once per toast instead of repeating.
    /// </summary>
    private readonly global::Avalonia.Threading.DispatcherTimer _toastTimer;

    /// <summary>Wörter und Bezeichnungen, die beim Umschalten der Oberflaeche neu geholt werden.</summary>
    public LocBag Ui { get; } = new();

    /// <summary>
    /// Filled by SyncTier from Tier.IsPro. Empty until the constructor calls SyncTier.
    /// </summary>
    private string _tierLabel = "", _tierHint = "";

    // ---------------------------------------------------------------- Daten
    public ObservableCollection<TweakViewModel> Tweaks { get; } = new();
    public ObservableCollection<ServiceViewModel> Services { get; } = new();
    /// <summary>
    /// Each bundle view model gets references to the same ServiceViewModel objects held in
    /// Services. A change to a service row therefore shows in the bundle after SyncBundles
    /// re-derives the bundle state.
    /// </summary>
    public ObservableCollection<ServiceBundleViewModel> ServiceBundlesUi { get; } = new();
    /// <summary>
    /// Step Status is a plain string: "idle", "run", "ok", "note", "skip" or "fail". It is set in
    /// StartIntegrityAsync and RunIntegrityStep.
    /// </summary>
    public ObservableCollection<IntegrityStep> IntegritySteps { get; } = new();
    /// <summary>
    /// Same step type as IntegritySteps. Here the Id doubles as the localization key, as
    /// ChangeLanguage relies on.
    /// </summary>
    public ObservableCollection<IntegrityStep> CleanupSteps { get; } = new();
    public ObservableCollection<DebloatViewModel> Apps { get; } = new();
    public ObservableCollection<ActivityItem> Activity { get; } = new();
    public ObservableCollection<DashboardCategory> Categories { get; } = new();
    public ObservableCollection<FortniteCheck> FortniteChecks { get; } = new();
    public ObservableCollection<BiosFlag> BiosFlags { get; } = new();
    public ObservableCollection<BiosModuleRow> BiosModules { get; } = new();
    /// <summary>
    /// The six firmware texts are plain auto-properties without Set. ApplyBios must raise each of
    /// them by hand after assigning.
    /// </summary>
    public string BiosBoardName { get; private set; } = "–";
    public string BiosManufacturer { get; private set; } = "–";
    public string BiosFirmware { get; private set; } = "–";
    public string BiosCpuName { get; private set; } = "–";
    public string BiosGpuName { get; private set; } = "–";
    public string BiosRamSummary { get; private set; } = "–";
    /// <summary>
    /// Holds at most the 12 newest files of the backup folder; see RefreshBackups.
    /// </summary>
    public ObservableCollection<BackupItem> Backups { get; } = new();

    // Anmeldung: ohne die bestätigte Dalvidex-Lizenz kommt niemand an die Bedienung.
    private bool _isLocked = true;
    private string _loginError = "";
    private string _statusText = "";

    // Datenträger
    public ObservableCollection<DiskBar> Disks { get; } = new();
    /// <summary>
    /// Stay "–" until RefreshDisks finds at least one ready drive with a nonzero size.
    /// </summary>
    private string _diskUsedText = "–", _diskTotalText = "–", _diskPercentText = "–";

    // Update
    private string _updateStatus = "";

    // Navigation
    public string CurrentPageSubtitle { get; private set; } = "";
    /// <summary>
    /// _lastScanText stays empty until the first scan. Until then LastScanText returns the
    /// localized "not yet" text, because _hasScan is false.
    /// </summary>
    private string _busyText = "", _lastScanText = "";

    // Verlaufsdiagramm: eine Kurve für die Prozessorlast und eine für den Arbeitsspeicher.
    // Punkteanzahl fest, Skalierung 0–100 %.
    public ObservableCollection<UsageSample> CpuSeries { get; } = new();
    /// <summary>
    /// Shown through the CpuPeakText and RamPeakText properties.
    /// </summary>
    private string _chartRangeText = "";
    /// <summary>
    /// Holds the same RAM values as RamSeries, capped at the same 60 entries. The RAM peak is taken
    /// from this list rather than from the chart samples.
    /// </summary>
    private readonly System.Collections.Generic.List<double> _ramPeakHistory = new();
    public ObservableCollection<UsageSample> RamSeries { get; } = new();

    /// <summary>
    /// Number of samples kept per curve. At the two-second tick, 60 slots cover two minutes of
    /// history.
    /// </summary>
    private const int UsageHistorySlots = 60;
    /// <summary>
    /// Fixed coordinate space for the usage geometries: X runs from 0 to 1000 across the kept
    /// samples, and Y runs from 0 (top, 100 %) to 100 (bottom, 0 %).
    /// </summary>
    private const double UsageChartWidth = 1000;
    private const double UsageChartHeight = 100;
    /// <summary>
    /// Rebuilt on every PushPoint and exposed through the *LineGeometry and *AreaGeometry
    /// properties. They are null until the first sample.
    /// </summary>
    private Geometry? _cpuLine, _cpuArea, _ramLine, _ramArea;
    private bool _hasUsageHistory;
    /// <summary>
    /// Whole-percent peaks over the kept window. They are recomputed on every push and shown only
    /// once HasUsageHistory is true.
    /// </summary>
    private int _cpuPeak, _ramPeak;

    // Meldungen (Toasts)
    private string _toastText = "";
    /// <summary>
    /// Selects ToastBrush and ToastIcon. Any value other than "warn", "error" or "info" falls back
    /// to the ok colour and the check icon.
    /// </summary>
    private string _toastKind = "ok";
    private bool _toastVisible;

    // Bestätigungsdialog
    private string _confirmTitle = "", _confirmText = "";
    /// <summary>
    /// Only one pending confirmation exists. ConfirmYesCommand and ConfirmNoCommand both clear it,
    /// so an answer runs the action at most once.
    /// </summary>
    private Action? _confirmAction;
    private bool _confirmVisible, _confirmDanger;

    // Integrität
    private string _integrityStatus = "", _integrityDetails = "", _cleanupStatus = "";
    /// <summary>
    /// These flags are separate from IsBusy. The integrity and cleanup runs neither check nor set
    /// the global busy flag.
    /// </summary>
    private bool _integrityBusy, _cleanupBusy;
    /// <summary>
    /// The last applied snapshot is kept so ChangeLanguage can redraw the firmware page in the new
    /// language without querying the hardware again.
    /// </summary>
    private BiosSnapshot _bios = BiosSnapshot.Empty;

    /// <summary>
    /// The order matters. Device must exist before ApplyBios, which falls back to Device CPU and
    /// GPU names. Nav must exist before SyncTier and SelectNav. The commands are created last,
    /// after the first page is selected.
    /// </summary>
    public AppViewModel()
    {
        // Sends license diagnostics to the same log file as the rest of the view model.
        License.Logger = Log.Write;
        // Outside Windows, a preview device with localized placeholder names and 32 GB of RAM is
        // used, so the dashboard still has values to show.
        Device = Platform.Win
            ? DeviceInfo.Collect()
            : new DeviceInfo { CpuName = Loc.T("previewCpu"), GpuName = Loc.T("previewGpu"), OsName = Loc.T("previewOs"), RamTotalGb = 32 };

        // Kind drives title refreshes in ApplyNavTitles and badge counts in RefreshStats. Only
        // "group" entries carry a tweak group in Arg, which RefreshStats matches against
        // TweakViewModel.Group.
        Nav = new ObservableCollection<NavItem>
        {
            new() { Title = Loc.T("nav_home"),    IconKey = "home",     Kind = "start" },
            new() { Title = Loc.T("nav_general"), IconKey = "settings", Kind = "group",    Arg = TweakGroups.Allgemein },
            new() { Title = Loc.T("nav_advanced"), IconKey = "bolt",     Kind = "group",    Arg = TweakGroups.Erweitert },
            new() { Title = Loc.T("nav_network"), IconKey = "wifi",     Kind = "group",    Arg = TweakGroups.Netzwerk },
            new() { Title = Loc.T("nav_privacy"), IconKey = "eye",      Kind = "group",    Arg = TweakGroups.Datenschutz },
            new() { Title = Loc.T("nav_fortnite"), IconKey = "crosshair", Kind = "group",   Arg = TweakGroups.Fortnite },
            new() { Title = Loc.T("nav_bios"), IconKey = "chip",   Kind = "bios",     Arg = "BIOS" },
            new() { Title = Loc.T("nav_services"), IconKey = "server", Kind = "services" },
            new() { Title = Loc.T("nav_debloat"), IconKey = "box",    Kind = "debloat" },
            new() { Title = Loc.T("nav_restore"), IconKey = "undo",   Kind = "restore" },
            new() { Title = Loc.T("nav_info"),    IconKey = "info",   Kind = "info" },
        };

        // Each row gets OnTweakToggle as its callback. A click on the row calls back with the
        // requested state, and the handler may turn the row back.
        foreach (var tweak in TweakCatalog.All)
            Tweaks.Add(new TweakViewModel(tweak, OnTweakToggle));

        // BIOS-Daten sofort anzeigen; der Prüflauf aktualisiert sie später.
        ApplyBios(Platform.Win ? BiosInfo.Collect() : BiosSnapshot.Empty);

        foreach (var entry in ServicesCatalog.All)
        {
            // The OnChange callback is assigned after construction, so the view model does not
            // fire it while it is being built.
            var vm = new ServiceViewModel(entry);
            vm.OnChange = OnServiceToggle;
            Services.Add(vm);
        }
        // Dienste gehoeren in Gruppen aus Katalog und Oberflaeche.
        foreach (var bundle in ServiceBundles.All)
        {
            // Catalog ids are resolved against the already built Services list. Ids with no
            // matching service are dropped by the Where and Cast, so a bundle can end up with
            // fewer members than its catalog entry, or none.
            var members = bundle.ServiceIds
                .Select(id => Services.FirstOrDefault(s => s.Entry.Id == id))
                .Where(s => s != null).Cast<ServiceViewModel>().ToList();
            var vm = new ServiceBundleViewModel(bundle, members);
            vm.OnChange = OnBundleToggle;
            ServiceBundlesUi.Add(vm);
        }

        // The ids "chkdsk", "dism" and "sfc" are matched again in ChangeLanguage and in
        // StartIntegrityAsync's calls to RunIntegrityStep. Renaming one means changing all three
        // places.
        IntegritySteps.Add(new IntegrityStep { Id = "chkdsk", Label = Loc.T("intChkdsk") });
        IntegritySteps.Add(new IntegrityStep { Id = "dism",   Label = Loc.T("intDism") });
        IntegritySteps.Add(new IntegrityStep { Id = "sfc",    Label = Loc.T("intSfc") });

        CleanupSteps.Add(new IntegrityStep { Id = "clnTemp", Label = Loc.T("clnTemp") });
        CleanupSteps.Add(new IntegrityStep { Id = "clnBin", Label = Loc.T("clnBin") });
        CleanupSteps.Add(new IntegrityStep { Id = "clnThumb", Label = Loc.T("clnThumb") });
        CleanupSteps.Add(new IntegrityStep { Id = "clnWu", Label = Loc.T("clnWu") });
        CleanupSteps.Add(new IntegrityStep { Id = "clnWer", Label = Loc.T("clnWer") });
        // The shader step starts as "skip". StartCleanupAsync excludes this id whenever it sets
        // statuses, so it never changes; the skip count appears only in the final text.
        CleanupSteps.Add(new IntegrityStep { Id = "clnShader", Label = Loc.T("clnShader"), Status = "skip" });

        foreach (var pkg in DebloatCatalog.All)
        {
            // Each app row reports its requested installed state to OnAppToggle.
            var vm = new DebloatViewModel(pkg);
            vm.OnChange = OnAppToggle;
            Apps.Add(vm);
        }

        CurrentPageTitle = Loc.T("nav_home");
        ToastText = "";

        // Ticks call TickMonitor, which does nothing outside Windows.
        _monitor = new global::Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _monitor.Tick += (_, _) => TickMonitor();

        _toastTimer = new global::Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        // A newer ShowToast restarts this timer, so only the latest toast counts down.
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); ToastVisible = false; };

        // Ein fehlgeschlagener Befehl wird protokolliert und als Meldung angezeigt.
        AsyncCommand.ErrorHandler = ex =>
        {
            // The handler is static and shared by every AsyncCommand. A failure may surface off
            // the UI thread, so the toast is posted to the dispatcher.
            Log.Write("Befehl fehlgeschlagen: " + ex);
            global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                ShowToast(Loc.T("actionFail"), "error"));
        };

        // The stored tier is restored first, so SyncTier already locks the right navigation
        // entries before anything is selected.
        License.RestoreTierOnStartup();
        SyncTier();
        // Tier.Changed can be raised from any thread, so SyncTier is posted to the UI thread,
        // where it changes bound properties.
        Tier.Changed += () => global::Avalonia.Threading.Dispatcher.UIThread.Post(SyncTier);

        // Goes through the tier check. If the start page is locked, a toast is shown and no page
        // is selected.
        if (Nav.Count > 0) SelectNav(Nav[0]);

        // ---------------------------------------------------------------- Befehle
        RefreshCommand = new AsyncCommand(RefreshAsync);
        // "Apply all" passes safeOnly, which leaves out the security group and dangerous tweaks.
        // "Reset all" does not, so it can also switch back risky tweaks.
        ApplyAllCommand = new AsyncCommand(() => ApplyGroupAsync(group: null, on: true, safeOnly: true));
        ResetAllCommand = new AsyncCommand(() => ApplyGroupAsync(group: null, on: false));
        CreateRestorePointCommand = new AsyncCommand(CreateRestorePointAsync);
        BackupRegistryCommand = new AsyncCommand(BackupRegistryAsync);
        OpenBackupFolderCommand = new RelayCommand(OpenBackupFolder);
        RestartAsAdminCommand = new RelayCommand(RestartAsAdmin);
        // The pending action is taken and cleared before it is invoked. An action that opens
        // another AskConfirm can then store its own action without that action being wiped
        // afterwards.
        ConfirmYesCommand = new RelayCommand(() =>
        {
            ConfirmVisible = false;
            var a = _confirmAction; _confirmAction = null;
            a?.Invoke();
        });
        ConfirmNoCommand = new RelayCommand(() => { ConfirmVisible = false; _confirmAction = null; });
        OpenLogCommand = new RelayCommand(OpenLog);
        // A parameter that is not an int falls back to preset level 1.
        ApplyServicesCommand = new AsyncCommand(p => ApplyServicePresetAsync(p is int i ? i : 1));
        RestoreBackupCommand = new RelayCommand(p => RestoreBackup(p as BackupItem));
        LoginCommand = new AsyncCommand(LoginAsync);
        RetryCommand = new AsyncCommand(RetryAsync);
        SignOutCommand = new AsyncCommand(SignOutAsync);
        StartIntegrityCommand = new AsyncCommand(StartIntegrityAsync);
        StartCleanupCommand = new AsyncCommand(StartCleanupAsync);
        InstallUpdateCommand = new AsyncCommand(_ => InstallUpdateAsync());
        DismissUpdateCommand = new RelayCommand(DismissUpdate);
        // A missing parameter selects "de".
        SetLanguageCommand = new RelayCommand(p => ChangeLanguage(p?.ToString() ?? "de"));
    }

    // ---------------------------------------------------------------- Sprache

    // Sprache: mit `false` bleibt der deutsche Unterbaum sichtbar, mit `true` der
    // englische.
    public bool IsGerman => !Loc.IsEn;
    public bool IsEnglish => Loc.IsEn;

    public ICommand SetLanguageCommand { get; }

    /// <summary>
    /// Wechselt die Sprache sofort. Die Listen werden dabei nicht neu gebaut:
    /// die Einträge melden ihre Texte über RaiseLoc neu. So bleiben die Werte,
    /// Haken und der eben aufgebaute Verlauf erhalten.
    /// </summary>
    public void ChangeLanguage(string code)
    {
        // Loc.Set runs first, so every following Loc.T and Loc.F call already returns the new
        // language.
        Loc.Set(code);
        // Navigationseintraege, Platten, BIOS und Aktivitäten tragen Texte, die Loc.T
        // beim Aufbau holt. Ohne dies blieben sie in der alten Sprache stehen.
        ApplyNavTitles();
        Ui.Notify();
        // Rows only re-raise their texts. Values, checkboxes, busy flags and the usage history
        // stay as they are.
        foreach (var t in Tweaks) t.RaiseLoc();
        foreach (var s in Services) s.RaiseLoc();
        foreach (var b in ServiceBundlesUi) b.RaiseLoc();
        foreach (var a in Apps) a.RaiseLoc();

        foreach (var s in IntegritySteps)
            s.Label = s.Id switch { "chkdsk" => Loc.T("intChkdsk"), "dism" => Loc.T("intDism"), _ => Loc.T("intSfc") };
        // Cleanup step ids are the localization keys themselves.
        foreach (var s in CleanupSteps) s.Label = Loc.T(s.Id);

        // These properties compute their text from Loc on each read, so raising them is enough to
        // redraw them.
        Raise(nameof(IntegrityStatus)); Raise(nameof(IntegrityButtonText));
        Raise(nameof(CleanupStatus)); Raise(nameof(CleanupButtonText));
        Raise(nameof(IsGerman)); Raise(nameof(IsEnglish));
        Raise(nameof(ElevationText)); Raise(nameof(LoginButtonText));
        Raise(nameof(ServerText)); Raise(nameof(MachineIdText));
        Raise(nameof(UpdateText));

        Raise(nameof(ScoreLabel)); Raise(nameof(LastScanLabel)); Raise(nameof(ProgressText));
        Raise(nameof(RamText)); Raise(nameof(FortnitePathText));

        // Rebuilds the firmware rows and flags from the cached snapshot. Their texts are built
        // from Loc when the rows are made.
        ApplyBios(_bios);
        SyncTier();
        // RefreshStats recreates the category tiles and game check rows with new labels.
        // RefreshBackups reformats dates, using "dd MMM yyyy" in English and "dd.MM.yyyy" in
        // German.
        RefreshStats();
        RefreshBackups();
        // Raises the event again for the current page so the host can rebuild it with the new
        // strings. The selection itself does not change.
        if (SelectedNav != null) NavigationRequested?.Invoke(SelectedNav);
    }

    /// <summary>Navigationsbeschriftungen passend zur gewaehlten Sprache neu setzen.</summary>
    private void ApplyNavTitles()
    {
        // Entries of kind "group" take their title from Loc.Group. A missing Arg falls back to the
        // Allgemein group, and unknown kinds keep their current title.
        foreach (var t in Nav)
        {
            t.Title = t.Kind switch
            {
                "start"    => Loc.T("nav_home"),
                "services" => Loc.T("nav_services"),
                "debloat"  => Loc.T("nav_debloat"),
                "restore"  => Loc.T("nav_restore"),
                "info"     => Loc.T("nav_info"),
                "bios"     => Loc.T("nav_bios"),
                "group"    => Loc.Group(t.Arg ?? TweakGroups.Allgemein),
                _          => t.Title,
            };
        }
    }

    // ---------------------------------------------------------------- Kopfzeile / Nav
    public DeviceInfo Device { get; }
    public ObservableCollection<NavItem> Nav { get; }

    public string TierLabel { get => _tierLabel; private set => Set(ref _tierLabel, value); }
    public string TierHint { get => _tierHint; private set => Set(ref _tierHint, value); }

    /// <summary>
    /// Read on demand. SyncTier raises it whenever the tier text is refreshed.
    /// </summary>
    public bool IsProTier => Tier.IsPro;

    public Geometry BiosBoardIcon => Icons.Get("chip");
    public Geometry BiosRamIcon => Icons.Get("ram");
    /// <summary>
    /// Computed from the list counts. ApplyBios and RefreshBackups raise them after rebuilding the
    /// lists.
    /// </summary>
    public bool NoBiosModules => BiosModules.Count == 0;
    public bool NoBackups => Backups.Count == 0;

    public string DataDir => Paths.DataDir;
    public string LogPath => Paths.LogFile;
    public string BackupPath => Paths.BackupDir;

    public string MachineName => Platform.MachineName;
    public string UserName => Platform.UserName;
    /// <summary>
    /// Fixed version string, written to the log when the server requires another version.
    /// </summary>
    public string Version => "1.3.3";
    public bool IsElevated => Platform.IsElevated;

    // ---------------------------------------------------------------- Anmeldung
    public bool IsLocked
    {
        get => _isLocked;
        // Only a real change raises the dependent properties IsUnlocked, CanLogin and ShowSignOut.
        private set { if (Set(ref _isLocked, value)) { Raise(nameof(IsUnlocked)); Raise(nameof(CanLogin)); Raise(nameof(ShowSignOut)); } }
    }
    public bool IsUnlocked => !_isLocked;

    public bool IsChecking
    {
        get => _isChecking;
        // CanLogin and the login button text both depend on the check flag, so a change raises
        // both.
        private set { if (Set(ref _isChecking, value)) { Raise(nameof(CanLogin)); Raise(nameof(LoginButtonText)); } }
    }

    // Anmeldung sperren, bis der laufende Versionsstand feststeht.
    private bool _isChecking;
    // Ab fünf Sekunden darf niemand mehr warten.
    private bool _checkTimedOut;
    // Versionsstand, der nicht festgestellt werden konnte.
    private bool _versionUnknown;
    private bool _canRetry;
    private double _diskUsedPercent;
    private bool _hasDisks;
    /// <summary>
    /// Set when the login button is clicked during a running check. The finally block of
    /// StartupAsync replays the login once.
    /// </summary>
    private bool _loginPending;

    // Sperrfrist der Anmeldetaste nach dem Start.
    private int _loginHoldLeft;
    /// <summary>
    /// Generation counter. Each hold or end of hold increments it, and a countdown loop whose
    /// captured value no longer matches stops itself.
    /// </summary>
    private int _loginHoldRun;
    /// <summary>
    /// Example: LoginHold is 4 s, so _loginHoldLeft starts at 4. The loop waits about 1 s and then
    /// posts a decrement and a CanLogin refresh, and does so about four times. CanLogin becomes
    /// true once the counter reaches 0.
    /// </summary>
    private void BeginLoginHold()
    {
        _loginHoldLeft = (int)Math.Ceiling(LoginHold.TotalSeconds);
        Raise(nameof(LoginButtonText));
        Raise(nameof(CanLogin));
        var lauf = ++_loginHoldRun;
        // Der Zähler läuft auf einem Zusatzfaden getrennt von der Oberfläche: damit
        // ist die Frist auch dann eingehalten, wenn der Hauptfaden mit Aufbauarbeit
        // beschäftigt ist.
        _ = Task.Run(async () =>
        {
            while (_loginHoldLeft > 0)
            {
                await Task.Delay(1000).ConfigureAwait(false);
                // Checked before posting and again inside the posted delegate, because a newer
                // hold can start between the two.
                if (lauf != _loginHoldRun) return;
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (lauf != _loginHoldRun) return;
                    // The decrement runs only on the UI thread. The worker loop only reads the
                    // counter to decide whether to keep waiting.
                    if (_loginHoldLeft > 0) _loginHoldLeft--;
                    Raise(nameof(CanLogin));
                });
            }
        });
    }

    private void EndLoginHold()
    {
        _loginHoldRun++; // ein verwaister Zähler erkennt den Wechsel und endet
        _loginHoldLeft = 0;
        Raise(nameof(LoginButtonText));
        Raise(nameof(CanLogin));
    }

    /// <summary>
    /// Startup sequence: start the login hold, check the version while the stored-session check
    /// runs alongside, then open the catalog and unlock, or show an error and allow a retry. The
    /// finally block always clears the check state and replays a queued click.
    /// </summary>
    public async Task StartupAsync()
    {
        // The hold starts before any network work, so the button stays disabled for the first
        // seconds even when no session is stored.
        BeginLoginHold();
        // Browser-Anmeldung im Hintergrund vorbereiten.
        DiscordAuth.WarmUp();
        // Reste einer frueheren Aktualisierung im Hintergrund aufraeumen.
        _ = Task.Run(() => { Update.SweepOldCopy(); Update.SweepLeftovers(); });
        // Without a stored activation, only the version check runs. The user then signs in by
        // hand.
        var hasStored = License.HasStoredActivation;
        // Vor jedem erneuten Versuch zurücksetzen, damit die Meldung
        // nicht nachträglich einem späteren Erfolg gilt.
        _checkTimedOut = false;

        // Mit gespeicherter Sitzung bleibt die Anmeldung bis zur Antwort gesperrt.
        if (hasStored) IsChecking = true;
        // The "checking" text appears only when a session is being checked.
        StatusText = hasStored ? Loc.T("checking") : "";

        // Two deadlines. The 5 s display deadline only changes the button text through
        // MarkTimedOut, while the network requests may keep running until the 20 s request
        // deadline.
        using var display = new CancellationTokenSource(UiHoldTimeout);
        using var request = new CancellationTokenSource(RequestTimeout);
        // The callback can fire on a timer thread, so it posts to the UI thread. It checks
        // IsChecking at that moment, so a check that has already finished is not marked as timed
        // out.
        display.Token.Register(() => global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Nur wenn die Sitzung tatsaechlich noch geprueft wird.
            if (IsChecking) MarkTimedOut();
        }));
        try
        {
            // The session request starts before the version check is awaited, so both run at once.
            // It is null when nothing is stored.
            var sessionTask = hasStored ? License.CheckSessionAsync(request.Token) : null;
            // Zuerst die Versionsprüfung; die Sitzungsprüfung läuft daneben.
            await CheckForUpdateAsync(request.Token);
            // A version that blocks sign-in ends startup here. The session result is not used, and
            // the finally block still clears IsChecking.
            if (_updateBlocks)
            {
                Log.Write("Startprüfung: Anmeldung gesperrt, andere Fassung verfügbar");
                return;
            }
            if (!hasStored) return;

            LicenseResult result;
            // Any exception from the session task is turned into a no-connection failure, which
            // then takes the normal failure path below.
            try { result = await sessionTask!; }
            catch (Exception ex) { Log.Write("Startprüfung: " + ex); result = LicenseResult.Failure(License.NoConnectionMessage, null); }

            // Ein Versionshinweis aus der Sitzungsprüfung wird übernommen.
            if (result.Update != null)
            {
                ApplyUpdateNotice(result.Update);
                // A newer version found by the session check is installed at once. A successful
                // install ends the process, so nothing after this runs.
                if (result.Update.IsNewer) { await InstallUpdateAsync(); return; }
            }

            if (result.Ok)
            {
                // The catalog is fetched only if it is not loaded yet. It reuses the request
                // token, so its retries share the 20 s budget.
                bool catalogOk = CatalogUnlock.Ready || await OpenCatalogAsync(request.Token);
                if (!catalogOk) return;

                // No "signed in" toast is shown for a silent session restore.
                CompleteUnlock(announce: false);
                await InitializeAsync();
            }
            else
            {
                // Ein festgestelltes Versionsergebnis hat schon eine eigene
                // Anzeige; ein Netzwerkfehler bekommt die sitzungsbezogene.
                LoginError = result.Update != null ? "" : result.Message;
                // Any startup failure enables the retry button. RetryAsync runs the whole startup
                // again.
                CanRetry = true;
                Log.Write("Startprüfung fehlgeschlagen: " + result.Message);
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns for a blocked version or a
            // missing stored session.
            IsChecking = false;
            StatusText = "";
            // Ein Klick, der mitten in die Prüfung fiel, wird hier nachgereicht: so fehlt
            // der erste Versuch eines ungeduldigen Anwenders nicht.
            if (_loginPending)
            {
                _loginPending = false;
                // Posted rather than awaited, so StartupAsync finishes first. The replayed
                // LoginAsync then sees IsChecking as false and goes on to sign in.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = LoginAsync());
            }
        }
    }

    /// <summary>
    /// Runs once per attempt, guarded by _checkTimedOut. It changes only the button text; CanLogin
    /// does not read this flag.
    /// </summary>
    private void MarkTimedOut()
    {
        if (_checkTimedOut) return;
        _checkTimedOut = true;
        Raise(nameof(LoginButtonText));
        Log.Write("Startprüfung: 5-Sekunden-Grenze erreicht, Anmeldung freigegeben");
    }

    /// <summary>
    /// Ignored once unlocked. A click during a running check is queued instead. A blocked or
    /// unknown version is checked again before the browser sign-in starts.
    /// </summary>
    public async Task LoginAsync()
    {
        if (!IsLocked) return;
        if (IsChecking)
        {
            _loginPending = true;
            Log.Write("Anmeldung: Klick während der Prüfung vorgemerkt");
            return;
        }
        // The version is checked again first. If it still blocks, or still cannot be determined,
        // no browser window is opened.
        if (_updateBlocks || _versionUnknown)
        {
            LoginError = "";
            IsChecking = true;
            try { await CheckForUpdateAsync(); }
            finally { IsChecking = false; }
            if (_updateBlocks)
            {
                LoginError = Loc.T("signNeedUpdate");
                // Installs only when a newer version is on offer. A blocking version without a
                // newer download only shows the message.
                if (_update != null) await InstallUpdateAsync();
                return;
            }
            if (_versionUnknown)
            {
                LoginError = Loc.T("signOffline");
                CanRetry = true;
                Log.Write("Anmeldung: Versionsstand unbekannt, Anmeldung nicht begonnen");
                return;
            }
        }

        // From here on, IsChecking blocks further clicks until the finally block.
        LoginError = "";
        CanRetry = false;
        _checkTimedOut = false;
        IsChecking = true;
        StatusText = Loc.T("openBrowser");
        try
        {
            // The status callback shows the sign-in progress text. The machine id ties the sign-in
            // to this device, and no cancellation token is passed.
            var result = await DiscordAuth.LoginAsync(License.MachineId, text => StatusText = text, default);
            if (!result.Ok)
            {
                LoginError = result.Error;
                CanRetry = true;
                Log.Write("Anmeldung fehlgeschlagen: " + result.Error);
                // After a failed sign-in the version is checked again, so a failure caused by an
                // outdated version shows the update notice.
                await CheckForUpdateAsync();
                return;
            }

            // The session is stored before it is verified. A later failure leaves the stored data
            // for the next startup check.
            License.StoreSession(result.DeviceToken, result.DiscordId, result.UserName);
            StatusText = Loc.T("checking");
            // A new 20 s budget covers the session check and the catalog fetch below.
            using var request = new CancellationTokenSource(RequestTimeout);
            // A signed session returned by the sign-in is accepted locally. Only without one is
            // the server asked.
            var session = !string.IsNullOrEmpty(result.SignedSessionJson)
                ? License.AcceptSignedSessionJson(result.SignedSessionJson)
                : await License.CheckSessionAsync(request.Token);
            if (!session.Ok)
            {
                // Failure messages that mention the clock are also written to the log as time
                // errors.
                if (session.Message.Length > 0 && session.Message.Contains("Uhr", StringComparison.Ordinal))
                    Log.Write("Anmeldung: Zeitfehler – " + session.Message);
                // A version notice inside the session result is applied. A newer version is
                // installed instead of showing the failure text.
                if (session.Update != null)
                {
                    ApplyUpdateNotice(session.Update);
                    if (session.Update.IsNewer) { await InstallUpdateAsync(); return; }
                }
                LoginError = session.Message;
                CanRetry = true;
                Log.Write("Anmeldung: Sitzung nicht bestätigt – " + session.Message);
                return;
            }

            Log.Write("Anmeldung erfolgreich (" + result.DiscordId + ")");
            // Same catalog gate as in StartupAsync. If it fails, OpenCatalogAsync has already set
            // the error and the retry state.
            bool catalogOk = CatalogUnlock.Ready || await OpenCatalogAsync(request.Token);
            if (!catalogOk) return;

            // An explicit sign-in gets the "signed in" activity entry and toast.
            CompleteUnlock(announce: true);
            await InitializeAsync();
        }
        catch (Exception ex)
        {
            Log.Write("Anmeldung: " + ex);
            // The exception is turned into a message for the user, and the full exception goes to
            // the log.
            LoginError = DiscordAuth.DescribeLoginFailurePublic(ex);
            CanRetry = true;
        }
        finally
        {
            // Clears the check state on success, failure and exception.
            IsChecking = false;
            StatusText = "";
        }
    }

    // Frist für die Bedienoberfläche beim Start.
    private static readonly TimeSpan UiHoldTimeout = TimeSpan.FromSeconds(5);

    // Frist für die Netzwerkanfragen beim Start und bei der Anmeldung.
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    // Sperrdauer der Anmeldetaste nach dem Start.
    private static readonly TimeSpan LoginHold = TimeSpan.FromSeconds(4);

    // Noch einmal prüfen, ohne dass der Anwender neu starten muss.
    private async Task RetryAsync()
    {
        // Ignored while a check is running. Otherwise the whole startup runs again, including a
        // new 4 s login hold and the version check.
        if (IsChecking) return;
        LoginError = "";
        CanRetry = false;
        await StartupAsync();
        // Clears any status text left behind when no stored activation exists, because startup
        // then has no session to check.
        if (!License.HasStoredActivation) StatusText = "";
    }

    /// <summary>
    /// Lädt den Freigabekatalog. Vorübergehende Fehler bekommen bis zu drei
    /// Versuche mit kurzer Pause; ein dauerhaftes Versagen bleibt bestehen.
    /// </summary>
    private async Task<bool> OpenCatalogAsync(CancellationToken ct = default)
    {
        // Starts as Temporary. Up to three fetches run, with waits of 2 s and then 4 s between
        // them. Example: Temporary, Temporary, Ok returns true after about 6 s of waiting.
        // Temporary three times ends with the catTemporary message.
        CatalogUnlock.FetchState state = CatalogUnlock.FetchState.Temporary;
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            state = await CatalogUnlock.FetchDetailedAsync(ct);
            // A cancelled token ends the loop at once, whatever state the fetch returned. It is
            // reported as a timeout with a retry offer.
            if (ct.IsCancellationRequested)
            {
                MarkTimedOut();
                LoginError = Loc.T("catTemporary");
                CanRetry = true;
                Log.Write("Katalog: Frist erreicht, kein weiterer Versuch");
                return false;
            }
            // Any state other than Temporary ends the retries, whether it is Ok, UpdateRequired,
            // Denied or another failure.
            if (state != CatalogUnlock.FetchState.Temporary) break;
            Log.Write($"Katalog: vorübergehend nicht verfügbar (Versuch {attempt}/3)");
            if (attempt < 3)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct); }
                catch (OperationCanceledException)
                {
                    MarkTimedOut();
                    LoginError = Loc.T("catTemporary");
                    CanRetry = true;
                    return false;
                }
            }
        }
        if (state == CatalogUnlock.FetchState.Ok) return true;
        // The catalog refuses this version. The version check is run again, and a newer version is
        // installed if one is offered.
        if (state == CatalogUnlock.FetchState.UpdateRequired)
        {
            LoginError = "";
            await CheckForUpdateAsync();
            if (_update != null)
            {
                Log.Write("Katalog: Fassung nicht freigegeben – Update wird angeboten");
                await InstallUpdateAsync();
                return false;
            }
            LoginError = Loc.T("authUpdate");
            CanRetry = true;
            Log.Write("Katalog: Fassung nicht freigegeben, kein Update verfügbar");
            return false;
        }
        // Temporary here means all three attempts failed. Every other failing state gets the
        // general catalog failure text.
        LoginError = state == CatalogUnlock.FetchState.Temporary
            ? Loc.T("catTemporary") : Loc.T("catFail");
        CanRetry = true;
        // Only Denied locks the runtime session. Other failures keep the stored session for a
        // later retry.
        if (state == CatalogUnlock.FetchState.Denied)
        {
            // Zugang abgelehnt: die Laufzeitsitzung wird gesperrt.
            License.LockRuntime();
            Log.Write("Katalog nicht geladen – Zugang abgelehnt");
        }
        else Log.Write("Katalog nicht geladen – vorübergehend, Sitzung bleibt bestehen");
        return false;
    }

    /// <summary>Gemeinsamer Abschluss nach Erstanmeldung oder Sitzungsprüfung.</summary>
    private void CompleteUnlock(bool announce)
    {
        // Shared by startup and manual sign-in. Setting IsLocked to false raises IsUnlocked,
        // CanLogin and ShowSignOut, which lets the UI show the controls.
        LoginError = "";
        CanRetry = false;
        StatusText = "";
        IsLocked = false;
        // From here on the session is checked again every five minutes while unlocked.
        ArmSessionPulse();
        Raise(nameof(AccountText));
        Raise(nameof(HasAccount));
        if (announce)
        {
            AddActivity(Loc.T("toastOk"), "ok");
            ShowToast(Loc.T("toastOk"));
        }
    }

    /// <summary>
    /// Created once, on the first unlock, and reused after later sign-ins.
    /// </summary>
    private global::Avalonia.Threading.DispatcherTimer? _sessionPulse;

    /// <summary>
    /// Prüft die Sitzung alle fünf Minuten neu. Nur eine abgelehnte Sitzung
    /// sperrt die Bedienung; eine vorübergehende Störung am Netz oder am Dienst
    /// tut das nicht.
    /// </summary>
    private void ArmSessionPulse()
    {
        // Unsubscribing before subscribing keeps exactly one handler attached when the pulse is
        // armed again after a sign-out and a new sign-in.
        _sessionPulse ??= new global::Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _sessionPulse.Tick -= OnSessionPulse;
        _sessionPulse.Tick += OnSessionPulse;
        _sessionPulse.Start();
    }

    private void StopSessionPulse()
    {
        if (_sessionPulse == null) return;
        _sessionPulse.Stop();
        _sessionPulse.Tick -= OnSessionPulse;
    }

    // async void, aber das Warten steckt in der Hilfsmethode. So lässt der
    // äußere Rahmen keine unerwartete Ausnahme durch.
    private async void OnSessionPulse(object? sender, EventArgs e)
    {
        // The try/catch keeps an exception from leaving an async void event handler.
        try { await SessionPulseAsync(); }
        catch (Exception ex) { Log.Write("Sitzungswiederholung (unerwartet): " + ex); }
    }

    /// <summary>
    /// Decision order: an Ok result refreshes the tier; offline while still activated keeps access;
    /// a temporary service error keeps access; anything else locks the UI and stops the pulse.
    /// </summary>
    private async Task SessionPulseAsync()
    {
        // Nothing is checked while the UI is locked, for example right after a sign-out and before
        // the timer is stopped.
        if (IsLocked) return;
        LicenseResult r;
        try { r = await License.CheckSessionAsync(); }
        catch (Exception ex) { Log.Write("Sitzungswiederholung: " + ex.Message); return; }
        // A successful check may carry a changed tier, so the labels and page locks are refreshed.
        if (r.Ok)
        {
            SyncTier();
            return;
        }
        // Nicht erreichbar, aber noch aktiviert: der Zugang bleibt.
        if (r.Offline && License.IsActivated) return;
        // Eine vorübergehende Störung am Dienst schliesst den Zugang nicht.
        if (r.Temporary)
        {
            // The message is only logged. The user sees nothing, and the next pulse tries again.
            Log.Write("Sitzungswiederholung: vorübergehend – " + r.Message);
            return;
        }
        // Die Sitzung ist nicht mehr anzuerkennen: die Bedienung wird gesperrt.
        License.LockRuntime();
        StopSessionPulse();
        IsLocked = true;
        LoginError = r.Message;
        CanRetry = true;
        AddActivity(r.Message, "warn");
    }

    /// <summary>
    /// Three states: preview outside Windows, otherwise elevated or not elevated.
    /// </summary>
    public string ElevationText => !Platform.Win ? Loc.T("preview") : (IsElevated ? Loc.T("elevated") : Loc.T("notElevated"));

    // ---------------------------------------------------------------- Navigation
    public NavItem? SelectedNav
    {
        get => _selectedNav;
        set
        {
            // Reselecting the same item does nothing. Otherwise the old item's IsSelected is
            // cleared before the new one's is set, so at most one entry looks selected. The event
            // fires only for a non-null item.
            if (ReferenceEquals(_selectedNav, value)) return;
            if (_selectedNav is { } prev) prev.IsSelected = false;
            _selectedNav = value;
            if (_selectedNav is { } cur) cur.IsSelected = true;
            Raise(nameof(SelectedNav));
            if (value != null)
                NavigationRequested?.Invoke(value);
        }
    }
    private NavItem? _selectedNav;

    /// <summary>
    /// Written only through SetPage, which raises the change by hand.
    /// </summary>
    public string CurrentPageTitle { get; private set; }

    /// <summary>Ziel der Seiten-Konvertierung in der Ansicht.</summary>
    public object? CurrentPage { get; set; }

    /// <summary>
    /// Raised with the selected item on every selection and again on a language change. The page
    /// content itself is set through SetPage.
    /// </summary>
    public event Action<NavItem>? NavigationRequested;

    /// <summary>
    /// The user-facing way to change pages. It refuses locked entries. Setting SelectedNav
    /// directly, as SyncTier does, skips this check.
    /// </summary>
    public void SelectNav(NavItem item)
    {
        if (item.IsLocked || !Tier.AllowsPage(item.PageId))
        {
            Log.Write("Navigation: " + item.PageId + " ist in der Stufe " + Tier.Current + " gesperrt");
            ShowToast(Loc.T("tierLockedToast"), "warn");
            return;
        }
        SelectedNav = item;
    }

    /// <summary>Profil übernommen: Navigation und Stufen-Text tragen die aktuelle Stufe.</summary>
    public void SyncTier()
    {
        // Recomputes the lock of every navigation entry from the current tier.
        foreach (var n in Nav)
            n.IsLocked = !Tier.AllowsPage(n.PageId);
        TierLabel = Tier.IsPro ? Loc.T("tierPro") : Loc.T("tierFree");
        TierHint = Tier.IsPro ? Loc.T("tierProHint") : Loc.T("tierFreeHint");
        Raise(nameof(TierLabel)); Raise(nameof(TierHint)); Raise(nameof(IsProTier));
        // Eine gesperrte offene Seite wechselt auf die erste erlaubte Seite.
        if (SelectedNav is { IsLocked: true } sel)
        {
            // If the open page has become locked, the first allowed entry in navigation order is
            // selected. If no entry is allowed, the locked page stays selected.
            var ok = Nav.FirstOrDefault(n => Tier.AllowsPage(n.PageId));
            if (ok != null && !ReferenceEquals(ok, sel)) SelectedNav = ok;
        }
    }

    /// <summary>
    /// Sets all three values first and raises afterwards, so a listener never sees a new title with
    /// the old page.
    /// </summary>
    public void SetPage(string title, string subtitle, object? page)
    {
        CurrentPageTitle = title;
        CurrentPageSubtitle = subtitle;
        CurrentPage = page;
        Raise(nameof(CurrentPageTitle));
        Raise(nameof(CurrentPageSubtitle));
        Raise(nameof(CurrentPage));
    }

    // ---------------------------------------------------------------- Zustand
    private bool _isBusy;
    private bool _hasScan;

    /// <summary>
    /// Global lock for scans, bulk actions, bundle and preset runs, backup import and single
    /// toggles. Integrity and cleanup runs do not use it.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        set { if (Set(ref _isBusy, value)) Raise(nameof(IsIdle)); }
    }
    public bool IsIdle => !_isBusy;

    public string BusyText { get => _busyText; set => Set(ref _busyText, value); }
    /// <summary>
    /// The first assignment always counts as a change from the empty initial value, so it sets
    /// _hasScan. After that the getter returns the stored time.
    /// </summary>
    public string LastScanText { get => _hasScan ? _lastScanText : Loc.T("notYet"); private set { if (Set(ref _lastScanText, value)) { _hasScan = true; Raise(nameof(LastScanLabel)); } } }
    public string LastScanLabel => Loc.F("lastScan", LastScanText);

    // ---------------------------------------------------------------- Dashboard
    private int _score, _applied, _total, _warnings, _openCount, _ramUsage, _cpuUsage;

    /// <summary>
    /// One Set raises every score-derived property: text, ring arc, label and the three chip
    /// brushes.
    /// </summary>
    public int Score { get => _score; set { if (Set(ref _score, value)) { Raise(nameof(ScoreText)); Raise(nameof(ScoreArc)); Raise(nameof(ScoreLabel)); Raise(nameof(ScoreChipBg)); Raise(nameof(ScoreChipBorder)); Raise(nameof(ScoreChipFg)); } } }
    public string ScoreText => Score.ToString();
    /// <summary>
    /// Scores of 80 and above switch all three chip brushes to the accent set.
    /// </summary>
    public IBrush ScoreChipBg => Score >= 80 ? ChipAccentBg : ChipNeutralBg;
    public IBrush ScoreChipBorder => Score >= 80 ? ChipAccentBorder : ChipNeutralBorder;
    public IBrush ScoreChipFg => Score >= 80 ? ChipAccentFg : ChipNeutralFg;
    /// <summary>
    /// Thresholds: 80 or more is ready, 55–79 good, 30–54 ok, below 30 none. Example: a score of 60
    /// shows score_good.
    /// </summary>
    public string ScoreLabel => Score >= 80 ? Loc.T("score_ready") : Score >= 55 ? Loc.T("score_good") : Score >= 30 ? Loc.T("score_ok") : Loc.T("score_none");

    public int AppliedCount { get => _applied; set { if (Set(ref _applied, value)) RaiseProgress(); } }
    public int TotalCount { get => _total; set { if (Set(ref _total, value)) RaiseProgress(); } }
    /// <summary>
    /// AppliedCount and TotalCount both feed these five properties, so either setter raises all of
    /// them.
    /// </summary>
    private void RaiseProgress() { Raise(nameof(ProgressText)); Raise(nameof(HasProgress)); Raise(nameof(ProgressPercent)); Raise(nameof(ProgressRing)); Raise(nameof(ProgressArc)); }

    public string ProgressText => Loc.F("progressActive", AppliedCount, TotalCount);

    /// <summary>Mindestens ein Schalter ist aktiv (nach dem letzten Prüflauf).</summary>
    public bool HasProgress => AppliedCount > 0;
    /// <summary>
    /// Example: 12 of 40 gives 30.0. A total of zero returns 0 instead of dividing by zero.
    /// </summary>
    public double ProgressPercent => TotalCount == 0 ? 0 : (double)AppliedCount / TotalCount * 100.0;

    /// <summary>Zahl neben der gelben Warnung: Die Warnfarbe gehoert zur Zahl.</summary>
    public IBrush WarningBrush => WarningCount > 0 ? WarnOn : WarnOff;
    /// <summary>
    /// Only a real change of the count swaps the brush, yellow when above zero and grey otherwise.
    /// </summary>
    public int WarningCount { get => _warnings; set { if (Set(ref _warnings, value)) Raise(nameof(WarningBrush)); } }

    public int OpenCount { get => _openCount; set => Set(ref _openCount, value); }
    public int RamUsage { get => _ramUsage; set { if (Set(ref _ramUsage, value)) { Raise(nameof(RamText)); Raise(nameof(RamArc)); } } }
    /// <summary>
    /// With a known RAM size the text includes the total in GB. Otherwise only the percentage is
    /// shown, for example "63%".
    /// </summary>
    public string RamText => Device.RamTotalGb > 0
        ? Loc.F("ramPct", RamUsage, Device.RamTotalGb)
        : $"{RamUsage}%";

    public int CpuUsage { get => _cpuUsage; set { if (Set(ref _cpuUsage, value)) { Raise(nameof(CpuText)); Raise(nameof(CpuArc)); } } }
    public string CpuText => CpuUsage + "%";

    /// <summary>
    /// Dashboard score ring: 132 units wide with a 12-unit stroke.
    /// </summary>
    public Geometry ScoreArc => Arc(Score, 132, 12);
    public Geometry ProgressRing => Arc(ProgressPercent, 96, 8);

    /// <summary>Kreisbogen für Ringanzeigen, 0–100 % im Uhrzeigersinn ab oben.</summary>
    public static Geometry Arc(double percent, double size, double stroke)
    {
        // Example with percent 25, size 132 and stroke 12: radius 60, centre 66, start at the top
        // (66, 6), end at 0 rad (126, 66). The 90° sweep uses the small-arc flag.
        var p = Math.Clamp(percent, 0, 100);
        // 100 % ergäben zwei deckungsgleiche Endpunkte: Der Bogen wäre dann
        // null lang und verschwände. Deshalb eine Winzigkeit weniger.
        if (p >= 100) p = 99.95;
        // The stroke is subtracted so the stroke centre runs inside the box and the full line
        // width stays visible.
        var radius = (size - stroke) / 2;
        var c = size / 2.0;

        // Zero or negative values return an empty geometry instead of a zero-length arc.
        if (p <= 0)
            return new StreamGeometry();

        var angle = p / 100.0 * 360.0;
        var startAngle = -Math.PI / 2;
        // Angles are measured from the positive X axis in screen coordinates, where Y grows
        // downwards. Subtracting 90° makes 0 % point straight up.
        var endAngle = (-90 + angle) * Math.PI / 180.0;

        var start = new global::Avalonia.Point(c + radius * Math.Cos(startAngle), c + radius * Math.Sin(startAngle));
        var end = new global::Avalonia.Point(c + radius * Math.Cos(endAngle), c + radius * Math.Sin(endAngle));

        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(start, isFilled: false);
            // The large-arc flag is set above 180°. Without it the arc from start to end would
            // take the short way round.
            ctx.ArcTo(end, new global::Avalonia.Size(radius, radius), 0, angle > 180, global::Avalonia.Media.SweepDirection.Clockwise);
            ctx.EndFigure(false);
        }
        return geo;
    }

    // ---------------------------------------------------------------- Auslastung live
    /// <summary>
    /// Liest die Datenträger einmal und fragt die Auslastung danach alle zwei
    /// Sekunden neu ab.
    /// </summary>
    public void StartMonitor()
    {
        // Disks are read once here and not on every tick. Later changes to the drives show only
        // after another RefreshDisks.
        RefreshDisks();
        _monitor.Start();
    }
    public void StopMonitor() => _monitor.Stop();

    private void TickMonitor()
    {
        // Outside Windows nothing is sampled, so the usage history stays empty and NoUsageHistory
        // stays true.
        if (!Platform.Win) return;
        CpuUsage = DeviceInfo.CpuUsagePercent();
        RamUsage = DeviceInfo.RamUsagePercent();
        PushUsage(CpuUsage, RamUsage);
    }

    /// <summary>
    /// Verlauf der Auslastung als Linie und Fläche, Werte 0..100 auf einer
    /// Zeichenflaeche fester Groesse.
    /// </summary>
    public Geometry? CpuLineGeometry => _cpuLine;
    public Geometry? CpuAreaGeometry => _cpuArea;
    public Geometry? RamLineGeometry => _ramLine;
    public Geometry? RamAreaGeometry => _ramArea;
    /// <summary>Kleiner Ring am Fortschritt, rein dekorativ.</summary>
    public Geometry ProgressArc => Arc(ProgressPercent, 58, 6);

    public bool HasUsageHistory { get => _hasUsageHistory; private set { if (Set(ref _hasUsageHistory, value)) Raise(nameof(NoUsageHistory)); } }
    public bool NoUsageHistory => !_hasUsageHistory;
    public string CpuPeakText => _hasUsageHistory ? _cpuPeak + " %" : "–";
    public string RamPeakText => _hasUsageHistory ? _ramPeak + " %" : "–";
    public string ChartRangeText { get => _chartRangeText; private set => Set(ref _chartRangeText, value); }

    /// <summary>
    /// Adds one CPU and one RAM sample. The CPU peak is the maximum over the kept CPU samples, and
    /// the RAM peak ends up as the rounded maximum of the kept RAM history.
    /// </summary>
    private void PushUsage(int cpu, int ram)
    {
        PushPoint(CpuSeries, Math.Clamp(cpu, 0, 100));
        // A line needs at least two points, so the empty-history placeholder stays until the
        // second tick.
        if (CpuSeries.Count >= 2) HasUsageHistory = true;
        PushRamUsage(Math.Clamp(ram, 0, 100));
        _cpuPeak = CpuSeries.Count == 0 ? 0 : (int)Math.Round(CpuSeries.Max(v => v.Value));
        _ramPeak = Math.Max(_ramPeak, Math.Clamp(ram, 0, 100));
        // After the first push the history is never empty, so this replaces the running maximum
        // set just above with the maximum of the last 60 RAM samples.
        if (_ramPeakHistory.Count > 0) _ramPeak = (int)Math.Round(_ramPeakHistory.Max());
        Raise(nameof(CpuPeakText)); Raise(nameof(RamPeakText));
    }
    private void PushRamUsage(double ram)
    {
        // Trimmed to the same 60 slots as the chart, so the peak covers the same window the chart
        // shows.
        _ramPeakHistory.Add(ram);
        while (_ramPeakHistory.Count > UsageHistorySlots) _ramPeakHistory.RemoveAt(0);
        PushPoint(RamSeries, ram, false);
    }
    /// <summary>
    /// Recomputes the coordinates of every point, rebuilds both geometries for the given series and
    /// updates the range label. The cpu parameter only chooses which cached fields and properties
    /// receive the result.
    /// </summary>
    private void PushPoint(ObservableCollection<UsageSample> series, double value, bool cpu = true)
    {
        series.Add(new UsageSample { Value = value });
        while (series.Count > UsageHistorySlots) series.RemoveAt(0);
        var count = series.Count;
        // Points are spread evenly across the width. Example: three samples get X = 0, 500 and
        // 1000. A single sample sits at the right edge, at 1000.
        for (var i = 0; i < count; i++)
            series[i].X = count == 1 ? UsageChartWidth
                : UsageChartWidth * i / (count - 1);
        for (var i = 0; i < count; i++)
            series[i].Y = UsageChartHeight - UsageChartHeight * series[i].Value / UsageChartHeight;

        var line = new StreamGeometry();
        using (var ctx = line.Open())
        {
            // Open polyline through all points in order.
            ctx.BeginFigure(new global::Avalonia.Point(series[0].X, series[0].Y), false);
            for (var i = 1; i < count; i++) ctx.LineTo(new global::Avalonia.Point(series[i].X, series[i].Y));
            ctx.EndFigure(isClosed: false);
        }
        var area = new StreamGeometry();
        using (var ctx = area.Open())
        {
            // The fill is a closed shape. It starts on the baseline below the first point, runs
            // through every sample, and drops back to the baseline at the last X.
            ctx.BeginFigure(new global::Avalonia.Point(series[0].X, UsageChartHeight), isFilled: true);
            for (var i = 0; i < count; i++) ctx.LineTo(new global::Avalonia.Point(series[i].X, series[i].Y));
            ctx.LineTo(new global::Avalonia.Point(series[count - 1].X, UsageChartHeight));
            ctx.EndFigure(isClosed: true);
        }
        if (cpu)
        {
            _cpuLine = line;
            _cpuArea = area;
            Raise(nameof(CpuLineGeometry));
            Raise(nameof(CpuAreaGeometry));
        }
        else
        {
            _ramLine = line;
            _ramArea = area;
            Raise(nameof(RamLineGeometry));
            Raise(nameof(RamAreaGeometry));
        }
        // Each sample covers two seconds. Example: 20 samples give 40 → "40 sec". 30 samples give
        // 60 → "1 min". 45 samples give 90, and integer division shows "1 min". 60 samples give "2
        // min".
        var span = series.Count * 2;
        // Die Verlaufsskala zeigt, wie lange der Verlauf zurückreicht: Sekunden
        // bis zu einer Minute, danach Minuten.
        var scaleText = span >= UsageHistorySlots
            ? $"{span / UsageHistorySlots} {Loc.T("unitMin")}"
            : $"{span} {Loc.T("unitSec")}";
        ChartRangeText = Loc.F("dash_range", scaleText);
    }

    /// <summary>Verlauf und Spitzenwerte zurücksetzen.</summary>
    private void ResetUsageHistory()
    {
        CpuSeries.Clear(); RamSeries.Clear();
        _ramPeakHistory.Clear();
        _cpuPeak = _ramPeak = 0;
        _cpuLine = _cpuArea = _ramLine = _ramArea = null;
        HasUsageHistory = false;
        Raise(nameof(CpuLineGeometry));
        Raise(nameof(CpuAreaGeometry));
        Raise(nameof(RamLineGeometry));
        Raise(nameof(RamAreaGeometry));
        Raise(nameof(CpuPeakText));
        Raise(nameof(RamPeakText));
    }

    /// <summary>Meldung unten rechts (Toast). Die Farbe folgt `kind`.</summary>
    public string ToastText { get => _toastText; private set => Set(ref _toastText, value); }
    public bool ToastVisible { get => _toastVisible; private set => Set(ref _toastVisible, value); }
    /// <summary>
    /// A real change raises both ToastBrush and ToastIcon, which are derived from the kind.
    /// </summary>
    public string ToastKind
    {
        get => _toastKind;
        private set { if (Set(ref _toastKind, value)) { Raise(nameof(ToastBrush)); Raise(nameof(ToastIcon)); } }
    }
    public IBrush ToastBrush => _toastKind switch
    {
        "warn"  => WarnBrush,
        "error" => ErrorBrush,
        "info"  => InfoBrush,
        _       => OkBrush,
    };
    /// <summary>
    /// Warnings use the "info" icon with the warning colour. Unknown kinds get the check icon.
    /// </summary>
    public Geometry ToastIcon => Icons.Get(_toastKind switch
    {
        "warn"  => "info",   // für Warnungen dient das Hinweis-i
        "error" => "close",
        "info"  => "info",
        _       => "check",
    });

    /// <summary>
    /// A new toast replaces the text and kind of the current one. Stop followed by Start restarts
    /// the full 3.5 s countdown.
    /// </summary>
    public void ShowToast(string text, string kind = "ok")
    {
        ToastText = text;
        ToastKind = kind;
        ToastVisible = true;
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    // ---------------------------------------------------------------- Bestätigung
    public string ConfirmTitle { get => _confirmTitle; private set => Set(ref _confirmTitle, value); }
    public string ConfirmText { get => _confirmText; private set => Set(ref _confirmText, value); }
    public bool ConfirmVisible { get => _confirmVisible; private set => Set(ref _confirmVisible, value); }
    public bool ConfirmDanger { get => _confirmDanger; private set => Set(ref _confirmDanger, value); }

    /// <summary>
    /// Only one question can be open. A second call before an answer replaces the text and the
    /// stored action, so the first action is dropped.
    /// </summary>
    public void AskConfirm(string title, string text, Action onYes, bool danger = false)
    {
        ConfirmTitle = title;
        ConfirmText = text;
        ConfirmDanger = danger;
        _confirmAction = onYes;
        ConfirmVisible = true;
    }

    // ---------------------------------------------------------------- Commands
    public ICommand RefreshCommand { get; }
    public ICommand ApplyAllCommand { get; }
    public ICommand ResetAllCommand { get; }
    public ICommand CreateRestorePointCommand { get; }
    public ICommand BackupRegistryCommand { get; }
    public ICommand OpenBackupFolderCommand { get; }
    public ICommand RestartAsAdminCommand { get; }
    public ICommand ConfirmYesCommand { get; }
    public ICommand ConfirmNoCommand { get; }
    public ICommand OpenLogCommand { get; }
    public ICommand ApplyServicesCommand { get; }
    public ICommand StartIntegrityCommand { get; }
    public ICommand StartCleanupCommand { get; }

    // ---------------------------------------------------------------- Integrität / Mehr
    public bool IntegrityBusy
    {
        // A change swaps the button between the running and start texts.
        get => _integrityBusy;
        set { if (Set(ref _integrityBusy, value)) Raise(nameof(IntegrityButtonText)); }
    }

    public string IntegrityDetails { get => _integrityDetails; set => Set(ref _integrityDetails, value); }
    public string IntegrityStatus
    {
        // An empty stored value means "use the localized idle text", which therefore follows
        // language changes.
        get => string.IsNullOrEmpty(_integrityStatus) ? Loc.T("intIdle") : _integrityStatus;
        set => Set(ref _integrityStatus, value);
    }
    public string IntegrityButtonText => IntegrityBusy ? Loc.T("intRunning") : Loc.T("intStart");
    public Geometry IntegrityIcon => Icons.Get("shieldcheck");

    // Systembereinigung
    public bool CleanupBusy
    {
        get => _cleanupBusy;
        set { if (Set(ref _cleanupBusy, value)) Raise(nameof(CleanupButtonText)); }
    }

    public string CleanupStatus
    {
        // An empty value shows the localized idle text, so it follows language changes just like
        // IntegrityStatus.
        get => string.IsNullOrEmpty(_cleanupStatus) ? Loc.T("clnIdle") : _cleanupStatus;
        set => Set(ref _cleanupStatus, value);
    }
    public string CleanupButtonText => CleanupBusy ? Loc.T("clnRunning") : Loc.T("clnStart");
    public Geometry CleanupIcon => Icons.Get("trash");

    // ---------------------------------------------------------------- Datenträger
    public double DiskUsedPercent { get => _diskUsedPercent; private set => Set(ref _diskUsedPercent, value); }
    public bool HasDisks { get => _hasDisks; private set { if (Set(ref _hasDisks, value)) Raise(nameof(NoDisks)); } }
    public bool NoDisks => !_hasDisks;

    public string DiskUsedText { get => _diskUsedText; private set => Set(ref _diskUsedText, value); }
    public string DiskTotalText { get => _diskTotalText; private set => Set(ref _diskTotalText, value); }
    public string DiskPercentText { get => _diskPercentText; private set => Set(ref _diskPercentText, value); }

    /// <summary>
    /// Rebuilds the drive bars from scratch. Drives that are not ready or report no size are
    /// skipped, and sizes are converted with 2^30 bytes per GB.
    /// </summary>
    public void RefreshDisks()
    {
        Disks.Clear();
        long used = 0, total = 0;
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady || drive.TotalSize <= 0) continue;
                var t = drive.TotalSize;
                var f = drive.AvailableFreeSpace;
                // Drives without a volume label are named by their root with the trailing
                // backslash removed, for example "C:".
                var name = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? drive.Name.TrimEnd('\\') : drive.VolumeLabel;
                Disks.Add(new DiskBar
                {
                    Name = name,
                    UsedGb = (t - f) / 1_073_741_824.0,
                    TotalGb = t / 1_073_741_824.0,
                    UsedPercent = 100.0 * (t - f) / t,
                });
                used += t - f;
                total += t;
            }
        }
        catch (Exception ex) { Log.Write("Datenträger nicht lesbar: " + ex.Message); }

        // Anteil am gemeinsamen Gesamtverbrauch, nicht die eigene Vollständigkeit:
        // Ein winziges Systemlaufwerk wäre sonst wie eine volle Platte gefärbt.
        var busy = Disks.Sum(d => d.UsedGb);
        foreach (var d in Disks)
            d.SharePercent = busy > 0 ? 100.0 * d.UsedGb / busy : 0;

        // Without any counted drive, every summary text goes back to "–" and NoDisks becomes true.
        HasDisks = total > 0;
        DiskUsedText = total > 0 ? FormatSize(used) : "–";
        DiskTotalText = total > 0 ? FormatSize(total) : "–";
        DiskUsedPercent = total > 0 ? Math.Clamp(100.0 * used / total, 0, 100) : 0;
        DiskPercentText = total > 0 ? ((int)Math.Round(DiskUsedPercent)) + " %" : "–";
    }

    /// <summary>
    /// Uses 2^30 bytes per GB, switches to TB from 1024 GB and shows at most one decimal in the
    /// current culture. Example: 500 GiB shows "500 GB", and 2048 GiB shows "2 TB".
    /// </summary>
    private static string FormatSize(double bytes)
    {
        var gb = bytes / 1_073_741_824.0;
        return gb >= 1024 ? (gb / 1024.0).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " " + Loc.T("unitTb")
                          : gb.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " " + Loc.T("unitGb");
    }
    private bool _updateBusy;
    /// <summary>
    /// A newer version that can be installed. It is null when none is known, after
    /// ApplyUpdateNotice(null) or after DismissUpdate.
    /// </summary>
    private Dalvidex.Core.Update.Info? _update;

    /// <summary>Voraussetzung fuer die Anmeldung noch nicht erfuellt.</summary>
    private Dalvidex.Core.Update.Info? _foreignVersion;

    /// <summary>
    /// Derived from _foreignVersion. While it is set, CanLogin is false and the button asks for an
    /// update.
    /// </summary>
    private bool _updateBlocks => _foreignVersion != null;

    public string MachineIdText => Loc.T("deviceId") + License.MachineIdDisplay;
    public string ServerText => Loc.T("serverOnline");

    /// <summary>
    /// Priority order: a blocking version, then a running check, then an unknown version, then a
    /// timed-out check, else the normal sign-in text.
    /// </summary>
    public string LoginButtonText
    {
        get
        {
            if (_updateBlocks) return Loc.T("signNeedUpdate");
            if (_isChecking) return Loc.T("signWait");
            if (_versionUnknown) return Loc.T("signOffline");
            return _checkTimedOut ? Loc.T("signTimeout") : Loc.T("signIn");
        }
    }

    // Während einer laufenden Prüfung und der Sperrfrist gibt es keinen zweiten Versuch.
    public bool CanLogin => _isLocked && !_isChecking && !_updateBlocks && _loginHoldLeft <= 0;

    // Wenn die Prüfung liegen bleibt: von Hand eine neue Prüfung anstoßen,
    // ohne die Anwendung neu zu starten.
    public bool NeedsVersionRetry => _versionUnknown && !_isChecking;
    public ICommand LoginCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand SignOutCommand { get; }
    public bool ShowSignOut => IsUnlocked;
    public string LoginError
    {
        get => _loginError;
        private set { if (Set(ref _loginError, value)) Raise(nameof(HasLoginError)); }
    }
    /// <summary>
    /// Any non-empty error text shows the error area.
    /// </summary>
    public bool HasLoginError => _loginError.Length > 0;

    public string StatusText
    {
        get => _statusText;
        private set { if (Set(ref _statusText, value)) Raise(nameof(HasStatus)); }
    }
    public bool HasStatus => _statusText.Length > 0;

    public bool CanRetry { get => _canRetry; private set => Set(ref _canRetry, value); }

    public string LockHint => ""; 

    /// <summary>
    /// Empty when no user name is stored, which hides the account area through HasAccount.
    /// </summary>
    public string AccountText => License.UserName is { Length: > 0 } n
        ? n
        : "";
    public bool HasAccount => AccountText.Length > 0;

    // ---------------------------------------------------------------- Update
    public bool UpdateVisible => _update != null;
    /// <summary>
    /// Shows the offered version number, or nothing when no update is pending.
    /// </summary>
    public string UpdateText => _update != null ? Loc.F("updateNeed", _update.Version) : "";
    /// <summary>
    /// Postponing is possible unless the offered update is mandatory.
    /// </summary>
    public bool UpdateCanPostpone => _update == null || !_update.IsMandatory;
    public bool ShowUpdateAction => _update != null && !_updateBusy;
    public bool LoginAllowed => !_updateBusy;

    public string UpdateStatus
    {
        get => _updateStatus;
        private set { if (Set(ref _updateStatus, value)) Raise(nameof(HasUpdateStatus)); }
    }
    public bool HasUpdateStatus => _updateStatus.Length > 0;

    /// <summary>
    /// Installing disables the install and login controls. Every property that reads _updateBusy is
    /// raised on a change.
    /// </summary>
    public bool UpdateBusy
    {
        get => _updateBusy;
        private set
        {
            if (Set(ref _updateBusy, value))
            {
                Raise(nameof(CanInstallUpdate)); Raise(nameof(ShowUpdateAction));
                Raise(nameof(LoginAllowed)); Raise(nameof(CanLogin)); Raise(nameof(LoginButtonText));
            }
        }
    }
    public bool CanInstallUpdate => !_updateBusy;

    public ICommand InstallUpdateCommand { get; }
    public ICommand DismissUpdateCommand { get; }

    /// <summary>
    /// Splits one notice into two independent states. _update is set only for a newer version, and
    /// _foreignVersion only when sign-in is blocked. Passing null clears both.
    /// </summary>
    private void ApplyUpdateNotice(Dalvidex.Core.Update.Info? info)
    {
        _update = info != null && info.IsNewer ? info : null;
        _foreignVersion = info != null && info.BlocksSignIn ? info : null;
        UpdateStatus = "";
        Raise(nameof(UpdateVisible)); Raise(nameof(UpdateText));
        Raise(nameof(UpdateCanPostpone)); Raise(nameof(ShowUpdateAction));
        Raise(nameof(LoginAllowed)); Raise(nameof(CanLogin)); Raise(nameof(LoginButtonText));
    }

    /// <summary>
    /// Does nothing when the value is unchanged. Otherwise it refreshes CanLogin, NeedsVersionRetry
    /// and the button text.
    /// </summary>
    private void SetVersionUnknown(bool unknown)
    {
        if (_versionUnknown == unknown) return;
        _versionUnknown = unknown;
        Raise(nameof(CanLogin));
        Raise(nameof(NeedsVersionRetry));
        Raise(nameof(LoginButtonText));
    }

    /// <summary>
    /// A null answer means the version could not be determined, which blocks sign-in through
    /// _versionUnknown. A newer version is installed automatically unless Update.AllowAutoInstall
    /// refuses. Exceptions are only logged and leave the state unchanged.
    /// </summary>
    public async Task CheckForUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            var info = await Update.CheckAsync(ct);
            if (info == null) { SetVersionUnknown(true); return; }
            SetVersionUnknown(false);
            if (info.IsMismatch)
                Log.Write($"Version {info.Version} erforderlich (laufend {Version})");
            // If the running file already matches the required version, the mismatch is ignored
            // and both the offer and the block are cleared.
            if (info.IsMismatch && Update.AlreadyCurrent(info))
            {
                Log.Write("Update: laufende Datei hat schon die Prüfsumme, kein Tausch");
                ApplyUpdateNotice(null);
                return;
            }
            // Old update status text is cleared only when versions match. On a mismatch the last
            // message stays visible.
            if (!info.IsMismatch) UpdateStatus = "";
            ApplyUpdateNotice(info);
            if (!info.IsNewer) return;
            // When Update.AllowAutoInstall refuses, the install is not repeated on its own. A
            // status text appears, and the offer stays for a manual install.
            if (!Update.AllowAutoInstall(info))
            {
                UpdateStatus = Loc.T("updLoop");
                Log.Write("Update: " + info.Version + " wird nicht erneut automatisch eingesetzt");
                return;
            }
            await InstallUpdateAsync();
        }
        catch (Exception ex) { Log.Write("Versionsprüfung: " + ex.Message); }
    }

    private async Task InstallUpdateAsync()
    {
        // Ignored without an offer or while an install is running. The offer is captured so a
        // dismiss during the install does not affect this run.
        if (_update == null || UpdateBusy) return;
        var info = _update;
        UpdateBusy = true;
        UpdateStatus = Loc.T("updateLoad");
        Log.Write("Update: lade " + info.Version + " von " + info.DownloadUrl);
        Dalvidex.Core.Update.Outcome outcome;
        // The callback writes download and install progress into UpdateStatus. An exception
        // becomes a failed outcome with the generic text.
        try { outcome = await Update.InstallAsync(info, text => UpdateStatus = text, default); }
        catch (Exception ex)
        {
            Log.Write("Update: " + ex);
            outcome = new Dalvidex.Core.Update.Outcome(false, Loc.T("updateFail"));
        }
        // Cleared before the outcome is examined, so the buttons come back on every path that does
        // not exit.
        UpdateBusy = false;
        if (outcome.Updated)
        {
            Log.Write("Update übernimmt: " + outcome.Message);
            UpdateStatus = Loc.T("updStarting");
            // A successful install ends the process. If Exit throws, Shutdown tries the desktop
            // lifetime instead.
            try { Environment.Exit(0); }
            catch { Shutdown(); }
            return;
        }
        if (!string.IsNullOrEmpty(outcome.Message))
        {
            Log.Write("Update nicht eingesetzt: " + outcome.Message);
            UpdateStatus = outcome.Message;
        }
        // An empty message, or a file that already matches, counts as nothing to do and clears the
        // offer. Otherwise the message stays, and so does the offer, so the user can try again.
        if (string.IsNullOrEmpty(outcome.Message) || Update.AlreadyCurrent(info))
        {
            ApplyUpdateNotice(null);
            UpdateStatus = "";
            return;
        }
        Log.Write("Update gescheitert: " + outcome.Message);
        UpdateStatus = outcome.Message;
    }

    /// <summary>
    /// Clears only the offer. A blocking _foreignVersion stays, so dismissing never unblocks
    /// sign-in.
    /// </summary>
    private void DismissUpdate()
    {
        _update = null;
        UpdateStatus = "";
        Raise(nameof(UpdateVisible)); Raise(nameof(UpdateText));
        Raise(nameof(UpdateCanPostpone)); Raise(nameof(ShowUpdateAction));
        Raise(nameof(LoginAllowed));
    }

    /// <summary>
    /// Prefers the desktop lifetime's Shutdown and returns. Only without a desktop lifetime, or
    /// after an error, does it call Environment.Exit.
    /// </summary>
    private static void Shutdown()
    {
        try
        {
            if (global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown(0);
                return;
            }
        }
        catch (Exception ex) { Log.Write("Beenden: " + ex.Message); }
        Environment.Exit(0);
    }

    /// <summary>
    /// A failed server sign-out is only logged. The UI is locked and the pulse stopped either way.
    /// </summary>
    public async Task SignOutAsync()
    {
        try { await License.SignOutAsync(default); }
        catch (Exception ex) { Log.Write("Abmelden: " + ex.Message); }
        StopSessionPulse();
        IsLocked = true;
        LoginError = "";
        CanRetry = false;
        Raise(nameof(AccountText));
        Raise(nameof(HasAccount));
        AddActivity(Loc.T("signedOut"), "info");
    }

    public Geometry NavIconShield => Icons.Get("shieldcheck");
    /// <summary>
    /// Yes or no text depending on whether the process runs elevated.
    /// </summary>
    public string? AdminShortText => !Platform.IsElevated ? Loc.T("adminNo") : Loc.T("adminYes");
    public IBrush? AdminShortBrush => !Platform.IsElevated ? DangerStatusBrush : OkStatusBrush;

    private static readonly IBrush OkStatusBrush = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#3B82F6"));
    private static readonly IBrush DangerStatusBrush = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#E8B341"));

    public Geometry NavIconPoints => Icons.Get("sparkle");
    public Geometry NavIconHome => Icons.Get("home");
    public Geometry CpuIcon => Icons.Get("cpu");
    public Geometry RamIcon => Icons.Get("ram");

    public Geometry CpuArc => Arc(CpuUsage, 58, 6);
    public Geometry RamArc => Arc(RamUsage, 58, 6);
    public IBrush FortniteCheckBrush => FortniteChecks.Count > 0 ? FortniteChecks[0].Brush : WarnBrush;

    public Geometry DiskIcon => Icons.Get("hdd");
    public Geometry FortniteCardIcon => Icons.Get("crosshair");
    public Geometry LoadIcon => Icons.Get("gauge");

    // ---------------------------------------------------------------- Aufbau
    private bool _initialized;

    /// <summary>
    /// Runs once per process. A later sign-in after a sign-out skips the scan and the monitor,
    /// which is still running.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized) return;
        _initialized = true;
        AddActivity(Loc.T("started"), "info");
        await RefreshAsync();
        StartMonitor();
    }

    // Ein Fehler beim Prüfen gilt als verfügbar.
    private static bool NotAvailable(Tweak model)
    {
        // If the availability check throws, the tweak counts as available and the error is logged.
        try { return model.Unavailable(); }
        catch (Exception ex) { Log.Write("Unavailable " + model.Id + ": " + ex.Message); return false; }
    }

    /// <summary>
    /// The three lists are copied with ToList before going to the worker thread. The worker loops
    /// over these copies, while the row objects themselves are shared and updated only through
    /// posts.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        BusyText = Loc.T("scanning");
        var tweaks = Tweaks.ToList();
        var services = Services.ToList();
        var apps = Apps.ToList();
        var total = tweaks.Count;
        // Shared progress counter. Only the worker increments it.
        var done = 0;
        var biosSnap = BiosSnapshot.Empty;

        try
        {
            await Task.Run(() =>
            {
                // Ergebnisse in Paketen zu acht an die Oberflaeche melden, damit der
                // Hauptfaden nicht mit Einzelaufrufen geflutet wird.
                var batch = new System.Collections.Generic.List<(TweakViewModel v, bool? scan, bool na)>();
                // Each tweak is detected and checked for availability in turn. Results are posted
                // to the UI in groups of eight.
                for (var i = 0; i < tweaks.Count; i++)
                {
                    var t = tweaks[i];
                    bool? scan = null;
                    // A failed detection leaves scan as null, so the row shows an unknown state
                    // instead of on or off.
                    try { scan = t.Model.Detect(); }
                    catch (Exception ex) { Log.Write("Detect " + t.Id + ": " + ex.Message); }
                    batch.Add((t, scan, NotAvailable(t.Model)));
                    var n = ++done;
                    // Posts after every eighth result and after the last one. Example: 20 tweaks
                    // post after 8, 16 and 20.
                    if (batch.Count < 8 && n != total) continue;
                    // The batch is copied because it is cleared and refilled before the posted
                    // delegate runs.
                    var snap = batch.ToList();
                    batch.Clear();
                    var txt = Loc.F("scanProg", n, total);
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        foreach (var x in snap) x.v.SetFromScan(x.scan, x.na);
                        BusyText = txt;
                    });
                }

                foreach (var s in services)
                {
                    // The disabled state is read on the worker, so the posted delegate only
                    // assigns the value.
                    var disabled = s.Entry.IsDisabled;
                    global::Avalonia.Threading.Dispatcher.UIThread.Post(() => s.SetFromScan(disabled));
                }
                // Posted after the service updates, so the bundle states are derived from the new
                // row states.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(SyncBundles);

                if (Platform.Win)
                {
                    // Clears the package cache before reading, so removals made outside the
                    // program show up.
                    AppxScanner.Invalidate();
                    var set = AppxScanner.InstalledPackageNames();
                    foreach (var vm in apps)
                    {
                        var installed = AppxScanner.IsInstalled(set, vm.Package);
                        global::Avalonia.Threading.Dispatcher.UIThread.Post(() => vm.SetFromScan(installed));
                    }
                }
                else
                {
                    // Preview outside Windows: every third app, at indices 0, 3, 6 and so on, is
                    // shown as not installed.
                    int cnt = 0;
                    foreach (var vm in apps)
                    {
                        var on = cnt++ % 3 != 0;
                        global::Avalonia.Threading.Dispatcher.UIThread.Post(() => vm.SetFromScan(on));
                    }
                }

                // A failed firmware read leaves biosSnap as Empty, and ApplyBios then shows the
                // unknown texts.
                try { biosSnap = BiosInfo.Collect(); }
                catch (Exception ex) { Log.Write("BIOS Collect: " + ex.Message); }
            });

            // A finished scan shows the current state, so any "restart needed" marks are dropped.
            foreach (var t in Tweaks) t.PendingRestart = false;

            ApplyBios(biosSnap);

            RefreshStats();
            // Local time of day without a date. The first assignment also switches the label away
            // from "not yet".
            LastScanText = DateTime.Now.ToString("HH:mm:ss");
            AddActivity(Loc.T("scanDone"), "ok");
        }
        catch (Exception ex)
        {
            Log.Write("RefreshAsync: " + ex.Message);
            ShowToast(Loc.T("actionFail"), "error");
        }
        finally
        {
            BusyText = "";
            IsBusy = false;
        }
    }

    /// <summary>
    /// Counts only tweaks that are not actions and count toward the score. Unavailable ones stay in
    /// the total but not in the open count.
    /// </summary>
    public void RefreshStats()
    {
        var applicable = Tweaks.Where(t => !t.IsAction && t.Model.CountsTowardScore).ToList();
        TotalCount = applicable.Count;
        AppliedCount = applicable.Count(t => t.IsOn);
        OpenCount = applicable.Count(t => !t.IsOn && !t.IsUnavailable);
        WarningCount = applicable.Count(t => t.IsOn && t.HasWarning);

        // Punktzahl: Nenner sind die überhaupt anwendbaren Schalter.
        var measurable = applicable.Count(t => !t.IsUnavailable);
        // Unavailable tweaks are left out of numerator and denominator. Example: 40 applicable, 5
        // unavailable and 21 on among the rest gives 21 / 35 = 60.
        Score = measurable == 0
            ? 0
            : (int)Math.Round((double)applicable.Count(t => t.IsOn && !t.IsUnavailable) / measurable * 100.0);
        Raise(nameof(ScoreArc));

        // Anzahl der Schalter je Gruppe in der Navigation
        foreach (var nav in Nav.Where(n => n.Kind == "group" && n.Arg != null))
        {
            // Badges count all non-action tweaks of the group, including unavailable tweaks and
            // those that do not count toward the score. A zero count hides the badge.
            var count = Tweaks.Count(t => t.Group == nav.Arg && !t.IsAction);
            nav.BadgeValue = count > 0 ? count.ToString() : null;
        }

        // Dashboard-Kacheln
        Categories.Clear();
        // The five tiles in fixed order. Each tile's lock follows the tier rule for the page of
        // its group.
        var groups = new[]
        {
            (TweakGroups.Allgemein, "settings"),
            (TweakGroups.Erweitert, "bolt"),
            (TweakGroups.Netzwerk, "wifi"),
            (TweakGroups.Datenschutz, "eye"),
            (TweakGroups.Fortnite, "crosshair"),
        };
        foreach (var (g, icon) in groups)
        {
            var group = Tweaks.Where(t => t.Group == g && !t.IsAction).ToList();
            Categories.Add(new DashboardCategory
            {
                Name = Loc.Group(g), IconKey = icon,
                Applied = group.Count(t => t.IsOn), Total = group.Count,
                IsLocked = !Tier.AllowsPage(Tier.PageOfGroup(g)),
            });
        }

        // Fortnite
        FortniteChecks.Clear();
        // Four game check rows: install found, process priority tweak, config tweak and the
        // defender exclusion tweak. A missing tweak id counts as not done.
        var root = FortniteLocation.Root;
        FortniteChecks.Add(new FortniteCheck { Label = root != null ? Loc.T("fnFound") : Loc.T("fnMissing"), Ok = root != null });
        FortniteChecks.Add(new FortniteCheck { Label = Loc.T("fnPriority"), Ok = Tweaks.FirstOrDefault(t => t.Id == "game.priority")?.IsOn == true });
        var config = Tweaks.FirstOrDefault(t => t.Id == "game.config")?.IsOn == true;
        FortniteChecks.Add(new FortniteCheck { Label = config ? Loc.T("fnConfig") + " · " + Loc.T("optimized") : Loc.T("fnConfig"), Ok = config });
        FortniteChecks.Add(new FortniteCheck { Label = Loc.T("fnDefender"), Ok = Tweaks.FirstOrDefault(t => t.Id == "game.defexclude")?.IsOn == true });

        Raise(nameof(FortnitePathText));
        Raise(nameof(FortniteFound));
    }

    public string FortnitePathText => FortniteLocation.Root ?? Loc.T("dash_fnMissing");
    public bool FortniteFound => FortniteLocation.Root != null;

    private void ApplyBios(BiosSnapshot snap)
    {
        // Null is replaced by the empty snapshot, and that value is also cached for language
        // changes.
        _bios = snap ?? BiosSnapshot.Empty;
        var board = string.IsNullOrWhiteSpace(_bios.BoardProduct) ? Loc.T("bios_unknown") : _bios.BoardProduct;
        BiosBoardName = board;
        BiosManufacturer = Dash(_bios.BoardManufacturer);
        var firmware = JoinMeta(_bios.BiosVendor, _bios.BiosVersion, _bios.BiosDate);
        // Vendor, version and date are joined with " · ". If all three are blank, the dash text is
        // shown.
        BiosFirmware = string.IsNullOrWhiteSpace(firmware) ? Loc.T("bios_dash") : firmware;
        // Blank firmware names fall back to the names from DeviceInfo, and then to the dash text.
        BiosCpuName = Dash(string.IsNullOrWhiteSpace(_bios.CpuName) ? Device.CpuName : _bios.CpuName);
        BiosGpuName = Dash(string.IsNullOrWhiteSpace(_bios.GpuName) ? Device.GpuName : _bios.GpuName);
        BiosRamSummary = BuildRamSummary(_bios);

        BiosModules.Clear();
        // Eine Zeile je Steckplatz.
        foreach (var m in _bios.Modules)
        {
            // Integer division truncates. Example: 16384 MB gives "16 GB", and 1536 MB gives "1
            // GB". Sizes below 1024 stay in MB.
            var size = m.SizeMb >= 1024 ? $"{m.SizeMb / 1024} GB" : $"{m.SizeMb} MB";
            // The configured speed is preferred over the rated speed. Zero for both leaves the
            // speed empty.
            var mhz = m.ConfiguredMhz > 0 ? m.ConfiguredMhz : m.SpeedMhz;
            var speed = mhz > 0 ? mhz + " MT/s" : "";
            var slot = string.IsNullOrWhiteSpace(m.Locator) ? "" : m.Locator + " · ";
            var vendor = string.IsNullOrWhiteSpace(m.Manufacturer) ? "" : " · " + m.Manufacturer;
            // The final Trim removes the trailing space left when speed and vendor are empty.
            BiosModules.Add(new BiosModuleRow { Text = $"{slot}{size} {m.TypeName} {speed}{vendor}".Trim() });
        }

        // The label follows the CPU vendor name. An empty snapshot CPU name falls back to
        // DeviceInfo.
        var xmpLabel = XmpLabel(_bios.CpuName.Length > 0 ? _bios.CpuName : Device.CpuName);
        BiosFlags.Clear();
        BiosFlags.Add(Flag(xmpLabel, _bios.Xmp));
        BiosFlags.Add(Flag(Loc.T("bios_dual"), _bios.DualChannel));
        BiosFlags.Add(Flag(Loc.T("bios_rebar"), _bios.Rebar));
        BiosFlags.Add(Flag(Loc.T("bios_uefi"), _bios.Uefi));

        Raise(nameof(BiosBoardName));
        Raise(nameof(BiosManufacturer));
        Raise(nameof(BiosFirmware));
        Raise(nameof(BiosCpuName));
        Raise(nameof(BiosGpuName));
        Raise(nameof(BiosRamSummary));
        Raise(nameof(NoBiosModules));
    }

    /// <summary>
    /// Blank or null becomes the dash text. Anything else is trimmed.
    /// </summary>
    private static string Dash(string? value)
        => string.IsNullOrWhiteSpace(value) ? Loc.T("bios_dash") : value!.Trim();

    /// <summary>
    /// Skips blank parts, so no doubled separators appear. Example: ("A", "", "B") gives "A · B".
    /// </summary>
    private static string JoinMeta(params string?[] parts)
    {
        var list = new System.Collections.Generic.List<string>();
        foreach (var p in parts)
            if (!string.IsNullOrWhiteSpace(p)) list.Add(p!.Trim());
        return string.Join(" · ", list);
    }

    /// <summary>
    /// AMD and Ryzen are checked first, so a name containing both AMD and Intel gives "EXPO".
    /// Unknown vendors get the generic label.
    /// </summary>
    private static string XmpLabel(string? cpu)
    {
        var c = cpu ?? "";
        if (c.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0
            || c.IndexOf("Ryzen", StringComparison.OrdinalIgnoreCase) >= 0) return "EXPO";
        if (c.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) return "XMP";
        return Loc.T("bios_xmp");
    }

    /// <summary>
    /// Example: two 16384 MB modules, TotalMb 32768, configured at 6000 MT/s with a nonzero type
    /// code gives "32 GB · &lt;kit text for 2 × 16&gt; · &lt;type&gt;-6000".
    /// </summary>
    private static string BuildRamSummary(BiosSnapshot s)
    {
        // Neither a total nor any modules: the unknown text.
        if (s.TotalMb <= 0 && s.Modules.Count == 0) return Loc.T("bios_unknown");
        var total = s.TotalMb >= 1024 ? $"{s.TotalMb / 1024.0:0.#} GB" : $"{s.TotalMb} MB";
        var count = s.Modules.Count;
        var eachMb = count > 0 ? s.Modules[0].SizeMb : 0;
        var same = count > 0 && s.Modules.TrueForAll(m => m.SizeMb == eachMb);
        // A kit text appears only when all modules share one size of at least 1 GB. Otherwise the
        // text only gives the module count.
        var kit = count > 0 && same && eachMb >= 1024 ? Loc.F("bios_kit", count, eachMb / 1024) : count > 0 ? Loc.F("bios_dimms", count) : "";
        int bestMhz = 0;
        byte anyType = 0;
        foreach (var m in s.Modules)
        {
            var mhz = m.ConfiguredMhz > 0 ? m.ConfiguredMhz : m.SpeedMhz;
            if (mhz > bestMhz) bestMhz = mhz;
            // The last module with a nonzero type code decides the type name.
            if (m.TypeCode != 0) anyType = m.TypeCode;
        }
        var typeName = anyType == 0 ? "" : BiosInfo.MemTypeName(anyType);
        // With a type, the format is "<type>-<speed>". Without a type, the speed shows as MT/s.
        // Without a speed, only the type name, which may be empty.
        var speed = bestMhz > 0 ? (typeName.Length > 0 ? typeName + "-" + bestMhz : bestMhz + " MT/s") : typeName;
        return JoinMeta(total, kit, speed);
    }

    private static BiosFlag Flag(string title, BiosTri state)
    {
        // "Likely on" reads the same as "on". "Likely off" keeps its own text. Anything else is
        // unknown.
        var (text, kind) = state switch
        {
            BiosTri.On => (Loc.T("bios_on"), "ok"),
            BiosTri.LikelyOn => (Loc.T("bios_on"), "ok"),
            BiosTri.Off => (Loc.T("bios_off"), "off"),
            BiosTri.LikelyOff => (Loc.T("bios_likelyOff"), "off"),
            _ => (Loc.T("bios_unknown"), "unknown"),
        };
        return new BiosFlag { Title = title, Value = text, Kind = kind };
    }

    // ---------------------------------------------------------------- Aktivität
    public void AddActivity(string text, string kind = "info")
    {
        // Newest first, and the list is cut to 40 entries by removing from the end.
        Activity.Insert(0, new ActivityItem { Time = DateTime.Now.ToString("HH:mm:ss"), Text = text, Kind = kind });
        while (Activity.Count > 40) Activity.RemoveAt(Activity.Count - 1);
    }

    /// <summary>Für Schalter, Dienste und Apps: nach Abmeldung keine Windows-Eingriffe mehr.</summary>
    private bool MustBeActivated()
    {
        // A toast is shown only when the license is not activated. Callers then undo the row
        // change themselves.
        if (License.RequireActivated()) return true;
        ShowToast(Loc.T("licRelog"), "warn");
        return false;
    }

    // ---------------------------------------------------------------- Schalter anwenden
    private async void OnTweakToggle(TweakViewModel vm, bool on)
    {
        // The row has already flipped, so each refusal turns it back to the state it had before
        // the click.
        if (!MustBeActivated()) { vm.SetFromScan(!on); return; }
        if (vm.IsBusy) { vm.SetFromScan(!on); return; }
        if (IsBusy)
        {
            vm.SetFromScan(!on);
            Log.Write("Schalter " + vm.Id + ": Prüfung/Sammelaktion läuft – Klick nicht ausgeführt");
            ShowToast(Loc.T("busyWait"), "warn");
            return;
        }
        // Tweaks not released by the loaded catalog are refused, whatever the tier.
        if (!CatalogUnlock.Allows(vm.Id))
        {
            Log.Write("CatalogUnlock: " + vm.Id + " nicht freigegeben (ready=" + CatalogUnlock.Ready + ")");
            vm.SetFromScan(!on);
            ShowToast(Loc.T("catFail"), "warn");
            return;
        }
        // Die Spielkonfiguration verlangt das geschlossene Spiel: Läuft es, wird
        // nachgefragt und das Spiel vor dem Anwenden beendet.
        if (on && vm.Id == "game.config" && FortniteGus.GameIsRunning())
        {
            // The config tweak needs the game closed. The row goes back to off, and only after Yes
            // and a successful stop of the game is the tweak applied.
            vm.SetFromScan(false);
            AskConfirm(Loc.T("fnRunningTitle"), Loc.T("fnRunningBody"), () =>
            {
                if (!FortniteGus.TryStopGame()) { ShowToast(Loc.T("fnRunningFail"), "error"); return; }
                // Fire-and-forget from the dialog callback. ApplyTweakAsync catches its own
                // exceptions.
                _ = ApplyTweakAsync(vm, on);
            });
            return;
        }
        await ApplyTweakAsync(vm, on);
    }

    /// <summary>
    /// Maps a tweak group to the page id the tier rules use.
    /// </summary>
    internal static string GroupKind(string group) => Tier.PageOfGroup(group);

    private async Task ApplyTweakAsync(TweakViewModel vm, bool on)
    {
        // Stufe auch hier prüfen, nicht nur in der Navigation
        if (!Tier.AllowsPage(GroupKind(vm.Group)))
        {
            // The tier is checked again, because a toggle can arrive from a page that was opened
            // before the tier changed.
            vm.SetFromScan(!on);
            Log.Write($"Stufe {Tier.Current}: {vm.Id} ({vm.Group}) gesperrt");
            ShowToast(Loc.T("tierLockedToast"), "warn");
            return;
        }
        // Only the row is marked busy here, not the global flag. A single toggle therefore does
        // not block other rows, but RefreshAsync and bulk actions do block it.
        vm.IsBusy = true;
        BusyText = Loc.F("busyDots", vm.Title);

        bool? result = null;
        bool wrote = false;
        var reason = "";
        try
        {
            await Task.Run(() =>
            {
                // Execute and Detect run one after the other on the same worker. reason keeps the
                // exception text for the toast.
                try { wrote = vm.Model.Execute(on); }
                catch (Exception ex) { reason = ex.Message; Log.Write("Apply " + vm.Id + ": " + ex.Message); }
                try { result = vm.Model.Detect(); }
                catch (Exception ex) { Log.Write("Detect " + vm.Id + ": " + ex.Message); }
            });

            // Schreiben fehlgeschlagen: den tatsächlich gelesenen Zustand anzeigen
            if (!wrote)
            {
                // A failed write shows the state that was read back, which may be null (unknown).
                // It also drops the restart mark.
                vm.SetFromScan(result);
                vm.PendingRestart = false;
                ShowToast(string.IsNullOrWhiteSpace(reason)
                    ? Loc.T("actionFail") : Loc.F("actionFailWhy", reason), "error");
                AddActivity(Loc.F("tweakState", vm.Title, Loc.T("actionFail"), ""), "warn");
                return;
            }

            // A null result means the write succeeded but the state could not be read. The row
            // shows the requested state, and the next scan corrects it if needed.
            if (result == null)
            {
                // Zustand nicht lesbar: die Anzeige folgt dem Wunsch, der nächste
                // Prüflauf korrigiert.
                vm.SetFromScan(on);
                vm.PendingRestart = vm.Model.NeedsRestart;
            }
            else if (result == on)
            {
                vm.SetFromScan(on);
                vm.PendingRestart = false;
            }
            else if (vm.Model.NeedsRestart)
            {
                // Geschrieben, wirkt aber erst nach einem Neustart.
                vm.SetFromScan(on);
                vm.PendingRestart = true;
            }
            else
            {
                // Registry widerspricht dem Klick: Ziel nicht als erledigt melden
                vm.SetFromScan(result);
                // Shows the value that was read back and reports a failure, without refreshing the
                // stats.
                vm.PendingRestart = false;
                ShowToast(Loc.T("actionFail"), "error");
                AddActivity(Loc.F("tweakState", vm.Title, on ? Loc.T("activated") : Loc.T("deactivated"), ""), "warn");
                return;
            }

            // Runs only on the success paths, so the score, badges and tiles reflect the new
            // state.
            RefreshStats();

            // One-shot action tweaks report "ran". There is no on/off text and no restart hint.
            if (vm.IsAction)
            {
                AddActivity(Loc.F("tweakRun", vm.Title), "ok");
                ShowToast(Loc.F("tweakRun", vm.Title));
                return;
            }
            else
            {
                AddActivity(Loc.F("tweakToggle", vm.Title, on ? Loc.T("activated") : Loc.T("deactivated")), on ? "ok" : "info");
                ShowToast(Loc.F("tweakState", vm.Title, on ? Loc.T("activated") : Loc.T("deactivated"),
                    vm.PendingRestart ? Loc.T("needRestart") : ""),
                    vm.PendingRestart ? "warn" : on ? "ok" : "info");
            }

            // Outside Windows a preview warning replaces the success toast.
            if (!Platform.Win)
                ShowToast(Loc.T("previewNoWrite"), "warn");
        }
        catch (Exception ex)
        {
            Log.Write("ApplyTweak: " + ex.Message);
            ShowToast(Loc.T("actionFail"), "error");
        }
        finally
        {
            vm.IsBusy = false;
            BusyText = "";
        }
    }

    // ---------------------------------------------------------------- Dienste (Schalter bleibt)
    private async void OnServiceToggle(ServiceViewModel vm, bool disable)
    {
        // disable is the requested state. Each refusal turns the row back to !disable, the state
        // before the click.
        if (!Tier.AllowsPage("services")) { vm.SetFromScan(!disable); ShowToast(Loc.T("tierLockedToast"), "warn"); return; }
        // Keine Dienststeuerung nach Abmeldung.
        if (!MustBeActivated()) { vm.SetFromScan(!disable); return; }

        // A service that is not installed is always shown as not disabled, and the user gets a
        // warning.
        if (!vm.Available)
        {
            vm.SetFromScan(false); ShowToast(Loc.F("svcMissing", vm.ServiceName), "warn"); AddActivity(Loc.F("svcGone", vm.Name), "warn");
            return;
        }
        if (!CatalogUnlock.Allows(vm.Entry.Id))
        {
            vm.SetFromScan(!disable); ShowToast(Loc.T("catFail"), "warn"); return;
        }

        // Checked after the tier, license and catalog guards, so those refusals show their own
        // messages first.
        if (IsBusy || vm.IsBusy)
        {
            vm.SetFromScan(!disable);
            return;
        }
        vm.IsBusy = true;
        try
        {
            // Switching a service back on restores it with automatic start. The returned bool only
            // drives the message.
            var ok = await Task.Run(() =>
                disable ? ServiceControl.Disable(vm.ServiceName)
                        : ServiceControl.Restore(vm.ServiceName, ServiceControl.StartAutomatic, true));

            // The row always shows the state read back from the system, even when the call
            // reported failure.
            vm.SetFromScan(vm.Entry.IsDisabled);
            SyncBundles();
            if (!ok)
            {
                Log.Write($"Dienst {vm.ServiceName}: Umschalten auf {(disable ? "aus" : "an")} abgelehnt");
                AddActivity(Loc.F("svcFail", vm.Name), "warn");
                ShowToast(Loc.F("svcFail", vm.Name), "warn");
                return;
            }
            AddActivity(Loc.F("svcToggle", vm.Name, disable ? Loc.T("deactivated") : Loc.T("activated")), disable ? "ok" : "info");
            ShowToast(Loc.F("svcState", vm.Name, disable ? Loc.T("deactivated") : Loc.T("activated")));
        }
        catch (Exception ex)
        {
            Log.Write("OnServiceToggle: " + ex.Message);
            vm.SetFromScan(vm.Entry.IsDisabled);
            ShowToast(Loc.T("actionFail"), "error");
        }
        finally { vm.IsBusy = false; }
    }

    /// <summary>Gruppenanzeige aus den Dienstzuständen neu setzen.</summary>
    private void SyncBundles()
    {
        // Recomputes every bundle from its members' current states.
        foreach (var b in ServiceBundlesUi) b.SyncFromMembers();
    }

    /// <summary>
    /// Schalter einer Dienstgruppe. Riskante Gruppen werden vor dem Abschalten
    /// bestätigt.
    /// </summary>
    private async void OnBundleToggle(ServiceBundleViewModel bundle, bool disable)
    {
        // Refusals call SyncFromMembers instead of a state argument, so the bundle switch goes
        // back to what its members show.
        if (!Tier.AllowsPage("services")) { bundle.SyncFromMembers(); ShowToast(Loc.T("tierLockedToast"), "warn"); return; }
        // Dienstgruppe: gleiches Schloss wie die einzelnen Dienstzeilen
        if (!MustBeActivated()) { bundle.SyncFromMembers(); return; }

        if (IsBusy || bundle.IsBusy) { bundle.SyncFromMembers(); return; }
        // Nur die verfügbaren Dienste bewegen; fehlende bleiben unberührt
        var targets = bundle.Members.Where(s => s.Available && s.IsDisabled != disable).ToList();
        // Only available members whose state differs from the request count. If none remain, the
        // switch just resyncs.
        if (targets.Count == 0) { bundle.SyncFromMembers(); return; }

        // Turning off a risky bundle asks first. The switch is resynced at once and moves only
        // after the services change.
        if (disable && bundle.HasRisk)
        {
            // The warning text comes from the catalog entry of the bundle, with a general
            // side-effect warning as fallback.
            AskConfirm(bundle.Title, Loc.Catalog(bundle.Id, "w", Loc.T("warn_side")),
                () => _ = ApplyBundleAsync(bundle, disable));
            bundle.SyncFromMembers();
            return;
        }
        await ApplyBundleAsync(bundle, disable);
    }

    private async Task ApplyBundleAsync(ServiceBundleViewModel bundle, bool disable)
    {
        // Busy state and targets are checked again, because a confirmation can arrive after the
        // services changed.
        if (IsBusy) { bundle.SyncFromMembers(); return; }
        var targets = bundle.Members.Where(s => s.Available && s.IsDisabled != disable).ToList();
        if (targets.Count == 0) { bundle.SyncFromMembers(); return; }
        bundle.IsBusy = true;
        // Every target row, the bundle and the global flag are all marked busy until the finally
        // block.
        foreach (var s in targets) s.IsBusy = true;
        IsBusy = true;
        BusyText = disable ? Loc.T("svcBusyOff") : Loc.T("svcBusyOn");
        try
        {
            var results = await Task.Run(() =>
            {
                var r = new System.Collections.Generic.List<(ServiceViewModel s, bool disabled)>(targets.Count);
                foreach (var s in targets)
                {
                    // SetServiceDisabled skips ids the catalog does not release. Each service's
                    // state is read back after the attempt anyway.
                    SetServiceDisabled(s, disable);
                    r.Add((s, s.Entry.IsDisabled));
                }
                return r;
            });
            foreach (var (s, disabled) in results)
                s.SetFromScan(disabled);
            SyncBundles();
            // The counts use the number of targets, not the number of services that actually
            // changed.
            AddActivity(Loc.F("svcProfile", bundle.Title, targets.Count), disable ? "ok" : "info");
            ShowToast(Loc.F("nSvc", targets.Count), disable ? "warn" : "info");
        }
        catch (Exception ex)
        {
            Log.Write("ApplyBundle: " + ex.Message);
            ShowToast(Loc.T("actionFail"), "error");
            bundle.SyncFromMembers();
        }
        finally
        {
            foreach (var s in targets) s.IsBusy = false;
            bundle.IsBusy = false;
            IsBusy = false;
            BusyText = "";
        }
    }

    /// <summary>Schaltet einen Dienst, sofern der Katalog ihn freigibt.</summary>
    private static void SetServiceDisabled(ServiceViewModel s, bool disable)
    {
        // Ids not released by the catalog are skipped without any message.
        if (!CatalogUnlock.Allows(s.Entry.Id)) return;
        if (disable) ServiceControl.Disable(s.ServiceName);
        else ServiceControl.Restore(s.ServiceName, ServiceControl.StartAutomatic, true);
    }

    // ---------------------------------------------------------------- Integrität & Aufräumen
    public async Task StartIntegrityAsync()
    {
        // Needs an activated license, Windows and an elevated process. A second start while
        // running is ignored.
        if (!MustBeActivated()) return;
        if (IntegrityBusy) return;
        if (!Platform.Win) { ShowToast(Loc.T("winOnly"), "warn"); return; }
        if (!Platform.IsElevated) { ShowToast(Loc.T("notElevated"), "warn"); return; }

        IntegrityBusy = true;
        IntegrityStatus = Loc.T("intStartHint");
        IntegrityDetails = "";
        // All steps go back to idle, so the results of an earlier run are not mixed in.
        foreach (var s in IntegritySteps)
            s.Status = "idle";
        AddActivity(Loc.T("intStart"), "info");

        // The steps run one after another on a single worker: chkdsk, then dism, then sfc.
        await Task.Run(() =>
        {
            RunIntegrityStep("chkdsk", SystemIntegrity.ChkDsk);
            RunIntegrityStep("dism", SystemIntegrity.Dism);
            RunIntegrityStep("sfc", SystemIntegrity.Sfc);
        });

        var fails = IntegritySteps.Count(s => s.Status == "fail");
        var notes = IntegritySteps.Count(s => s.Status == "note");
        // Failures outrank notes. Example: one failure and two notes give the failure summary with
        // count 1 and a "warn" toast.
        IntegrityStatus = fails > 0 ? Loc.F("intFail", fails) :
            notes > 0 ? Loc.F("intNote", notes) : Loc.T("intOk");
        var summary = IntegrityStatus;
        IntegrityBusy = false;
        var kind = fails > 0 ? "warn" : notes > 0 ? "info" : "ok";
        AddActivity(summary, kind);
        ShowToast(summary, kind);
    }

    /// <summary>
    /// Runs on the worker. All UI changes go through Post. First throws if the id is not in
    /// IntegritySteps.
    /// </summary>
    private void RunIntegrityStep(string id, Func<SystemIntegrity.StepResult> run)
    {
        var step = IntegritySteps.First(s => s.Id == id);
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            step.Status = "run";
            step.Detail = "";
            IntegrityStatus = Loc.F("intStep", step.Label);
        });

        SystemIntegrity.StepResult result;
        try { result = run(); }
        catch (Exception ex)
        {
            Log.Write("Integrity " + id + ": " + ex.Message);
            // An exception becomes a failed step with exit code -1. The following steps still run.
            result = new SystemIntegrity.StepResult(id, SystemIntegrity.StepState.Fail, ex.Message, -1, "");
        }

        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Any state other than Ok, Note or Skip shows as "fail".
            step.Status = result.State switch
            {
                SystemIntegrity.StepState.Ok => "ok",
                SystemIntegrity.StepState.Note => "note",
                SystemIntegrity.StepState.Skip => "skip",
                _ => "fail",
            };
            step.Detail = result.Detail;
            // Die Details wachsen Schritt für Schritt um eine Zeile.
            var line = string.IsNullOrWhiteSpace(result.Detail)
                ? step.Label
                : step.Label + ": " + result.Detail;
            // The details grow by one line per step, as "Label" or "Label: detail".
            IntegrityDetails = string.IsNullOrWhiteSpace(IntegrityDetails)
                ? line
                : IntegrityDetails + "\n" + line;
            IntegrityStatus = result.Detail.Length > 0 ? result.Detail : line;
        });
    }

    /// <summary>
    /// Unlike the integrity run, the cleanup does not require elevation.
    /// </summary>
    public async Task StartCleanupAsync()
    {
        if (!MustBeActivated()) return;
        if (CleanupBusy) return;
        if (!Platform.Win) { ShowToast(Loc.T("winOnly"), "warn"); return; }

        CleanupBusy = true;
        CleanupStatus = Loc.T("clnStartHint");
        // One DiskCleanup.Run covers every step, so all steps except the shader one share one
        // status.
        foreach (var s in CleanupSteps)
            if (s.Id != "clnShader") s.Status = "run";
        AddActivity(Loc.T("clnStart"), "info");

        // A failed run leaves the default report, so the byte and file counts are zero but not
        // shown.
        var report = default(DiskCleanup.Report);
        var failed = false;
        await Task.Run(() =>
        {
            try { report = DiskCleanup.Run(); }
            catch (Exception ex) { Log.Write("DiskCleanup: " + ex.Message); failed = true; }
        });

        foreach (var s in CleanupSteps)
            if (s.Id != "clnShader") s.Status = failed ? "fail" : "ok";

        // Bytes are converted to MiB for the completion text.
        var mb = report.Bytes / (1024.0 * 1024.0);
        CleanupStatus = failed ? Loc.T("actionFail") : Loc.F("clnDone", report.Files, mb, report.ShaderSkipped);
        CleanupBusy = false;
        AddActivity(CleanupStatus, failed ? "error" : "ok");
        ShowToast(CleanupStatus, failed ? "error" : "ok");
    }

    // ---------------------------------------------------------------- Debloaten
    private async void OnAppToggle(DebloatViewModel vm, bool installed)
    {
        // installed is the requested state, so remove is its opposite. Refusals turn the row back
        // to the state before the click.
        if (!Tier.AllowsPage("debloat")) { vm.SetFromScan(!installed); ShowToast(Loc.T("tierLockedToast"), "warn"); return; }
        if (!MustBeActivated()) { vm.SetFromScan(!installed); return; }

        var remove = !installed;
        if (IsBusy || vm.IsBusy) { vm.SetFromScan(!installed); return; }
        if (!CatalogUnlock.Allows(vm.Id)) { vm.SetFromScan(!installed); ShowToast(Loc.T("catFail"), "warn"); return; }
        vm.IsBusy = true;
        try
        {
            await Task.Run(() =>
            {
                // Outside Windows nothing runs, and the row reads back as not installed.
                if (!Platform.Win) return;
                if (remove)
                    Shell.PowerShell("Get-AppxPackage -Name " + Shell.PsQuote(vm.Package + "*") + " | Remove-AppxPackage -ErrorAction SilentlyContinue", 120000);
                else
                    Shell.PowerShell("Get-AppxPackage -AllUsers -Name " + Shell.PsQuote(vm.Package + "*") + " | ForEach-Object { Add-AppxPackage -DisableDevelopmentMode -Register \"$($_.InstallLocation)\\AppxManifest.xml\" -ErrorAction SilentlyContinue }", 120000);
                // Clears the package cache so the read below sees the state after the command.
                AppxScanner.Invalidate();
            });

            // The row shows the package state read back afterwards, not the requested one.
            var nowInstalled = Platform.Win && AppxScanner.IsInstalled(AppxScanner.InstalledPackageNames(), vm.Package);
            vm.SetFromScan(nowInstalled);
            // The messages name the requested action, even if the read-back state differs.
            AddActivity(Loc.F("appToggle", vm.Name, remove ? Loc.T("appRemoved") : Loc.T("appRestored")), remove ? "ok" : "info");
            ShowToast(Loc.F("appState", vm.Name, remove ? Loc.T("appRemoved") : Loc.T("appRestored")),
                    remove ? "ok" : "info");
            if (!Platform.Win) ShowToast(Loc.T("previewNoWrite"), "warn");
        }
        catch (Exception ex)
        {
            Log.Write("OnAppToggle: " + ex.Message);
            // Auf den letzten Paketbestand zurücksetzen: Das ist für Aus- und Einbau gleich.
            vm.SetFromScan(Platform.Win && AppxScanner.IsInstalled(AppxScanner.InstalledPackageNames(), vm.Package));
            ShowToast(Loc.T("actionFail"), "error");
        }
        finally { vm.IsBusy = false; }
    }

    // ---------------------------------------------------------------- Sammelaktionen
    /// <summary>Setzt jeden anwendbaren Schalter einer Gruppe auf einen Endstand.</summary>
    public async Task ApplyGroupAsync(string? group, bool on, bool safeOnly = false)
    {
        // Sammel- und Profilschalter: derselbe Schutz wie in der Einzelliste
        if (!MustBeActivated()) return;
        // Bulk runs need the global flag to be free and take it until the finally block.
        if (IsBusy) return;
        // Targets must be in the given group (or any group when null), allowed by the tier,
        // released by the catalog, toggleable, available, known and different from the target
        // state. Without a group, only tweaks that count toward the score qualify.
        var targets = Tweaks
            .Where(t => group == null || t.Group == group)
            .Where(t => Tier.AllowsPage(AppViewModel.GroupKind(t.Group)))
            .Where(t => CatalogUnlock.Allows(t.Id))
            // nur Schalter, deren Stand bekannt ist und vom Ziel abweicht
            .Where(t => !t.IsAction && !t.IsUnavailable && t.IsKnown && t.IsOn != on)
            .Where(t => group != null || t.Model.CountsTowardScore)
            // Nur unbedenkliche Einstellungen: die Gruppe "Sicherheit" und riskante
            // Schalter bleiben aussen vor.
            .Where(t => !safeOnly || (t.Group != "Sicherheit" && t.Model.Risk != TweakRisk.Danger))
            .ToList();

        // Nothing to change shows an "already in that state" hint. Busy flags are not set.
        if (targets.Count == 0)
        {
            ShowToast(Loc.T("alreadyState"), "info");
            return;
        }

        IsBusy = true;
        BusyText = on ? Loc.T("applying") : Loc.T("resetting");
        // Rows are marked busy so their single toggles are refused while the worker runs.
        foreach (var t in targets) t.IsBusy = true;

        try
        {
            var results = await Task.Run(() =>
            {
                // For each tweak: write, then read back. Both failures are only logged, and a
                // failed read leaves null (unknown).
                var res = new List<(TweakViewModel, bool?)>(targets.Count);
                foreach (var t in targets)
                {
                    bool? det = null;
                    try
                    {
                        // Schreiben verweigert oder fehlgeschlagen: Erkennen
                        // zeigt dann den alten Zustand.
                        if (!t.Model.Execute(on))
                            Log.Write("Apply " + t.Id + ": Schreiben abgelehnt oder fehlgeschlagen");
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Apply " + t.Id + ": " + ex.Message);
                    }
                    try { det = t.Model.Detect(); }
                    catch (Exception ex)
                    {
                        Log.Write("Detect " + t.Id + ": " + ex.Message);
                    }
                    res.Add((t, det));
                }
                return res;
            });

            // The rows take the read-back values, so tweaks that did not change keep showing their
            // old state.
            foreach (var (vm, det) in results)
            {
                vm.SetFromScan(det);
                vm.IsBusy = false;
            }

            RefreshStats();
            AddActivity(group == null
                ? (on ? Loc.T("allOn") : Loc.T("allOff"))
                : Loc.F(on ? "groupApplied" : "groupReset", Loc.Group(group), targets.Count),
                on ? "ok" : "info");
            // The toast counts targets, not confirmed changes.
            ShowToast(on ? Loc.F("nOn", targets.Count) : Loc.F("nOff", targets.Count));
        }
        catch (Exception ex)
        {
            Log.Write("ApplyGroup: " + ex.Message);
            ShowToast(Loc.T("actionFail"), "error");
        }
        finally
        {
            // Markierung auch bei einem Fehler zurücknehmen
            foreach (var t in targets) t.IsBusy = false;
            IsBusy = false;
            BusyText = "";
        }
    }

    /// <summary>
    /// Turns off every available, still enabled service whose level is at or below the preset.
    /// Example: level 2 covers services of levels 1 and 2.
    /// </summary>
    public async Task ApplyServicePresetAsync(int level)
    {
        // Keine Dienstvorgabe, solange niemand angemeldet ist.
        if (!MustBeActivated()) return;
        if (IsBusy) return;
        // Vorhandene Dienste, die die Vorgabe abdeckt und noch nicht abgedreht sind
        var targets = Services.Where(s => s.Level <= level && !s.IsDisabled && s.Available).ToList();
        if (targets.Count == 0)
        {
            ShowToast(Loc.T("profileOn"), "info");
            return;
        }

        IsBusy = true;
        BusyText = Loc.T("svcBusyOff");
        SetServiceUiBusy(true);
        try
        {
            var results = await Task.Run(() =>
            {
                var r = new List<(ServiceViewModel s, bool disabled)>(targets.Count);
                foreach (var s in targets)
                {
                    // Services not released by the catalog are left out of the results, so the
                    // reported count excludes them.
                    if (!CatalogUnlock.Allows(s.Entry.Id)) continue; // Katalog sagt nein: Dienst unberührt
                    ServiceControl.Disable(s.ServiceName);
                    r.Add((s, s.Entry.IsDisabled));
                }
                return r;
            });
            foreach (var (s, disabled) in results)
                s.SetFromScan(disabled);
            SyncBundles();
            // Level 1 is the minimal preset, 2 the middle one, and any other value the maximal
            // one.
            var label = level switch { 1 => Loc.T("presetMin"), 2 => Loc.T("presetMid"), _ => Loc.T("presetMax") };
            AddActivity(Loc.F("svcProfile", label, results.Count), "warn");
            ShowToast(Loc.F("nSvc", results.Count), "warn");
        }
        catch (Exception ex)
        {
            Log.Write("ApplyServicePreset: " + ex.Message);
            ShowToast(Loc.T("actionFail"), "error");
        }
        finally
        {
            SetServiceUiBusy(false);
            IsBusy = false;
            BusyText = "";
        }
    }

    /// <summary>
    /// Marks every service row and bundle, not only the targets, so no single toggle can run during
    /// a preset or restore.
    /// </summary>
    private void SetServiceUiBusy(bool busy)
    {
        foreach (var s in Services) s.IsBusy = busy;
        foreach (var b in ServiceBundlesUi) b.IsBusy = busy;
    }
    // ---------------------------------------------------------------- Backup / Wiederherstellung
    public async Task CreateRestorePointAsync()
    {
        // Only asks. RunRestorePointAsync starts after Yes.
        if (!MustBeActivated()) return;
        if (!Platform.Win) { ShowToast(Loc.T("winOnly"), "warn"); return; }
        AskConfirm(Loc.T("confirmRestore"), Loc.T("confirmRestoreBody"),
            () => _ = RunRestorePointAsync());
        await Task.CompletedTask;
    }

    private async Task RunRestorePointAsync()
    {
        // Checked when Yes is pressed, not when the question was asked. PowerShell turns on system
        // restore for the system drive and creates a checkpoint, with a 300000 ms timeout. Exit
        // code 0 counts as success.
        if (IsBusy) return;
        IsBusy = true;
        BusyText = Loc.T("rpBusy");
        var (code, output) = await Task.Run(() => Shell.PowerShell(
            "Enable-ComputerRestore -Drive \"$env:SystemDrive\\\"; Checkpoint-Computer -Description 'Galtetro Tweaks' -RestorePointType MODIFY_SETTINGS",
            300000));
        IsBusy = false; BusyText = "";
        AddActivity(code == 0 ? Loc.T("rpOk") : Loc.T("rpFailAct"), code == 0 ? "ok" : "error");
        ShowToast(code == 0 ? Loc.T("rpOk") : Loc.T("rpFail"), code == 0 ? "ok" : "error");
        Log.Write("Restore point: " + output);
    }

    private async Task BackupRegistryAsync()
    {
        // License, platform and busy checks happen before the global flag is taken.
        if (!MustBeActivated()) return;
        if (!Platform.Win) { ShowToast(Loc.T("winOnly"), "warn"); return; }
        if (IsBusy) return;
        IsBusy = true;
        BusyText = Loc.T("regBusy");
        try
        {
            var (ok, file, count) = await Task.Run(() => RegistryBackup.ExportAll());
            if (ok)
            {
                // The size of the export file in KB appears in the activity entry and the toast.
                var kb = new FileInfo(file).Length / 1024.0;
                AddActivity(Loc.F("regAct", Path.GetFileName(file), kb, count), "ok");
                ShowToast(Loc.F("regOk", count, kb), "ok");
                RefreshBackups();
            }
            else
            {
                AddActivity(Loc.T("regActFail"), "error");
                ShowToast(Loc.T("regFail"), "error");
            }
        }
        catch (Exception ex)
        {
            Log.Write("BackupRegistry: " + ex.Message);
            ShowToast(Loc.T("regFail"), "error");
        }
        finally { IsBusy = false; BusyText = ""; }
    }

    public void RestoreBackup(BackupItem? item)
    {
        // A null item, a backup that cannot be restored or a busy UI does nothing. Importing asks
        // with the danger style.
        if (!MustBeActivated()) return;
        if (item == null || !item.CanRestore || IsBusy) return;
        AskConfirm(Loc.T("confirmImport"), Loc.F("confirmImportBody", item.Name),
            () => _ = RunRestoreBackupAsync(item), danger: true);
    }
    private async Task RunRestoreBackupAsync(BackupItem item)
    {
        // The global flag is set inside the try, so the finally block always clears it.
        try
        {
            IsBusy = true;
            BusyText = Loc.T("importBusy");
            var (ok, msg) = await Task.Run(() => RegistryBackup.Import(item.FullPath));
            AddActivity(ok ? Loc.F("importOk", item.Name) : Loc.T("importFail"),
                ok ? "ok" : "error");
            ShowToast(msg, ok ? "ok" : "error");
            if (ok) await RefreshAsync();
        }
        catch (Exception ex)
        {
            Log.Write("RestoreBackup: " + ex.Message);
            ShowToast(Loc.T("importFail"), "error");
        }
        finally { IsBusy = false; BusyText = ""; }
    }
    public ICommand RestoreBackupCommand { get; private set; } = null!;

    public void OpenBackupFolder()
    {
        // UseShellExecute opens the folder with the shell's default handler.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Paths.BackupDir) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("OpenBackupFolder: " + ex.Message); }
    }

    public void OpenLog()
    {
        try
        {
            // An empty log file is created first, so the shell has a file to open.
            if (!File.Exists(Paths.LogFile)) File.WriteAllText(Paths.LogFile, "");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Paths.LogFile) { UseShellExecute = true });
        }
        catch (Exception ex) { Log.Write("OpenLog: " + ex.Message); }
    }

    /// <summary>
    /// The runas verb asks for elevation. If the new process starts, this one exits. If the prompt
    /// is refused, Process.Start throws and a toast says so.
    /// </summary>
    public void RestartAsAdmin()
    {
        if (!Platform.Win) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Environment.ProcessPath ?? "GaltetroTweaks.exe") { UseShellExecute = true, Verb = "runas" });
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            Log.Write("RestartAsAdmin: " + ex.Message);
            ShowToast(Loc.T("adminAbort"), "warn");
        }
    }

    /// <summary>
    /// Wraps a preset run in a confirmation with caller-supplied texts.
    /// </summary>
    public void ConfirmExtremePreset(int level, string title, string text)
        => AskConfirm(title, text, () => _ = ApplyServicePresetAsync(level));

    /// <summary>
    /// Lists the 12 newest files by last write time. Sizes use B below 1024, whole KB below 1 MiB,
    /// and one decimal in MB above. Example: 1536 bytes shows "2 KB".
    /// </summary>
    public void RefreshBackups()
    {
        Backups.Clear();
        try
        {
            // A missing backup folder throws here. The error is logged and the list stays empty.
            var list = new DirectoryInfo(Paths.BackupDir).GetFiles().OrderByDescending(f => f.LastWriteTime).Take(12);
            foreach (var f in list)
                Backups.Add(new BackupItem
                {
                    Name = f.Name,
                    Date = f.LastWriteTime.ToString(Loc.IsEn ? "dd MMM yyyy HH:mm" : "dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    Size = f.Length >= 1024 * 1024 ? $"{f.Length / 1024.0 / 1024.0:0.0} MB" : f.Length >= 1024 ? $"{f.Length / 1024.0:0} KB" : $"{f.Length} B",
                    FullPath = f.FullName,
                });
        }
        catch (Exception ex) { Log.Write("RefreshBackups: " + ex.Message); }
        Raise(nameof(NoBackups));
    }

    public async Task RestoreServicesAsync()
    {
        // Only services this program disabled and recorded in ServiceState are restored. Services
        // disabled by hand are counted as untouched.
        if (!Tier.AllowsPage("services")) { ShowToast(Loc.T("tierLockedToast"), "warn"); return; }
        if (IsBusy) return;
        // Nur das zurückstellen, was dieses Programm abgestellt und gemerkt hat.
        // Von Hand abgedrehte Dienste bleiben, wie sie sind.
        var targets = Services.Where(s => s.IsDisabled
            && ServiceState.Get(s.ServiceName) != null).ToList();
        // Disabled services without a stored state. They are only mentioned in the messages.
        var untouched = Services.Count(s => s.IsDisabled) - targets.Count;
        if (targets.Count == 0)
        {
            // Distinguishes "only hand-disabled services are off" from "nothing is off".
            ShowToast(untouched > 0 ? Loc.T("noDalvidexSvc") : Loc.T("noOffSvc"), "info");
            return;
        }

        IsBusy = true;
        BusyText = Loc.T("svcBusyOn");
        SetServiceUiBusy(true);
        try
        {
            var results = await Task.Run(() =>
            {
                var r = new List<(ServiceViewModel s, bool disabled)>(targets.Count);
                foreach (var s in targets)
                {
                    // Every target is restored with automatic start, and its state is read back.
                    ServiceControl.Restore(s.ServiceName, ServiceControl.StartAutomatic, true);
                    r.Add((s, s.Entry.IsDisabled));
                }
                return r;
            });
            foreach (var (s, disabled) in results)
                s.SetFromScan(disabled);
            SyncBundles();
            AddActivity(Loc.F("svcRestoredN", targets.Count), "ok");
            // When untouched services remain, the message gives both counts.
            ShowToast(untouched > 0 ? Loc.F("svcRestoredMix", targets.Count, untouched)
                                    : Loc.F("svcRestoredN", targets.Count), "ok");
        }
        catch (Exception ex)
        {
            Log.Write("RestoreServices: " + ex.Message);
            ShowToast(Loc.T("actionFail"), "error");
        }
        finally
        {
            SetServiceUiBusy(false);
            IsBusy = false;
            BusyText = "";
        }
    }

    // Brushes für Status und Meldungen.
    private static readonly IBrush OkBrush    = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#3B82F6"));
    private static readonly IBrush WarnBrush  = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#E8B341"));
    private static readonly IBrush ErrorBrush = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#F0736B"));
    private static readonly IBrush InfoBrush  = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#8A90A0"));

    // Score-Kachel: Akzent ab 80 Punkten, sonst neutral.
    private static readonly IBrush ChipAccentBg     = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#0E1626"));
    private static readonly IBrush ChipAccentBorder = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#2B4E8A"));
    private static readonly IBrush ChipAccentFg     = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#3B82F6"));
    private static readonly IBrush ChipNeutralBg    = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#12141C"));
    private static readonly IBrush ChipNeutralBorder= new SolidColorBrush(global::Avalonia.Media.Color.Parse("#24FFFFFF"));
    private static readonly IBrush ChipNeutralFg    = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#8A90A0"));
    private static readonly IBrush WarnOn = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#E8B341"));
    private static readonly IBrush WarnOff = new SolidColorBrush(global::Avalonia.Media.Color.Parse("#8A90A0"));
}
