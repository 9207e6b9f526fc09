using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dalvidex.Core;

/// <summary>
/// Die zentrale Maßnahmenliste. Deutsch ist die Sprache des Katalogs; die englischen Texte
/// liefert <see cref="LocCatalog"/> über Loc.Catalog. Ein Hinweis macht die Maßnahme zur
/// Warnstufe, ein gesenkter Schutz zur Gefahrenstufe.
/// </summary>
public static partial class TweakCatalog
{
    private const string A = TweakGroups.Allgemein, E = TweakGroups.Erweitert, N = TweakGroups.Netzwerk,
        D = TweakGroups.Datenschutz, F = TweakGroups.Fortnite;

    private const string Adv = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string Cdm = @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
    private const string PolWin = @"HKLM\SOFTWARE\Policies\Microsoft\Windows";
    private const string DataColl = PolWin + @"\DataCollection";
    private const string SysProfile = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
    private const string MemMgmt = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
    private const string Tcpip = @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters";
    private const string Consent = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
    private const string Toasts = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\";
    private const string TaskRoot = @"\Microsoft\Windows\";
    private const string OneDriveClsid = @"HKCU\Software\Classes\CLSID\{018D5C66-4533-4307-9B53-224DE2ED1FE6}";
    private const string DxGlobal = @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences";
    private const string Balanced = "381b4222-f694-41f0-9685-ff5bb260df2e";

    private static TweakRisk RiskOf(string? w, bool danger) => danger ? TweakRisk.Danger : w != null ? TweakRisk.Warn : TweakRisk.None;

    private static (string Hive, string Key) Split(string path)
    {
        int i = path.IndexOf('\\');
        return (path[..i], path[(i + 1)..]);
    }

    /// <summary>Ein DWORD; <paramref name="off"/> null entfernt den Wert.</summary>
    private static Tweak Flag(string id, string t, string d, string g, string tag, string icon,
        string path, string name, int on, int? off, string? w = null, bool restart = false, bool danger = false)
    {
        var (hive, key) = Split(path);
        return TweakFactory.RegFlag(id, t, d, g, tag, icon, hive, key, name, on, off, RiskOf(w, danger), restart, w);
    }

    /// <summary>Mehrere DWORDs mit festem Ein- und Auswert.</summary>
    private static Tweak Multi(string id, string t, string d, string g, string tag, string icon,
        (string Path, string Name, int On, int Off)[] values, string? w = null, bool restart = false, bool danger = false)
        => TweakFactory.MultiRegFlag(id, t, d, g, tag, icon,
            values.Select(v => { var (h, k) = Split(v.Path); return (h, k, v.Name, v.On, v.Off); }).ToArray(),
            RiskOf(w, danger), restart, w);

    /// <summary>Mehrere REG_SZ mit festem Ein- und Auswert.</summary>
    private static Tweak Strings(string id, string t, string d, string g, string tag, string icon,
        (string Path, string Name, string On, string Off)[] values, string? w = null, bool restart = false)
        => TweakFactory.MultiRegString(id, t, d, g, tag, icon,
            values.Select(v => { var (h, k) = Split(v.Path); return (h, k, v.Name, v.On, v.Off); }).ToArray(),
            RiskOf(w, false), restart, w);

    /// <summary>Richtlinienwerte: an = setzen, aus = entfernen (Windows-Standard).</summary>
    private static Tweak Policy(string id, string t, string d, string g, string tag, string icon,
        (string Path, string Name, int On)[] values, string? w = null, bool restart = false, bool danger = false)
        => Cmd(id, t, d, g, tag, icon,
            () => values.All(v => Reg.ReadInt(v.Path, v.Name) == v.On),
            on =>
            {
                foreach (var v in values)
                    if (!(on ? Reg.WriteInt(v.Path, v.Name, v.On) : Reg.DeleteValue(v.Path, v.Name)) && Platform.Win)
                        throw new InvalidOperationException("Registry-Schreibfehler: " + v.Name);
            }, w, restart, danger);

