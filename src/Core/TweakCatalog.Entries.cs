using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalvidex.Core;

public static partial class TweakCatalog
{
    /// <summary>Alle Maßnahmen der fünf Gruppen.</summary>
    public static IReadOnlyList<Tweak> All { get; } = Build();

    private static List<Tweak> Build() => new()
    {
        // ───────────────────────────── Allgemein ─────────────────────────────
        Cmd("gen.powerplan", "Ultimative Leistung",
            "Energiesparplan „Ultimative Leistung“: aggressivste CPU-Einstellung, keine Leerlaufverzögerung.", A, "Leistung", "bolt",
            () => ActiveScheme() is { } s ? s.Contains("e9a42b02", StringComparison.OrdinalIgnoreCase)
                                            || s.Contains("Ultimat", StringComparison.OrdinalIgnoreCase) : null,
            on =>
            {
                if (!on) { SetScheme(Balanced); return; }
                var (code, output) = Shell.Run("powercfg.exe", "-duplicatescheme e9a42b02-d5df-448d-aa00-03f14749eb61", 15000);
                var guid = System.Text.RegularExpressions.Regex.Match(output, "[0-9a-fA-F]{8}-[0-9a-fA-F-]{27}").Value;
                if (code != 0 || guid.Length == 0) throw new InvalidOperationException("powercfg -duplicatescheme");
                SetScheme(guid);
            }),
        Combo("gen.animations", "Animationen und Transparenz aus",
            "Fenster-, Taskleisten- und Minimieren-Animationen sowie Transparenz aus.", A, "Grafik", "sparkle", new[]
            {
                Flag("", "", "", A, "", "", Adv, "TaskbarAnimations", 0, 1),
                Flag("", "", "", A, "", "", @"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 0, 1),
                Strings("", "", "", A, "", "", new[] { (@"HKCU\Control Panel\Desktop\WindowMetrics", "MinAnimate", "0", "1") }),
            }),
        Cmd("gen.hibernate", "Ruhezustand aus",
            "Ruhezustand aus, hiberfil.sys wird gelöscht und der Platz frei.", A, "System", "power",
            () => Reg.ReadInt(@"HKLM\SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled") == 0,
            on => Run("powercfg.exe", on ? "/hibernate off" : "/hibernate on")),
        Flag("gen.trim", "TRIM an", "SSD-TRIM bleibt eingeschaltet (DisableDeleteNotify = 0).", A, "Leistung", "hdd",
            @"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem", "DisableDeleteNotification", 0, null),
        Cmd("gen.classicmenu", "Klassisches Kontextmenü",
            "Windows 11 zeigt beim Rechtsklick sofort die ganze Liste, ohne „Weitere Optionen anzeigen“.", A, "System", "settings",
            () => Reg.KeyExists(@"HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32"),
            on =>
            {
                const string key = @"HKCU\Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
                if (!(on ? Reg.WriteString(key + @"\InprocServer32", "", "") : Reg.DeleteKey(key)))
                    throw new InvalidOperationException("Registry-Schreibfehler: Kontextmenü");
            }),
        Flag("gen.showext", "Dateiendungen anzeigen", "Der Explorer blendet bekannte Dateiendungen nicht mehr aus.", A, "System", "eye",
            Adv, "HideFileExt", 0, 1),
        Flag("gen.aeroshake", "Aero Shake aus", "Schütteln einer Titelleiste minimiert keine anderen Fenster mehr.", A, "System", "settings",
            Adv, "DisallowShaking", 1, null),
        Flag("gen.powerthrottle", "Power Throttling aus", "Windows drosselt Hintergrundarbeit nicht mehr über Power Throttling.", A, "Leistung", "power",
            @"HKLM\SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1, null,
            "Auf Laptops steigt der Stromverbrauch. Am Desktop oder im Netzbetrieb nutzen."),
        Cmd("gen.lastaccess", "NTFS-Zugriffszeit aus", "Kein Zeitstempel bei jedem Lesen. Weniger Schreiblast auf SSDs.", A, "Leistung", "hdd",
            () => Reg.ReadInt(@"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem", "NtfsDisableLastAccessUpdate") is int v && (v & 1) == 1,
            on => Run("fsutil.exe", "behavior set disablelastaccess " + (on ? "1" : "2"))),
        Flag("gen.endtask", "Task beenden in der Taskleiste", "Rechtsklick auf ein Taskleistensymbol beendet den Task (Windows 11).", A, "System", "close",
            Adv + @"\TaskbarDeveloperSettings", "TaskbarEndTask", 1, null),
        TweakFactory.RegString("gen.foldertype", "Ordnertyp-Erkennung aus", "Der Explorer errät den Ordnertyp nicht mehr – große Ordner öffnen schneller.", A, "Leistung", "hdd",
            "HKCU", @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\Bags\AllFolders\Shell", "FolderType", "NotSpecified", null),
        Flag("gen.searchsuggest", "Suchvorschläge aus", "Bing- und Suchfeld-Vorschläge in Explorer und Taskleiste aus.", A, "Datenschutz", "eye",
            @"HKCU\Software\Policies\Microsoft\Windows\Explorer", "DisableSearchBoxSuggestions", 1, null),
        Flag("gen.bitlocker", "BitLocker-Autoverschlüsselung aus", "Stoppt die automatische Geräteverschlüsselung. Bestehende Laufwerke bleiben unberührt.", A, "Sicherheit", "lock",
            @"HKLM\SYSTEM\CurrentControlSet\Control\BitLocker", "PreventDeviceEncryption", 1, null,
            "Entschlüsselt nichts. Nur die automatische Verschlüsselung neuer Geräte wird verhindert."),
        Act("gen.tempclean", "Datenträgerbereinigung",
            "Leert Temp, Papierkorb, Miniaturansichten und Update-Downloadcache. Shader-Cache bleibt.", A, "trash",
            () => DiskCleanup.Run()),
        Flag("gen.priority", "Win32-Priorität",
            "Win32PrioritySeparation = 26 hex (38 dezimal): kurz, variabel, hoher Vordergrund. Aus schreibt den Windows-Standard 2.", A, "Leistung", "cpu",
            @"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation", 0x26, 2,
            "38 dezimal ist 0x26. 26 dezimal ist 0x1A (Paragon Very Stable) und falsch."),
        Multi("gen.visualfx", "Visuelle Effekte: Leistung", "Desktop-Effekte ohne Schatten, Vorschaubilder und Überblendungen.", A, "Grafik", "sparkle", new[]
            {
                (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 2, 0),
                (Adv, "ListviewShadow", 0, 1), (Adv, "ListviewAlphaSelect", 0, 1),
            }),
        Flag("gen.fastboot", "Schnellstart aus", "Hybrider Start aus, damit der Kernel bei jedem Start vollständig lädt.", A, "System", "power",
            @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled", 0, 1),
        Flag("gen.prefetch", "Prefetch aus", "EnablePrefetcher = 0, keine zusätzlichen Schreibvorgänge auf SSDs.", A, "Leistung", "hdd",
            MemMgmt + @"\PrefetchParameters", "EnablePrefetcher", 0, 3, "Auf einer klassischen Festplatte werden Ladezeiten länger."),
        Multi("gen.copilot", "Windows Copilot aus", "Copilot aus Taskleiste und Shell entfernt, kein Hintergrundprozess.", A, "System", "sparkle", new[]
            {
                (@"HKCU\Software\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1, 0),
                (@"HKLM\SOFTWARE\Policies\Microsoft\Windows\WindowsCopilot", "TurnOffWindowsCopilot", 1, 0),
            }),
        Multi("gen.taskbar", "Taskleisten-Extras aus", "Widgets, Chat-Symbol und Websuche-Vorschläge aus, damit der Explorer schneller lädt.", A, "System", "settings", new[]
            {
                (@"HKLM\SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", 0, 1),
                (Adv, "TaskbarMn", 0, 1),
            }),
        Multi("gen.suggestions", "Werbung und App-Vorschläge aus", "Keine vorgeschlagenen Apps, Tipps oder Sperrbildschirm-Werbung.", A, "Datenschutz", "eye", new[]
            {
                (Cdm, "SystemPaneSuggestionsEnabled", 0, 1), (Cdm, "SubscribedContent-338388Enabled", 0, 1),
                (Cdm, "SoftLandingEnabled", 0, 1), (Cdm, "SilentInstalledAppsEnabled", 0, 1),
            }),
        Flag("gen.autorun", "Autostart von Wechselmedien aus", "Beim Einstecken eines USB-Sticks startet kein Programm.", A, "Sicherheit", "lock",
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer", "NoDriveTypeAutoRun", 255, 145),
        Policy("gen.edgebg", "Edge im Hintergrund aus",
            "Edge-Startverstärkung und Hintergrundmodus aus (Richtlinien StartupBoostEnabled und BackgroundModeEnabled).", A, "Leistung", "power", new[]
            {
                (@"HKLM\SOFTWARE\Policies\Microsoft\Edge", "StartupBoostEnabled", 0),
                (@"HKLM\SOFTWARE\Policies\Microsoft\Edge", "BackgroundModeEnabled", 0),
            }, "Edge startet langsamer. Updates laufen weiter, solange die Update-Dienste an sind."),
        Strings("gen.stickykeys", "Einrastfunktion aus", "Einrast-, Anschlag- und Umschalttasten aus – kein Fenster mitten im Match.", A, "System", "settings", new[]
            {
                (@"HKCU\Control Panel\Accessibility\StickyKeys", "Flags", "506", "510"),
                (@"HKCU\Control Panel\Accessibility\Keyboard Response", "Flags", "122", "126"),
                (@"HKCU\Control Panel\Accessibility\ToggleKeys", "Flags", "58", "62"),
            }),
        Flag("gen.bootsound", "Startton aus", "Kein Windows-Startton nach der Anmeldung.", A, "System", "settings",
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI\BootAnimation", "DisableStartupSound", 1, 0),
        Strings("gen.menudelay", "Menüs ohne Verzögerung", "MenuShowDelay = 0, Kontextmenüs öffnen sofort.", A, "System", "settings",
            new[] { (@"HKCU\Control Panel\Desktop", "MenuShowDelay", "0", "400") }),
        Flag("gen.usbselect", "Selektives USB-Energiesparen aus", "Selektives Energiesparen aus, damit Maus und Headset wach bleiben.", A, "Leistung", "power",
            @"HKLM\SYSTEM\CurrentControlSet\Services\USB", "DisableSelectiveSuspend", 1, null),
        Strings("gen.fastshutdown", "Schnelleres Herunterfahren", "Kürzere Wartezeiten für Apps und Dienste beim Herunterfahren.", A, "System", "power", new[]
            {
                (@"HKCU\Control Panel\Desktop", "WaitToKillAppTimeout", "2000", "20000"),
                (@"HKCU\Control Panel\Desktop", "HungAppTimeout", "1000", "5000"),
                (@"HKLM\SYSTEM\CurrentControlSet\Control", "WaitToKillServiceTimeout", "2000", "5000"),
            }),
        Dx("gen.flip", "Flip-Modell für Fenster", "DirectX-Flip-Modell für Spiele im Fenster- und randlosen Modus.", A, "display",
            "SwapEffectUpgradeEnable", "1"),
        Flag("gen.rgb", "Dynamisches RGB aus", "Windows-Umgebungsbeleuchtung und RGB-Abfrage der Geräte aus.", A, "Grafik", "sparkle",
            @"HKCU\Software\Microsoft\Lighting", "AmbientLightingEnabled", 0, 1),
        Flag("gen.whql", "Nur WHQL-Treiber", "Windows sucht nicht mehr von selbst nach unsignierten Treibern.", A, "System", "chip",
            @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching", "SearchOrderConfig", 0, 1,
            "Fehlende Treiber kommen nicht mehr still über Windows Update."),
        Svc("gen.installsvc", "InstallService ruhig", "Der Installationsdienst des Microsoft Store startet nicht automatisch.", A, "server",
            "InstallService", ServiceStart.Demand, "Store-Apps lassen sich erst installieren, wenn du den Dienst von Hand startest."),
        Multi("gen.bingstart", "Bing im Start aus", "Keine Websuche und keine Bing-Vorschläge im Startmenü.", A, "Datenschutz", "eye", new[]
            {
                (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search", "BingSearchEnabled", 0, 1),
                (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Search", "CortanaConsent", 0, 1),
            }),
        Multi("gen.taskmore", "Taskansicht und Copilot-Taste aus", "Taskansicht-Schaltfläche und Copilot-Schaltfläche aus der Taskleiste.", A, "System", "settings", new[]
            {
                (Adv, "ShowTaskViewButton", 0, 1), (Adv, "ShowCopilotButton", 0, 1),
            }),
        Multi("gen.explorer", "Explorer öffnet „Dieser PC“", "Der Explorer öffnet „Dieser PC“, ohne häufige und zuletzt verwendete Dateien auf „Start“.", A, "System", "hdd", new[]
            {
                (Adv, "LaunchTo", 1, 2),
                (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowFrequent", 0, 1),
                (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer", "ShowRecent", 0, 1),
            }),
        Flag("gen.hidden", "Versteckte Dateien anzeigen", "Der Explorer zeigt versteckte Dateien. Geschützte Systemdateien bleiben verborgen.", A, "System", "eye",
            Adv, "Hidden", 1, 2),
        Flag("gen.clicktodo", "Click to Do aus", "Click to Do und Textaktionen für markierte Bildschirminhalte aus.", A, "Datenschutz", "sparkle",
            @"HKCU\Software\Policies\Microsoft\Windows\WindowsAI", "DisableClickToDo", 1, null),
        Power("gen.standbynet", "Netzwerk im Standby aus", "Kein Netzwerk im Modern Standby, weder am Netz noch im Akkubetrieb.", A, "wifi",
            "SUB_NONE", "F15576E8-98B7-4186-B944-EAFA664402D9", 0, 1,
            "Auf Laptops können Updates im Schlaf ausbleiben. Schalte es wieder aus, wenn das stört."),
        Cmd("gen.autostart", "Autostart-Ballast aus",
            "Edge, Teams, Copilot, Overlays, RGB-Suiten und Overwolf aus dem Autostart. Steam und Epic bleiben.", A, "System", "power",
            AutostartClean.Detect, AutostartClean.Apply),
        Cmd("gen.powerhigh", "Kern-Energieplan", "Windows-Plan „Höchstleistung“, keine zweite kopierte Fassung.", A, "Leistung", "bolt",
            () => ActiveScheme() is { } s ? s.Contains("8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c", StringComparison.OrdinalIgnoreCase) : null,
            on => SetScheme(on ? "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c" : Balanced)),
        Flag("gen.svchost", "Weniger svchost-Gruppen",
            "Setzt SvcHostSplitThresholdInKB auf 0xFFFFFFFF, damit Windows svchost-Gruppen unabhängig vom RAM zusammenhält.", A, "Leistung", "cpu",
            @"HKLM\SYSTEM\CurrentControlSet\Control", "SvcHostSplitThresholdInKB", unchecked((int)0xFFFFFFFF), 0x380000,
            "Weniger Prozesstrennung. Aus stellt den Windows-Standard 0x380000 wieder her. Danach neu starten.", restart: true),
        Adapter("gen.amdulps", "AMD-Takt halten", "ULPS und Chill auf AMD-Grafikkarten aus, damit die Takte bei geringer Last oben bleiben.", A, "Grafik", "chip",
            "AMD", new[] { ("EnableUlps", 0, 1), ("KMD_ChillEnabled", 0, 1) },
            "Mehr Strom und Wärme. Nur AMD. Ohne AMD-Karte ohne Wirkung."),
        Cmd("gen.cortana", "Cortana-Suche aus", "Cortana in der Windows-Suche aus. Die lokale Suche bleibt.", A, "Datenschutz", "eye",
            () => Reg.ReadInt(PolWin + @"\Windows Search", "AllowCortana") == 0 || CortanaState.Gone() == true,
            on =>
            {
                if (!(on ? Reg.WriteInt(PolWin + @"\Windows Search", "AllowCortana", 0) : Reg.DeleteValue(PolWin + @"\Windows Search", "AllowCortana")))
                    throw new InvalidOperationException("Registry-Schreibfehler: AllowCortana");
            }),
        Flag("gen.wudrivers", "WU-Treiberextras aus", "Keine Treiber und optionalen Qualitätsupdates über Windows Update.", A, "System", "chip",
            PolWin + @"\WindowsUpdate", "ExcludeWUDriversInQualityUpdate", 1, null,
            "GPU- und Chipsatztreiber kommen dann nur noch von NVIDIA, AMD oder dem Boardhersteller."),
        Flag("gen.kbdqueue", "Kleine Tastaturwarteschlange", "KeyboardDataQueueSize = 20, Tasten erreichen Windows früher.", A, "Leistung", "settings",
            @"HKLM\SYSTEM\CurrentControlSet\Services\kbdclass\Parameters", "KeyboardDataQueueSize", 20, 100,
            "Zu kleine Werte können an schwachen USB-Hubs Tasten verschlucken."),
        Adapter("gen.nvpstate", "NVIDIA-P-State-Sperre", "DisableDynamicPstate auf NVIDIA-Karten: die GPU bleibt im Leistungs-P-State.", A, "Grafik", "chip",
            "NVIDIA", new[] { ("DisableDynamicPstate", 1, 0) },
            "Höherer Stromverbrauch. Nur NVIDIA. Ohne NVIDIA-Karte ohne Wirkung."),

        // ───────────────────────────── Erweitert ─────────────────────────────
        Cmd("adv.hpet", "HPET nicht erzwingen", "HPET wird in der Startkonfiguration nicht erzwungen, oft geringere Timer-Latenz.", E, "Leistung", "cpu",
            () => OutputHas("bcdedit.exe", "/enum {current}", "useplatformclock") is bool forced ? !forced : null,
            on => Run("bcdedit.exe", on ? "/deletevalue useplatformclock" : "/set useplatformclock true"),
            "Funktioniert nicht auf jedem Board. Sofort wieder ausschalten, wenn der Timer ruckelt."),
        MmAgent("adv.memcompression", "Speicherkomprimierung aus", "Speicherkomprimierung aus: mehr RAM-Verbrauch, weniger CPU-Spitzen.", E, "ram",
            "MemoryCompression", "Lohnt sich erst ab 16 GB RAM."),
        Act("adv.killbg", "Hintergrund-Apps beenden", "Beendet einmalig OneDrive, Smartphone-Link, Cortana und Widgets.", E, "close",
            () => Kill("OneDrive", "PhoneExperienceHost", "Cortana", "Widgets", "WidgetService")),
        Multi("adv.vbs", "VBS und Speicherintegrität aus",
            "Kernisolierung und virtualisierungsbasierte Sicherheit aus. Oft mehr FPS, weniger Kernelschutz.", E, "Sicherheit", "lock", new[]
            {
                (@"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity", 0, 1),
                (@"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0, 1),
            }, "WSL2, das Android-Subsystem und Credential Guard brauchen VBS. Wirkt nach einem Neustart. In der Windows-Sicherheit lässt es sich wieder einschalten.",
            restart: true, danger: true),
        Flag("adv.mpo", "Multiplane Overlay (MPO) aus", "MPO im DWM aus, behebt Ruckeln und Flackern im Fenstermodus.", E, "Grafik", "display",
            @"HKLM\SOFTWARE\Microsoft\Windows\Dwm", "OverlayTestMode", 5, null,
            "Nicht jedes System verträgt das. Ausschalten, wenn die Bildqualität leidet."),
        Multi("adv.mitigations", "CPU-Schutzmaßnahmen aus (Spectre/Meltdown)",
            "Software-Schutzmaßnahmen aus, je nach CPU etwa 5–15 % mehr Leistung. Weniger Schutz.", E, "Sicherheit", "lock", new[]
            {
                (MemMgmt, "FeatureSettingsOverride", 3, 0), (MemMgmt, "FeatureSettingsOverrideMask", 3, 3),
            }, "Öffnet bekannte Seitenkanal-Lücken. Nur auf einem reinen Gaming-PC ohne sensible Daten.", danger: true),
        Combo("adv.mmcss", "Spiele-Scheduler (MMCSS)", "MMCSS-Profil „Games“: hohe GPU- und E/A-Priorität für Spiele.", E, "Leistung", "cpu", new[]
            {
                Multi("", "", "", E, "", "", new[] { (SysProfile + @"\Tasks\Games", "GPU Priority", 8, 8), (SysProfile + @"\Tasks\Games", "Priority", 6, 2) }),
                Strings("", "", "", E, "", "", new[]
                {
                    (SysProfile + @"\Tasks\Games", "Scheduling Category", "High", "Medium"),
                    (SysProfile + @"\Tasks\Games", "SFIO Priority", "High", "Normal"),
                }),
            }),
        Power("adv.aspm", "PCI ASPM aus", "Active State Power Management auf PCIe-Geräten aus.", E, "power",
            "501a4d13-42af-4429-9fd1-a8218c268e20", "ee12f906-d277-404b-b6da-e5fa1a576df5", 0, 1,
            "Etwas mehr Leistung, etwas mehr Strom. Für Laptops oft ungeeignet."),
        Flag("adv.bgapps", "Hintergrund-Apps aus", "UWP-Apps dürfen nicht im Hintergrund weiterlaufen.", E, "Leistung", "box",
            PolWin + @"\AppPrivacy", "LetAppsRunInBackground", 2, null),
        Flag("adv.maintenance", "Automatische Wartung aus", "Keine Defragmentierung, Speicheroptimierung oder Aufwecken zur Wartung.", E, "System", "settings",
            @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\Maintenance", "MaintenanceDisabled", 1, 0,
            "Windows räumt Datenträger und Speicher nicht mehr von selbst auf."),
        Ifeo("adv.indexer", "Suchindex im Leerlauf", "SearchIndexer.exe läuft mit Leerlaufpriorität, nicht neben dem Spiel.", E, "gauge",
            "SearchIndexer.exe", 1, 0, "Die Windows-Suche braucht nach einem Match länger zum Aufholen."),
        Dx("adv.windowvrr", "VRR im Fenster aus", "Variable Bildwiederholrate im Fenstermodus aus – auf manchen Panels weniger Ruckeln.", E, "display",
            "VRROptimizeEnable", "0", "Nützlich, wenn VRR im Fenster flackert. G-Sync/FreeSync im Vollbild bleibt."),
        Power("adv.parking", "Core Parking aus", "Alle Kerne bleiben wach (CPMINCORES 100).", E, "cpu",
            "SUB_PROCESSOR", "0cc5b647-c1df-4637-891a-dec35c318583", 100, 5,
            "Auf Hybrid-CPUs (P-/E-Kerne) oft ohne Gewinn oder wärmer. Nur zum Testen."),
        Ifeo("adv.trustedinstaller", "TrustedInstaller im Leerlauf", "TrustedInstaller.exe mit Leerlaufpriorität, weniger CPU während eines Matches.", E, "gauge",
            "TrustedInstaller.exe", 1, 0, "Windows-Updates und Komponenteninstallationen dauern länger."),
        Flag("adv.wudf", "WUDF-Protokoll aus", "Das User-Mode Driver Framework schreibt kein Diagnoseprotokoll mehr.", E, "System", "chip",
            @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\WUDF", "LogEnable", 0, 1),
        Multi("adv.energy", "Energieprotokoll aus", "Energieschätzung und Sleep-Study-Aufzeichnung aus.", E, "System", "power", new[]
            {
                (@"HKLM\SYSTEM\CurrentControlSet\Control\Power", "EnergyEstimationEnabled", 0, 1),
                (@"HKLM\SYSTEM\CurrentControlSet\Control\Power", "SleepStudyDisabled", 1, 0),
            }),
        Cmd("adv.cfg", "Volle Abschwächung CFG", "Set-ProcessMitigation -System: CFG aus.", E, "Sicherheit", "lock",
            CfgState.Off, on => Ps("Set-ProcessMitigation -System " + (on ? "-Disable" : "-Enable") + " CFG"),
            "Control Flow Guard aus. Nur auf einem reinen Gaming-PC.", danger: true),
        Cmd("adv.storidle", "Speicher-Leerlauf aus", "HIPM/DIPM auf AHCI- und NVMe-Controllern aus.", E, "Leistung", "hdd",
            () => StorageIdle.Detect(), StorageIdle.Apply, "Etwas höherer SSD-Stromverbrauch. Nach dem Ausschalten neu starten.", restart: true,
            unavailable: () => Platform.Win && !StorageIdle.AnyTarget()),
        Tasks("adv.silentclean", "Wartungspause", "Geplante Datenträgerbereinigung und Defragmentierung aus, keine stillen E/A-Spitzen.", E, "System", "hdd",
            () => new[] { TaskRoot + @"DiskCleanup\SilentCleanup", TaskRoot + @"Defrag\ScheduledDefrag" },
            "Defragmentierung und SilentCleanup laufen nicht mehr von selbst. SSDs brauchen keine Defragmentierung."),
        Cmd("adv.gpumsi", "GPU-MSI-Modus", "Nachrichtensignalisierte Interrupts für Grafikkarten, weniger Verzögerung durch Leitungs-IRQs.", E, "Grafik", "chip",
            () =>
            {
                var keys = MsiKeys();
                return keys.Count == 0 ? null : keys.All(k => Reg.ReadInt(k, "MSISupported") == 1);
            },
            on =>
            {
                foreach (var k in MsiKeys())
                    if (!Reg.WriteIntOwned(k, "MSISupported", on ? 1 : 0))
                        throw new InvalidOperationException("MSI nicht setzbar: " + k);
            }, "Nur Geräte der Klasse Grafik. Bleibt der Bildschirm nach dem Start schwarz, ausschalten und neu starten.", restart: true,
            unavailable: () => Platform.Win && MsiKeys().Count == 0),
        Flag("adv.sehop", "Kernel-ECV (SEHOP) aus", "DisableExceptionChainValidation: Schutz vor überschriebenen Ausnahmeketten aus.", E, "Sicherheit", "lock",
            @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\kernel", "DisableExceptionChainValidation", 1, 0,
            "SEHOP ist ein Exploit-Schutz. Nur auf einem reinen Gaming-PC.", danger: true),
        Svc("adv.vbus", "Virtueller Bus", "Der Hyper-V-vmbus startet nicht. Weniger Overhead des virtuellen Busses auf echter Hardware.", E, "chip",
            "vmbus", ServiceStart.Boot, "WSL 2, Sandbox und Hyper-V-VMs starten danach nicht mehr."),
        Flag("adv.hvci", "HVCI entlasten", "HypervisorEnforcedCodeIntegrity Enabled = 0 (Speicherintegrität).", E, "Sicherheit", "lock",
            @"HKLM\SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled", 0, 1,
            "Wirkt nach einem Neustart. WSL2 und das Android-Subsystem können stoppen.", restart: true, danger: true),

        // ───────────────────────────── Netzwerk ─────────────────────────────
        PerSubkey("net.nagle", "Nagle-Algorithmus aus", "TcpAckFrequency und TCPNoDelay: kleine Pakete gehen sofort raus.", N, "wifi",
            Tcpip + @"\Interfaces", new (string, int, int?)[] { ("TcpAckFrequency", 1, null), ("TCPNoDelay", 1, null) },
            "Etwas mehr Pakete. Auf einer wackligen Leitung kann der Mehraufwand auffallen."),
        Cmd("net.autotuning", "TCP-Autotuning reduziert", "Skalierung des Empfangsfensters auf „restricted“ gesetzt.", N, "Netzwerk", "wifi",
            () => OutputHas("netsh.exe", "interface tcp show global", "restricted", "eingeschränkt"),
            on => Run("netsh.exe", "interface tcp set global autotuninglevel=" + (on ? "restricted" : "normal")),
            "Auf Leitungen über 1 Gbit/s kann der Durchsatz etwas sinken."),
        Cmd("net.ctcp", "CTCP-Staukontrolle", "Erzwingt Compound TCP, gleichmäßigere Latenz bei Paketverlust.", N, "Netzwerk", "wifi",
            () =>
            {
                var (code, output) = Shell.PowerShell("(Get-NetTCPSetting -SettingName Internet).CongestionProvider", 20000);
                return code == 0 ? output.Trim().Equals("CTCP", StringComparison.OrdinalIgnoreCase) : null;
            },
            on => Run("netsh.exe", "interface tcp set supplemental template=internet congestionprovider=" + (on ? "ctcp" : "cubic")),
            "Nicht jeder Router mag das – Ping vorher und nachher vergleichen."),
        Cmd("net.heuristics", "TCP-Heuristik aus", "Windows stimmt den Netzwerkstapel nicht mehr selbst nach, weniger Jitter.", N, "Netzwerk", "wifi",
            () => OutputHas("netsh.exe", "interface tcp show heuristics", "disabled", "deaktiviert"),
            on => Run("netsh.exe", "interface tcp set heuristics " + (on ? "disabled" : "enabled"))),
        Flag("net.llmnr", "LLMNR aus", "Keine Multicast-Namensauflösung. Weniger Broadcasts, weniger Spoofing.", N, "Netzwerk", "wifi",
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", 0, null,
            "Namen werden dann nur noch per DNS aufgelöst. Alte Geräte ohne DNS-Eintrag verschwinden."),
        Flag("net.ipv6", "IPv6 deaktivieren", "DisabledComponents=255: IPv6 einschließlich Teredo aus. Erfordert einen Neustart.", N, "Netzwerk", "wifi",
            @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", 255, 0,
            "Kann VPNs, Drucker und moderne Apps stören. Teredo ist ebenfalls aus.", restart: true),
        Flag("net.throttling", "Netzwerkdrosselung aus", "Keine Begrenzung auf 10 Pakete je Millisekunde.", N, "Netzwerk", "wifi",
            SysProfile, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF), 10),
        Act("net.flush", "DNS-Cache leeren", "Leert den DNS-Cache. Bestehende Verbindungen bleiben bestehen.", N, "wifi",
            () => Run("ipconfig.exe", "/flushdns")),
        Flag("net.responsiveness", "Systemreaktionszeit", "Der Multimedia-Scheduler reserviert keine 20 % CPU mehr für Hintergrunddienste.", N, "Leistung", "gauge",
            SysProfile, "SystemResponsiveness", 0, 20, "Unter Volllast können Sprachchat oder Musik kurz haken."),
        Flag("net.do", "Zustellung nur vom Server", "Übermittlungsoptimierung ohne Peer-to-Peer, nur von Microsoft.", N, "Netzwerk", "wifi",
            PolWin + @"\DeliveryOptimization", "DODownloadMode", 0, null),
        Flag("net.peernet", "Peernet aus", "Peer-to-Peer-Nachbarschaft im LAN aus.", N, "Netzwerk", "wifi",
            @"HKLM\SOFTWARE\Policies\Microsoft\Peernet", "Disabled", 1, null),
        Flag("net.wpad", "WPAD aus", "Kein automatisches Proxy-Skript (WPAD) im Hintergrund.", N, "Netzwerk", "wifi",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Wpad", "WpadOverride", 1, null),
        Cmd("net.adapter", "Adapter wach halten",
            "Energiesparen, Green Ethernet, Interrupt-Moderation und QoS-Paketplaner am Adapter aus.", N, "Netzwerk", "wifi",
            () =>
            {
                var (code, output) = Shell.PowerShell(
                    "@(Get-NetAdapter -Physical | ForEach-Object { Get-NetAdapterBinding -Name $_.Name -ComponentID ms_pacer -ErrorAction SilentlyContinue } | Where-Object Enabled).Count", 20000);
                return code == 0 && int.TryParse(output.Trim(), out var n) ? n == 0 : null;
            },
            on => Ps(on
                ? "Get-NetAdapter -Physical | ForEach-Object { Disable-NetAdapterPowerManagement -Name $_.Name -ErrorAction SilentlyContinue; "
                  + "Set-NetAdapterAdvancedProperty -Name $_.Name -RegistryKeyword '*InterruptModeration' -RegistryValue 0 -ErrorAction SilentlyContinue; "
                  + "Set-NetAdapterAdvancedProperty -Name $_.Name -RegistryKeyword 'EnableGreenEthernet' -RegistryValue 0 -ErrorAction SilentlyContinue; "
                  + "Disable-NetAdapterBinding -Name $_.Name -ComponentID ms_pacer -ErrorAction SilentlyContinue }"
                : "Get-NetAdapter -Physical | ForEach-Object { Enable-NetAdapterPowerManagement -Name $_.Name -ErrorAction SilentlyContinue; "
                  + "Set-NetAdapterAdvancedProperty -Name $_.Name -RegistryKeyword '*InterruptModeration' -RegistryValue 1 -ErrorAction SilentlyContinue; "
                  + "Set-NetAdapterAdvancedProperty -Name $_.Name -RegistryKeyword 'EnableGreenEthernet' -RegistryValue 1 -ErrorAction SilentlyContinue; "
                  + "Enable-NetAdapterBinding -Name $_.Name -ComponentID ms_pacer -ErrorAction SilentlyContinue }"),
            "Wake-on-LAN und Spitzendurchsatz über 1 Gbit können leiden. Nur physische Adapter."),
        PerSubkey("net.netbios", "NetBIOS aus", "NetBIOS über TCP/IP auf allen Schnittstellen aus. Weniger Broadcasts.", N, "wifi",
            @"HKLM\SYSTEM\CurrentControlSet\Services\NetBT\Parameters\Interfaces", new (string, int, int?)[] { ("NetbiosOptions", 2, 0) },
            "Alte Dateifreigaben ohne DNS-Namen verschwinden."),
        Tasks("net.stacktasks", "Ruhiger Netzwerkstapel", "WinINet-Cache-Aufgabe aus, weniger Netzwerk-Jitter im Hintergrund.", N, "Netzwerk", "wifi",
            () => new[] { TaskRoot + @"Wininet\CacheTask" }),

        // ───────────────────────────── Datenschutz ─────────────────────────────
        Tasks("priv.tasks", "Telemetrie-Aufgaben aus", "Geplante Diagnose- und Kompatibilitätsaufgaben deaktiviert.", D, "eye",
            TaskRoot + @"Application Experience\Microsoft Compatibility Appraiser",
            TaskRoot + @"DiskDiagnostic\Microsoft-Windows-DiskDiagnosticDataCollector",
            TaskRoot + @"Feedback\Siuf\DmClient", TaskRoot + @"Feedback\Siuf\DmClientOnScenarioDownload"),
        Tasks("priv.nvtasks", "NVIDIA-Aufgaben aus", "Geplante NVIDIA-Telemetrie- und Absturzaufgaben deaktiviert.", D, "Datenschutz", "chip",
            () => TaskFlag.NamesAtRoot("NvTm").Concat(TaskFlag.NamesAtRoot("NvProfileUpdater"))),
        Flag("priv.trackprogs", "App-Start-Verfolgung aus", "Das Startmenü zählt nicht mehr mit, welche Apps du öffnest.", D, "Datenschutz", "eye",
            Adv, "Start_TrackProgs", 0, 1),
        Flag("priv.searchbox", "Suchhighlights aus", "Keine dynamischen Inhalte oder Highlights im Suchfeld der Taskleiste.", D, "Datenschutz", "eye",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\SearchSettings", "IsDynamicSearchBoxEnabled", 0, 1),
        Flag("priv.cloudclip", "Cloud-Zwischenablage aus", "Die Zwischenablage wird nicht mit dem Microsoft-Konto abgeglichen.", D, "Datenschutz", "cloud",
            PolWin + @"\System", "AllowCrossDeviceClipboard", 0, null),
        Flag("priv.tipc", "Eingabe-Telemetrie aus", "Keine Textdaten an Microsoft zur Verbesserung der Eingabe.", D, "Datenschutz", "eye",
            @"HKCU\Software\Microsoft\Input\TIPC", "Enabled", 0, 1),
        Flag("priv.devicemeta", "Geräte-Begleit-Apps aus", "Windows lädt beim Einstecken eines Geräts keine Hersteller-Apps mehr.", D, "Datenschutz", "box",
            PolWin + @"\Device Metadata", "PreventDeviceMetadataFromNetwork", 1, null),
        Flag("priv.notifycenter", "Benachrichtigungscenter aus", "Info-Center und Kalender-Flyout aus der Taskleiste.", D, "System", "bell",
            @"HKCU\Software\Policies\Microsoft\Windows\Explorer", "DisableNotificationCenter", 1, null,
            "Kalender und Benachrichtigungs-Flyout verschwinden. In den Einstellungen wieder einschalten."),
        Multi("priv.winai", "Windows-KI und Recall aus", "Recall und die KI-Datenanalyse von Windows per Richtlinie aus. Die Copilot-App bleibt.", D, "Datenschutz", "sparkle", new[]
            {
                (@"HKCU\Software\Policies\Microsoft\Windows\WindowsAI", "DisableAIDataAnalysis", 1, 0),
                (PolWin + @"\WindowsAI", "AllowRecallEnablement", 0, 1),
            }),
        Flag("priv.allowtelemetry", "Diagnosedaten minimal", "AllowTelemetry = 0, nur die Daten, die Windows zum Laufen braucht.", D, "Datenschutz", "eye",
            DataColl, "AllowTelemetry", 0, null),
        Flag("priv.adid", "Werbe-ID aus", "Apps können keine Werbe-ID mehr nutzen, um dich zu profilieren.", D, "Datenschutz", "eye",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0, 1),
        Policy("priv.activities", "Aktivitätsverlauf aus", "Kein Verlauf geöffneter Apps und Dokumente, kein Cloud-Abgleich.", D, "Datenschutz", "undo", new[]
            {
                (PolWin + @"\System", "EnableActivityFeed", 0), (PolWin + @"\System", "PublishUserActivities", 0),
                (PolWin + @"\System", "UploadUserActivities", 0),
            }),
        Policy("priv.feedback", "Feedback-Abfragen aus", "Schaltet Feedback- und Diagnoseabfragen von Windows aus.", D, "Datenschutz", "bell", new[]
            {
                (DataColl, "DoNotShowFeedbackNotifications", 1), (@"HKCU\Software\Microsoft\Siuf\Rules", "NumberOfSIUFInPeriod", 0),
            }),
        Multi("priv.inktyping", "Personalisierte Eingabe aus", "Keine Sammlung von Eingabe- und Sprachdaten.", D, "Datenschutz", "eye", new[]
            {
                (@"HKCU\Software\Microsoft\InputPersonalization", "RestrictImplicitTextCollection", 1, 0),
                (@"HKCU\Software\Microsoft\InputPersonalization", "RestrictImplicitInkCollection", 1, 0),
                (@"HKCU\Software\Microsoft\InputPersonalization\TrainedDataStore", "HarvestContacts", 0, 1),
            }),
        Flag("priv.speech", "Online-Spracherkennung aus", "Cloud-Sprache aus, Sprache bleibt lokal.", D, "Datenschutz", "cloud",
            @"HKCU\Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy", "HasAccepted", 0, 1),
        Flag("priv.location", "Ortungsdienste aus", "Ortung auf Systemebene aus, keine WLAN-, Mobilfunk- oder GPS-Abfragen.", D, "Datenschutz", "crosshair",
            PolWin + @"\LocationAndSensors", "DisableLocation", 1, null),
        Flag("priv.cloudcontent", "Verbraucherfunktionen aus", "Keine stille Neuinstallation von Verbraucher-Apps und Cloud-Inhalten.", D, "Datenschutz", "cloud",
            PolWin + @"\CloudContent", "DisableWindowsConsumerFeatures", 1, null),
        Policy("priv.bing", "Bing- und Cloudsuche aus", "Startmenü und Suche bleiben lokal, keine Web- oder Cloud-Treffer.", D, "Datenschutz", "cloud", new[]
            {
                (PolWin + @"\Windows Search", "ConnectedSearchUseWeb", 0), (PolWin + @"\Windows Search", "DisableWebSearch", 1),
                (PolWin + @"\Windows Search", "AllowCloudSearch", 0),
            }),
        Policy("priv.sync", "Einstellungsabgleich aus", "Kein Cloud-Abgleich von Einstellungen zwischen Geräten.", D, "Datenschutz", "cloud", new[]
            {
                (PolWin + @"\SettingSync", "DisableSettingSync", 2), (PolWin + @"\SettingSync", "DisableSettingSyncUserOverride", 1),
            }),
        Policy("priv.experiments", "Experimente aus", "Keine stillen Funktionstests und Flighting-Builds von Microsoft.", D, "Datenschutz", "sparkle", new[]
            {
                (PolWin + @"\PreviewBuilds", "AllowBuildPreview", 0), (PolWin + @"\PreviewBuilds", "EnableConfigFlighting", 0),
                (PolWin + @"\PreviewBuilds", "EnableExperimentation", 0),
            }),
        Policy("priv.cdp", "Umgebungsfreigabe aus", "Naher Austausch, geräteübergreifende Funktionen und Näherungserkennung aus.", D, "Datenschutz", "wifi", new[]
            {
                (PolWin + @"\System", "EnableCdp", 0),
                (@"HKCU\Software\Microsoft\Windows\CurrentVersion\CDP", "CdpSessionUserAuthzPolicy", 0),
            }),
        Flag("priv.sensors", "Sensoren aus", "Kamera-, Lage- und Umgebungssensoren auf Richtlinienebene aus.", D, "Datenschutz", "eye",
            PolWin + @"\LocationAndSensors", "DisableSensors", 1, null),
        Multi("priv.spotlight", "Neuigkeiten und Spotlight aus", "Spotlight auf dem Sperrbildschirm, Wissenswertes und vorgeschlagene Inhalte aus.", D, "Datenschutz", "eye", new[]
            {
                (Cdm, "RotatingLockScreenEnabled", 0, 1), (Cdm, "RotatingLockScreenOverlayEnabled", 0, 1),
                (Cdm, "SubscribedContent-338387Enabled", 0, 1), (Cdm, "SubscribedContent-353694Enabled", 0, 1),
            }),
        Policy("priv.edge", "Edge-Tracking aus", "Diagnose, Personalisierung und Spotlight in Edge aus.", D, "Datenschutz", "eye", new[]
            {
                (@"HKLM\SOFTWARE\Policies\Microsoft\Edge", "DiagnosticData", 0),
                (@"HKLM\SOFTWARE\Policies\Microsoft\Edge", "PersonalizationReportingEnabled", 0),
                (@"HKLM\SOFTWARE\Policies\Microsoft\Edge", "SpotlightExperiencesAndRecommendationsEnabled", 0),
            }),
        Flag("priv.reveal", "Passwort-Anzeige aus", "Das Auge neben Passwortfeldern in Windows-Dialogen verschwindet.", D, "Sicherheit", "lock",
            PolWin + @"\CredUI", "DisablePasswordReveal", 1, null),
        Multi("priv.remoteassist", "Remoteunterstützung aus", "Remoteunterstützung und unaufgeforderte Steuerung aus.", D, "Sicherheit", "lock", new[]
            {
                (@"HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowToGetHelp", 0, 1),
                (@"HKLM\SYSTEM\CurrentControlSet\Control\Remote Assistance", "fAllowFullControl", 0, 1),
            }),
        Policy("priv.pipeline", "Telemetrie-Pipeline aus", "Kommerzielle Datenpipeline, Gerätename und Diagnose-Uploads aus.", D, "Datenschutz", "eye", new[]
            {
                (DataColl, "AllowCommercialDataPipeline", 0), (DataColl, "AllowDeviceNameInTelemetry", 0),
                (DataColl, "LimitDiagnosticLogCollection", 1),
            }),
        Flag("priv.wer", "Fehlerberichte aus", "Die Windows-Fehlerberichterstattung sendet keine Abstürze mehr.", D, "Datenschutz", "eye",
            PolWin + @"\Windows Error Reporting", "Disabled", 1, null),
        Flag("priv.voicewake", "Sprachaktivierung aus", "Apps dürfen im Hintergrund nicht auf das Mikrofon hin aufwachen.", D, "Datenschutz", "eye",
            PolWin + @"\AppPrivacy", "LetAppsActivateWithVoice", 2, null),
        Cmd("priv.onedrive", "OneDrive auslagern", "OneDrive-Dateisynchronisation aus, Explorer-Anheftung entfernt, OneDrive.exe beendet.", D, "Datenschutz", "cloud",
            () => Reg.ReadInt(PolWin + @"\OneDrive", "DisableFileSyncNGSC") == 1 && Reg.ReadInt(OneDriveClsid, "System.IsPinnedToNameSpaceTree") != 1,
            on =>
            {
                bool ok = (on ? Reg.WriteInt(PolWin + @"\OneDrive", "DisableFileSyncNGSC", 1) : Reg.DeleteValue(PolWin + @"\OneDrive", "DisableFileSyncNGSC"))
                          & (!Reg.KeyExists(OneDriveClsid) || Reg.WriteInt(OneDriveClsid, "System.IsPinnedToNameSpaceTree", on ? 0 : 1));
                if (!ok) throw new InvalidOperationException("Registry-Schreibfehler: OneDrive");
                if (on) Kill("OneDrive");
            }, "Lokale OneDrive-Ordner werden nicht mehr abgeglichen. Einen Windows-Dienst namens OneDrive gibt es nicht."),
        Flag("priv.nvidia", "NVIDIA-Telemetrie aus", "Datenfreigabe der NVIDIA-Systemsteuerung aus.", D, "Datenschutz", "chip",
            @"HKCU\Software\NVIDIA Corporation\NVControlPanel2\Client", "OptInOrOutPreference", 0, 1),
        Multi("priv.tips", "Tipps und Sprechblasen aus", "Tipp-Sprechblasen, Scoobe-Abfragen und Meldungen auf dem Sperrbildschirm aus.", D, "System", "bell", new[]
            {
                (Adv, "EnableBalloonTips", 0, 1),
                (@"HKCU\Software\Microsoft\Windows\CurrentVersion\UserProfileEngagement", "ScoobeSystemSettingEnabled", 0, 1),
                (Toasts.TrimEnd('\\'), "NOC_GLOBAL_SETTING_ALLOW_TOASTS_ABOVE_LOCK", 0, 1),
            }),
        Policy("priv.mediaplayer", "Media-Player-Verfolgung aus", "Nutzungsstatistik und Bibliotheksfreigabe des Windows Media Player aus.", D, "Datenschutz", "eye", new[]
            {
                (@"HKLM\SOFTWARE\Policies\Microsoft\WindowsMediaPlayer", "PreventLibrarySharing", 1),
                (@"HKCU\Software\Microsoft\MediaPlayer\Preferences", "UsageTracking", 0),
            }),
        Flag("priv.activation", "Aktivierungserinnerungen aus", "Lizenzmeldungen der Software Protection Platform aus.", D, "System", "bell",
            @"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\CurrentVersion\Software Protection Platform", "NoGenTicket", 1, null,
            "Blendet nur die Erinnerung aus. Der Lizenzstatus ändert sich nicht."),
        Policy("priv.appcompat", "Kompatibilitätsscanner aus", "Kompatibilitätsinventar, -modul und Schrittaufzeichnung aus.", D, "Datenschutz", "eye", new[]
            {
                (PolWin + @"\AppCompat", "DisableInventory", 1), (PolWin + @"\AppCompat", "AITEnable", 0),
                (PolWin + @"\AppCompat", "DisableUAR", 1),
            }),
        Strings("priv.capability", "App-Zugriff begrenzen", "Konto, Kontakte, Diagnose und Ortung für Store-Apps standardmäßig verweigert.", D, "Datenschutz", "lock", new[]
            {
                (Consent + "userAccountInformation", "Value", "Deny", "Allow"), (Consent + "contacts", "Value", "Deny", "Allow"),
                (Consent + "appDiagnostics", "Value", "Deny", "Allow"), (Consent + "location", "Value", "Deny", "Allow"),
            }, "Mikrofon und Kamera bleiben, wie sie sind (Discord, Aufnahme)."),
        Flag("priv.storagesense", "Speicheroptimierung aus", "Die Speicheroptimierung löscht Temp- und OneDrive-Dateien nicht mehr selbstständig.", D, "System", "hdd",
            PolWin + @"\StorageSense", "AllowStorageSenseGlobal", 0, null),
        MmAgent("priv.prelaunch", "UWP-Vorabstart aus", "Store-Apps werden nicht mehr vorab im Hintergrund gestartet.", D, "box", "ApplicationPreLaunch"),
        Flag("priv.wmdrm", "WMDRM offline", "Windows Media DRM holt keine Lizenzen mehr online.", D, "Datenschutz", "lock",
            @"HKLM\SOFTWARE\Policies\Microsoft\WMDRM", "DisableOnline", 1, null),
        Flag("priv.sms", "SMS-Cloud-Abgleich aus", "Windows Messaging gleicht Nachrichten nicht mehr mit der Cloud ab.", D, "Datenschutz", "cloud",
            PolWin + @"\Messaging", "AllowMessageSync", 0, null),
        Flag("priv.langtrack", "Sprachverfolgung aus", "Windows sendet die akzeptierte Sprache nicht mehr mit Webanfragen.", D, "Datenschutz", "eye",
            @"HKCU\Control Panel\International\User Profile", "HttpAcceptLanguageOptOut", 1, null),
        Flag("priv.storeauto", "Store-Autoupdates aus", "Der Store lädt Apps nicht mehr still herunter.", D, "System", "box",
            @"HKLM\SOFTWARE\Policies\Microsoft\WindowsStore", "AutoDownload", 2, null,
            "Store-Apps bleiben auf der installierten Version, bis du sie selbst aktualisierst."),
        Flag("priv.locationtoast", "Ortungs-Meldung aus", "Keine Meldung, wenn eine App die Ortung anfragt.", D, "Datenschutz", "bell",
            Toasts + "Windows.SystemToast.LocationManager", "Enabled", 0, null),
        Tasks("priv.ceip", "CEIP-Aufgaben aus", "Consolidator, UsbCeip und KernelCeipTask aus.", D, "eye",
            TaskRoot + @"Customer Experience Improvement Program\Consolidator",
            TaskRoot + @"Customer Experience Improvement Program\UsbCeip",
            TaskRoot + @"Customer Experience Improvement Program\KernelCeipTask"),
        Tasks("priv.appexp", "App-Experience-Aufgaben aus", "Inventar- und Kompatibilitätsaufgaben von Application Experience aus.", D, "eye",
            TaskRoot + @"Application Experience\ProgramDataUpdater", TaskRoot + @"Application Experience\StartupAppTask",
            TaskRoot + @"Application Experience\PcaPatchDbTask", TaskRoot + @"Application Experience\MareBackup"),
        Tasks("priv.diagtasks", "Diagnose-Aufgaben aus", "Geplante Aufgabe „Diagnosis“ aus.", D, "eye", TaskRoot + @"Diagnosis\Scheduled"),
        Tasks("priv.diskrsolver", "Datenträger-Diagnoseauflösung aus", "Microsoft-Windows-DiskDiagnosticResolver aus.", D, "hdd",
            TaskRoot + @"DiskDiagnostic\Microsoft-Windows-DiskDiagnosticResolver"),
        Tasks("priv.memdiag", "Speicherdiagnose aus", "ProcessMemoryDiagnosticEvents und RunFullMemoryDiagnostic aus.", D, "ram",
            TaskRoot + @"MemoryDiagnostic\ProcessMemoryDiagnosticEvents", TaskRoot + @"MemoryDiagnostic\RunFullMemoryDiagnostic"),
        Tasks("priv.regidle", "Registry-Leerlaufsicherung aus", "RegIdleBackup aus.", D, "undo", TaskRoot + @"Registry\RegIdleBackup"),
        Tasks("priv.officetel", "Office-Telemetrie-Aufgaben aus", "OfficeTelemetryAgentLogOn/FallBack und Office 15 Subscription Heartbeat aus.", D, "eye",
            @"\Microsoft\Office\OfficeTelemetryAgentLogOn", @"\Microsoft\Office\OfficeTelemetryAgentFallBack",
            @"\Microsoft\Office\Office 15 Subscription Heartbeat"),
        Tasks("priv.edgetasks", "Edge-Aufgaben aus", "MicrosoftEdgeUpdateTaskMachineCore und UA aus.", D, "Datenschutz", "box",
            () => TaskFlag.NamesAtRoot("MicrosoftEdgeUpdateTaskMachine")),
        Tasks("priv.inputsync", "Eingabe-Abgleichsaufgaben aus", "LocalUser, Mouse und Pen SyncDataAvailable aus.", D, "settings",
            TaskRoot + @"Input\LocalUserSyncDataAvailable", TaskRoot + @"Input\MouseSyncDataAvailable", TaskRoot + @"Input\PenSyncDataAvailable"),
        Tasks("priv.sleepdiag", "Schlafdiagnose aus", "Power Efficiency Diagnostics AnalyzeSystem aus.", D, "power",
            TaskRoot + @"Power Efficiency Diagnostics\AnalyzeSystem"),
        Tasks("priv.osextras", "Betriebssystem-Extras aus", "FamilySafetyMonitor und FamilySafetyRefreshTask aus.", D, "eye",
            TaskRoot + @"Shell\FamilySafetyMonitor", TaskRoot + @"Shell\FamilySafetyRefreshTask"),
        Flag("priv.sqm", "SQM/CEIP aus", "CEIPEnable = 0 in der Richtlinie SQMClient\\Windows.", D, "Datenschutz", "eye",
            @"HKLM\SOFTWARE\Policies\Microsoft\SQMClient\Windows", "CEIPEnable", 0, null),
        Flag("priv.toastpolicy", "Meldungssperre per Richtlinie", "NoToastApplicationNotification = 1, App-Meldungen per Richtlinie aus.", D, "System", "bell",
            @"HKCU\Software\Policies\Microsoft\Windows\CurrentVersion\PushNotifications", "NoToastApplicationNotification", 1, null,
            "Nützliche App-Meldungen bleiben stumm, bis du das wieder ausschaltest."),
        Policy("priv.rtscan", "Echtzeitscan reduzieren",
            "DisableAntiSpyware, keine Defender-Proben, MAPS aus, MRT ohne Infektionsberichte.", D, "Sicherheit", "lock", new[]
            {
                (@"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender", "DisableAntiSpyware", 1),
                (@"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Spynet", "SubmitSamplesConsent", 2),
                (@"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender\Spynet", "SpynetReporting", 0),
                (@"HKLM\SOFTWARE\Policies\Microsoft\MRT", "DontReportInfectionInformation", 1),
            }, "Schaltet die Antispyware-Richtlinie aus. Der Echtzeitschutz kann dann fehlen.", danger: true),
        Cmd("priv.cortanarest", "Cortana-Rest entfernen", "Entfernt das Appx-Paket Microsoft.549981C3F5F10, falls vorhanden.", D, "Datenschutz", "trash",
            CortanaState.Gone,
            on => { if (on) Ps("Get-AppxPackage -Name 'Microsoft.549981C3F5F10' | Remove-AppxPackage -ErrorAction SilentlyContinue"); },
            "Ist Cortana schon weg, bleibt die Zeile an. Wiederherstellen nur über den Store."),
        Tasks("priv.compattasks", "Kompatibilitätsaufgaben aus", "Autochk Proxy aus. Application Experience bleibt ein eigener Schalter.", D, "settings",
            TaskRoot + @"Autochk\Proxy"),
        Policy("priv.secstill", "Sicherheit stumm", "Benachrichtigungen der Windows-Sicherheit und Meldungen von „Sicherheit und Wartung“ aus.", D, "Sicherheit", "bell", new[]
            {
                (@"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender Security Center\Notifications", "DisableNotifications", 1),
                (Toasts + "Windows.SystemToast.SecurityAndMaintenance", "Enabled", 0),
            }, "Warnungen des Sicherheitscenters bleiben stumm, bis du das wieder ausschaltest."),
        Flag("priv.expsperre", "Experimentsperre", "PolicyManager-Standard System AllowExperimentation, Wert = 0.", D, "Datenschutz", "lock",
            @"HKLM\SOFTWARE\Microsoft\PolicyManager\default\System\AllowExperimentation", "value", 0, 1),
        Flag("priv.storebloat", "Store-Ballast aus", "DisableSoftLanding = 1, keine Soft-Landing-Tipps der Inhaltsauslieferung.", D, "Datenschutz", "box",
            @"HKCU\Software\Policies\Microsoft\Windows\CloudContent", "DisableSoftLanding", 1, null),
        Flag("priv.onedrivepin", "OneDrive im Explorer lösen", "Die OneDrive-CLSID ist nicht an die Explorer-Leiste geheftet (IsPinnedToNameSpaceTree = 0).", D, "System", "cloud",
            OneDriveClsid, "System.IsPinnedToNameSpaceTree", 0, 1,
            "Nur die Explorer-Leiste. Die Synchronisation bleibt beim OneDrive-Sync-Schalter."),
        Flag("priv.diaglog", "DiagTrack-Listener aus", "Stoppt die ETW-Sitzung Diagtrack-Listener (AutoLogger).", D, "Datenschutz", "eye",
            @"HKLM\SYSTEM\CurrentControlSet\Control\WMI\Autologger\Diagtrack-Listener", "Start", 0, 1),
        Strings("priv.sensorlock", "Sensor-Sperre", "Webcam, Mikrofon und Ortung im ConsentStore auf „Deny“.", D, "Datenschutz", "lock", new[]
            {
                (Consent + "webcam", "Value", "Deny", "Allow"), (Consent + "microphone", "Value", "Deny", "Allow"),
                (Consent + "location", "Value", "Deny", "Allow"),
            }, "Discord, Teams und Aufnahme brauchen Mikrofon/Kamera dann wieder in den Windows-Einstellungen."),
        Flag("priv.toasts", "Meldungen stumm", "Alle App-Meldungen aus. Keine Einblendungen während eines Matches.", D, "System", "bell",
            @"HKCU\Software\Microsoft\Windows\CurrentVersion\PushNotifications", "ToastEnabled", 0, 1,
            "Nützliche Hinweise (USB, Updates) bleiben stumm, bis du das wieder ausschaltest."),
        Flag("priv.speechdl", "Sprachmodell-Download aus", "Keine Hintergrund-Downloads von Sprachmodellen.", D, "Datenschutz", "cloud",
            @"HKLM\SOFTWARE\Policies\Microsoft\Speech", "AllowSpeechModelUpdate", 0, null),
        Tasks("priv.speechtask", "Sprache einfrieren", "Geplante Aufgabe SpeechModelDownloadTask aus.", D, "cloud",
            TaskRoot + @"Speech\SpeechModelDownloadTask"),

        // ───────────────────────────── Fortnite ─────────────────────────────
        Ifeo("game.priority", "Hohe Prozesspriorität", "CPU- und E/A-Priorität „Hoch“ für Fortnite.", F, "crosshair",
            "FortniteClient-Win64-Shipping.exe", 3, 3),
        Cmd("game.gpupref", "Dedizierte GPU erzwingen", "Fortnite in den Windows-Grafikeinstellungen auf „Hohe Leistung“ gestellt.", F, "Grafik", "display",
            () => FortniteExe is { } exe ? Reg.ReadString(DxGlobal, exe) == "GpuPreference=2;" : null,
            on =>
            {
                var exe = FortniteExe ?? throw new InvalidOperationException(Loc.T("fnMissing"));
                if (!(on ? Reg.WriteString(DxGlobal, exe, "GpuPreference=2;") : Reg.DeleteValue(DxGlobal, exe)))
                    throw new InvalidOperationException("Registry-Schreibfehler: GpuPreference");
            }, unavailable: () => Platform.Win && FortniteLocation.Root == null),
        Cmd("game.defexclude", "Defender-Ausnahme für Fortnite", "Den Fortnite-Ordner vom Echtzeitscan ausnehmen.", F, "Sicherheit", "lock",
            () =>
            {
                if (FortniteLocation.Root is not { } root) return null;
                var (code, output) = Shell.PowerShell("(Get-MpPreference).ExclusionPath", 30000);
                return code == 0 ? output.Contains(root, StringComparison.OrdinalIgnoreCase) : null;
            },
            on =>
            {
                var root = FortniteLocation.Root ?? throw new InvalidOperationException(Loc.T("fnMissing"));
                Ps((on ? "Add-MpPreference" : "Remove-MpPreference") + " -ExclusionPath " + Shell.PsQuote(root));
            }, "Senkt den Virenschutz für diesen Ordner bewusst. Nur, wenn du dem Ordner vertraust.", danger: true,
            unavailable: () => Platform.Win && FortniteLocation.Root == null),
        new Tweak
        {
            Id = "game.config", Title = "GameUserSettings", Group = F, Tag = "Grafik", Icon = "settings",
            Description = "Nur Grafik- und Gameplay-Schlüssel in GameUserSettings.ini. „Öffnen“ wählt die Zeilen.",
            Warning = "Fortnite schreibt beim Beenden eigene Werte. Die Datei bleibt beschreibbar. Shop-Daten bleiben unberührt.",
            Risk = TweakRisk.Warn, HasPicker = true,
            Detect = () => Platform.Win ? FortniteGus.LooksSelectedApplied() : null,
            Apply = FortniteGus.Apply,
        },
        Act("game.nvinspector", "NVIDIA Profile Inspector",
            "Importiert gaming.nip mit nvidiaProfileInspector (Orbmu2k). Sicherung über -exportCustomized.", F, "chip",
            () => ImportNip(Path.Combine(NipDir, "gaming.nip")),
            "Braucht Administratorrechte und eine Datei gaming.nip. Ohne diese Datei kein Import."),
        Cmd("game.nvidia", "NVIDIA-3D-Einstellungen",
            "Globales Profil: maximale Leistung bevorzugen, VSync aus, niedrige Latenz, Threaded Optimization an.", F, "Grafik", "chip",
            () => Adapters("NVIDIA").Count == 0 ? null : File.Exists(Nvidia3dFlag), Nvidia3d,
            "Schreibt das globale NVIDIA-Profil. Ohne NVIDIA-Treiber ohne Wirkung. Zurücksetzen stellt die Treiberstandards her.",
            unavailable: () => Platform.Win && Adapters("NVIDIA").Count == 0),
        Dx("game.autohdr", "Auto HDR aus", "Windows bildet SDR-Spiele nicht auf HDR ab.", F, "display", "AutoHDREnable", "0"),
        Multi("game.gamedvr", "Game DVR und Game Bar aus", "Aufnahmefunktionen aus. Game DVR hält sonst dauerhaft GPU-Ressourcen.", F, "Leistung", "crosshair", new[]
            {
                (@"HKCU\System\GameConfigStore", "GameDVR_Enabled", 0, 1),
                (@"HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0, 1),
                (PolWin + @"\GameDVR", "AllowGameDVR", 0, 1),
            }),
        Multi("game.gamemode", "Windows-Spielmodus an", "Windows bevorzugt das laufende Spiel vor Hintergrundarbeit.", F, "Leistung", "crosshair", new[]
            {
                (@"HKCU\Software\Microsoft\GameBar", "AutoGameModeEnabled", 1, 0), (@"HKCU\Software\Microsoft\GameBar", "AllowAutoGameMode", 1, 0),
            }),
        Flag("game.hags", "GPU-HAGS aus", "Hardwarebeschleunigte GPU-Planung aus (HwSchMode = 1).", F, "Grafik", "display",
            @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 1, 2,
            "Bricht das Bild oder ist der Treiber alt, ausschalten und neu starten.", restart: true),
        Combo("game.nvoverlay", "NVIDIA-Overlay aus", "NVIDIA-Overlay, Ansel und ShadowPlay-Start aus. Systemsteuerung und Container bleiben.", F, "Grafik", "chip", new[]
            {
                Multi("", "", "", F, "", "", new[]
                {
                    (@"HKCU\Software\NVIDIA Corporation\Global\ShadowPlay\NVSPCAPS", "ShadowPlayOnSystemStart", 0, 1),
                    (@"HKLM\SOFTWARE\NVIDIA Corporation\Global\Ansel", "Enable", 0, 1),
                }),
            }),
        Combo("game.amdoverlay", "AMD-Overlay und Chill aus", "Adrenalin-Overlay, Webinhalte, Chill und Boost aus. Anti-Lag bleibt unberührt.", F, "Grafik", "chip", new[]
            {
                Adapter("", "", "", F, "", "", "AMD", new[] { ("KMD_ChillEnabled", 0, 1), ("KMD_RadeonBoostEnabled", 0, 1) }),
                Strings("", "", "", F, "", "", new[]
                {
                    (@"HKCU\Software\AMD\CN", "AllowWebContent", "false", "true"),
                    (@"HKCU\Software\AMD\DVR", "ShowRSOverlay", "false", "true"),
                }),
            }),
        Cmd("game.presence", "Game-Bar-Writer aus", "Der PresenceWriter der Xbox Game Bar startet nicht mehr im Hintergrund.", F, "Leistung", "crosshair",
            () => Reg.ReadInt(Presence, "ActivationType") == 0,
            on =>
            {
                if (!Reg.WriteIntOwned(Presence, "ActivationType", on ? 0 : 1))
                    throw new InvalidOperationException("Registry-Schreibfehler: PresenceWriter");
            }),
    };

    private const string Presence = @"HKLM\SOFTWARE\Microsoft\WindowsRuntime\ActivatableClassId\Windows.Gaming.GameBar.PresenceServer.Internal.PresenceWriter";

    /// <summary>MSI-Schlüssel aller PCI-Geräte der Klasse Grafik.</summary>
    private static List<string> MsiKeys()
    {
        const string pci = @"HKLM\SYSTEM\CurrentControlSet\Enum\PCI";
        var keys = new List<string>();
        foreach (var dev in Reg.SubKeys(pci))
            foreach (var inst in Reg.SubKeys(pci + "\\" + dev))
            {
                var k = pci + "\\" + dev + "\\" + inst;
                if (!string.Equals(Reg.ReadString(k, "ClassGUID"), "{4d36e968-e325-11ce-bfc1-08002be10318}", StringComparison.OrdinalIgnoreCase)) continue;
                var msi = k + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
                if (Reg.KeyExists(msi)) keys.Add(msi);
            }
        return keys;
    }
}