    private static Tweak Cmd(string id, string t, string d, string g, string tag, string icon,
        Func<bool?> detect, Action<bool> apply, string? w = null, bool restart = false, bool danger = false,
        Func<bool>? unavailable = null)
        => new()
        {
            Id = id, Title = t, Description = d, Group = g, Tag = tag, Icon = icon,
            Risk = RiskOf(w, danger), NeedsRestart = restart, Warning = w,
            Detect = () => Platform.Win ? detect() : null,
            Apply = apply,
            Unavailable = unavailable ?? (() => false),
        };

    /// <summary>Mehrere Mechanismen als eine Kachel: an nur, wenn alle an sind.</summary>
    private static Tweak Combo(string id, string t, string d, string g, string tag, string icon,
        Tweak[] parts, string? w = null, bool restart = false, bool danger = false)
        => Cmd(id, t, d, g, tag, icon,
            () =>
            {
                var states = parts.Select(p => p.Detect()).ToList();
                return states.Any(s => s == null) ? null : states.All(s => s == true);
            },
            on => { foreach (var p in parts) p.Apply(on); }, w, restart, danger);

    private static Tweak Act(string id, string t, string d, string g, string icon, Action run, string? w = null)
        => TweakFactory.Action(id, t, d, g, "Aktion", icon, run, RiskOf(w, false), false, w);

    private static Tweak Svc(string id, string t, string d, string g, string icon, string service,
        ServiceStart fallback, string? w = null)
        => TweakFactory.Service(id, t, d, g, icon, service, 1, (int)fallback, RiskOf(w, false), w);

    /// <summary>Geplante Aufgaben: an = alle vorhandenen deaktiviert.</summary>
    private static Tweak Tasks(string id, string t, string d, string g, string tag, string icon,
        Func<IEnumerable<string>> names, string? w = null)
        => Cmd(id, t, d, g, tag, icon,
            () =>
            {
                var states = names().Select(TaskFlag.IsDisabled).Where(s => s != null).ToList();
                return states.Count == 0 ? null : states.All(s => s == true);
            },
            on =>
            {
                foreach (var n in names())
                    if (!TaskFlag.Set(n, on, out _)) throw new InvalidOperationException("Aufgabe nicht änderbar: " + n);
            }, w, unavailable: () => Platform.Win && !names().Any(TaskFlag.Exists));

    private static Tweak Tasks(string id, string t, string d, string g, string icon, params string[] names)
        => Tasks(id, t, d, g, "Datenschutz", icon, () => names);

    /// <summary>Prozesspriorität über „Image File Execution Options\…\PerfOptions“.</summary>
    private static Tweak Ifeo(string id, string t, string d, string g, string icon, string exe, int cpu, int io, string? w = null)
    {
        var path = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + exe + @"\PerfOptions";
        return Multi(id, t, d, g, "Leistung", icon, new[] { (path, "CpuPriorityClass", cpu, 2), (path, "IoPriority", io, 2) }, w);
    }

    /// <summary>Eine Einstellung des aktiven Energiesparplans (Netz- und Akkubetrieb).</summary>
    private static Tweak Power(string id, string t, string d, string g, string icon, string sub, string setting,
        int on, int off, string? w = null)
        => Cmd(id, t, d, g, "Leistung", icon,
            () =>
            {
                var (code, output) = Shell.Run("powercfg.exe", $"/query SCHEME_CURRENT {sub} {setting}", 15000);
                var values = Regex.Matches(output, @":\s*0x([0-9a-fA-F]+)").Select(m => Convert.ToInt32(m.Groups[1].Value, 16)).ToList();
                // Nur der aktuelle Netz- und Akkuwert (die letzten beiden); davor stehen Minimum, Maximum und Schrittweite.
                return code != 0 || values.Count < 2 ? null : values.TakeLast(2).All(v => v == on);
            },
            v =>
            {
                int value = v ? on : off;
                foreach (var mode in new[] { "/setacvalueindex", "/setdcvalueindex" })
                    if (Shell.Run("powercfg.exe", $"{mode} SCHEME_CURRENT {sub} {setting} {value}", 15000).Code != 0)
                        throw new InvalidOperationException("powercfg " + mode);
                Shell.Run("powercfg.exe", "/setactive SCHEME_CURRENT", 15000);
            }, w);

    private static string? ActiveScheme()
    {
        var (code, output) = Shell.Run("powercfg.exe", "/getactivescheme", 15000);
        return code == 0 ? output : null;
    }

    private static void SetScheme(string guid)
    {
        if (Shell.Run("powercfg.exe", "/setactive " + guid, 15000).Code != 0)
            throw new InvalidOperationException("powercfg /setactive " + guid);
    }

    /// <summary>Ein Eintrag „Name=Wert;“ in DirectXUserGlobalSettings (mehrere Maßnahmen teilen den Wert).</summary>
    private static Tweak Dx(string id, string t, string d, string g, string icon, string name, string value, string? w = null)
        => Cmd(id, t, d, g, "Grafik", icon,
            () => (Reg.ReadString(DxGlobal, "DirectXUserGlobalSettings") ?? "").Split(';').Contains(name + "=" + value),
            on =>
            {
                var parts = (Reg.ReadString(DxGlobal, "DirectXUserGlobalSettings") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Where(p => !p.StartsWith(name + "=", StringComparison.Ordinal)).ToList();
                if (on) parts.Add(name + "=" + value);
                if (!Reg.WriteString(DxGlobal, "DirectXUserGlobalSettings", string.Concat(parts.Select(p => p + ";"))) && Platform.Win)
                    throw new InvalidOperationException("Registry-Schreibfehler: DirectXUserGlobalSettings");
            }, w);

    /// <summary>Die Treiberschlüssel der Grafikkarten eines Herstellers.</summary>
    private static List<string> Adapters(string vendor)
        => Reg.SubKeys(DeviceInfo.DisplayClass).Where(s => s.All(char.IsDigit))
            .Select(s => DeviceInfo.DisplayClass + "\\" + s)
            .Where(k => ((Reg.ReadString(k, "ProviderName") ?? "") + " " + (Reg.ReadString(k, "DriverDesc") ?? ""))
                .Contains(vendor, StringComparison.OrdinalIgnoreCase))
            .ToList();

    private static Tweak Adapter(string id, string t, string d, string g, string tag, string icon, string vendor,
        (string Name, int On, int Off)[] values, string? w = null, bool restart = false)
        => Cmd(id, t, d, g, tag, icon,
            () =>
            {
                var keys = Adapters(vendor);
                return keys.Count == 0 ? null : keys.All(k => values.All(v => Reg.ReadInt(k, v.Name) == v.On));
            },
            on =>
            {
                foreach (var k in Adapters(vendor))
                    foreach (var v in values)
                        if (!Reg.WriteInt(k, v.Name, on ? v.On : v.Off))
                            throw new InvalidOperationException("Registry-Schreibfehler: " + v.Name);
            }, w, restart, unavailable: () => Platform.Win && Adapters(vendor).Count == 0);

    /// <summary>Ein Wert unter jedem Unterschlüssel (etwa je Netzwerkschnittstelle).</summary>
    private static Tweak PerSubkey(string id, string t, string d, string g, string icon, string parent,
        (string Name, int On, int? Off)[] values, string? w = null)
        => Cmd(id, t, d, g, "Netzwerk", icon,
            () =>
            {
                var keys = Reg.SubKeys(parent);
                return keys.Count == 0 ? null : keys.All(k => values.All(v => Reg.ReadInt(parent + "\\" + k, v.Name) == v.On));
            },
            on =>
            {
                foreach (var k in Reg.SubKeys(parent))
                    foreach (var v in values)
                    {
                        var key = parent + "\\" + k;
                        bool ok = on ? Reg.WriteInt(key, v.Name, v.On)
                                     : v.Off is int off ? Reg.WriteInt(key, v.Name, off) : Reg.DeleteValue(key, v.Name);
                        if (!ok) throw new InvalidOperationException("Registry-Schreibfehler: " + v.Name);
                    }
            }, w);

    /// <summary>Ein Schalter von Get-MMAgent (an = Funktion aus).</summary>
    private static Tweak MmAgent(string id, string t, string d, string g, string icon, string feature, string? w = null, bool restart = false)
        => Cmd(id, t, d, g, "Leistung", icon,
            () =>
            {
                var (code, output) = Shell.PowerShell($"(Get-MMAgent).{feature}", 20000);
                return code != 0 ? null : output.Trim().StartsWith("False", StringComparison.OrdinalIgnoreCase);
            },
            on =>
            {
                if (Shell.PowerShell((on ? "Disable-MMAgent -" : "Enable-MMAgent -") + feature, 30000).Code != 0)
                    throw new InvalidOperationException("MMAgent " + feature);
            }, w, restart);

    /// <summary>Ergebnis von netsh oder einem anderen Befehl als Zustand lesen.</summary>
    private static bool? OutputHas(string exe, string args, params string[] needles)
    {
        var (code, output) = Shell.Run(exe, args, 15000);
        if (code != 0) return null;
        return needles.Any(n => output.Contains(n, StringComparison.OrdinalIgnoreCase));
    }

    private static void Run(string exe, string args)
    {
        var (code, output) = Shell.Run(exe, args, 30000);
        if (code != 0) throw new InvalidOperationException(exe + " " + args + ": " + output);
    }

    private static void Ps(string script)
    {
        var (code, output) = Shell.PowerShell(script, 60000);
        if (code != 0) throw new InvalidOperationException(output);
    }

    private static string? FortniteExe
        => FortniteLocation.Root is { } root
            ? Path.Combine(root, "FortniteGame", "Binaries", "Win64", "FortniteClient-Win64-Shipping.exe") : null;

    private static void Kill(params string[] names)
    {
        foreach (var n in names)
            foreach (var p in Process.GetProcessesByName(n))
                try { using (p) p.Kill(entireProcessTree: true); }
                catch (Exception ex) { Log.Write("Beenden " + n + ": " + ex.Message); }
    }

    private static string NipDir => Path.Combine(Paths.DataDir, "nip");
    private static string Inspector => Path.Combine(NipDir, "nvidiaProfileInspector.exe");

    /// <summary>Importiert eine .nip-Datei mit nvidiaProfileInspector; vorher eine Sicherung der eigenen Profile.</summary>
    private static void ImportNip(string nip)
    {
        if (!File.Exists(Inspector) || !File.Exists(nip)) throw new InvalidOperationException(Loc.T("nvNipMissing"));
        Shell.Run(Inspector, "-exportCustomized \"" + Path.Combine(Paths.BackupDir, $"nvidia-{DateTime.Now:yyyyMMdd-HHmmss}.nip") + "\"", 60000);
        Run(Inspector, "-silentImport \"" + nip + "\"");
    }

    private static string Nvidia3dFlag => Path.Combine(Paths.DataDir, "nvidia3d.flag");

    /// <summary>Globales Profil: Energieverwaltung, VSync, Vorrendern, Threaded Optimization.</summary>
    private static void Nvidia3d(bool on)
    {
        var values = on
            ? new (uint Id, uint Value)[] { (0x1057EB71, 1), (0x00A879CF, 0x08416747), (0x007BA09E, 1), (0x20C1221E, 1) }
            : new (uint Id, uint Value)[] { (0x1057EB71, 0), (0x00A879CF, 0x60925292), (0x007BA09E, 0), (0x20C1221E, 0) };
        var settings = string.Concat(values.Select(v =>
            $"<ProfileSetting><SettingNameInfo /><SettingID>{v.Id}</SettingID><SettingValue>{v.Value}</SettingValue><ValueType>Dword</ValueType></ProfileSetting>"));
        Directory.CreateDirectory(NipDir);
        var nip = Path.Combine(NipDir, on ? "galtetro-3d.nip" : "galtetro-3d-default.nip");
        File.WriteAllText(nip, "<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfProfile><Profile><ProfileName>Base Profile</ProfileName>"
            + "<Executeables /><Settings>" + settings + "</Settings></Profile></ArrayOfProfile>", System.Text.Encoding.Unicode);
        ImportNip(nip);
        if (on) File.WriteAllText(Nvidia3dFlag, DateTime.Now.ToString("O"));
        else File.Delete(Nvidia3dFlag);
    }
}
