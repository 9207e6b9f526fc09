/*
 * Builds Tweak objects whose Detect and Apply delegates capture a registry path, values or a
 * service name, so each tile reads and changes only its own settings. Registry variants report on
 * when the stored value equals the on-value and write the on- or off-value in Apply. The service
 * variant hands switching to ServiceControl and then checks the Start value. Write failures raise
 * InvalidOperationException only when Platform.Win is set; elsewhere they pass silently.
 */
using System;

namespace Dalvidex.Core;

/// <summary>Baut die häufigen Tweak-Muster aus wenigen Zeilen.</summary>
public static class TweakFactory
{
    /// <summary>Registry-DWORD einseitig: on => onValue, sonst offValue (null = Wert entfernen).</summary>
    public static Tweak RegFlag(string id, string title, string desc, string group, string tag,
        string icon, string hive, string key, string name, int onValue, int? offValue = 0,
        TweakRisk risk = TweakRisk.None, bool restart = false, string? warning = null)
    {
        // The path is built once as hive plus backslash plus key, for example "HKCU" and
        // "Software\X" give "HKCU\Software\X", and both delegates capture it.
        string path = hive + "\\" + key;
        return new Tweak
        {
            Id = id, Title = title, Description = desc, Group = group, Tag = tag, Icon = icon,
            Risk = risk, NeedsRestart = restart, Warning = warning,
            Detect = () => Reg.ReadInt(path, name) == onValue,
            Apply = on =>
            {
                // A null offValue removes the value instead of writing one; a missing value then
                // reads back as not equal to onValue, so Detect reports off.
                bool ok = on ? Reg.WriteInt(path, name, onValue)
                             : (offValue != null ? Reg.WriteInt(path, name, offValue.Value)
                                                 : Reg.DeleteValue(path, name));
                // Off Windows a failed write is ignored, so the tile can be toggled without
                // effect.
                if (!ok && Platform.Win) throw new InvalidOperationException("Registry-Schreibfehler: " + id);
            },
        };
    }

    /// <summary>Mehrere Registry-DWORDs als EINE Kachel (einseitig, alle müssen on-Wert haben).</summary>
    public static Tweak MultiRegFlag(string id, string title, string desc, string group, string tag,
        string icon, (string Hive, string Key, string Name, int OnValue, int OffValue)[] values,
        TweakRisk risk = TweakRisk.None, bool restart = false, string? warning = null)
    {
        return new Tweak
        {
            Id = id, Title = title, Description = desc, Group = group, Tag = tag, Icon = icon,
            Risk = risk, NeedsRestart = restart, Warning = warning,
            Detect = () =>
            {
                // An empty or null list counts as off, so the tile never shows on without a value
                // to check.
                if (values == null || values.Length == 0) return false;
                // Any single value that differs from its on-value, or is missing, makes the whole
                // tile read as off.
                foreach (var v in values)
                    if (Reg.ReadInt(v.Hive + "\\" + v.Key, v.Name) != v.OnValue) return false;
                return true;
            },
            Apply = on =>
            {
                // Every entry is written even after one fails, and a single exception is raised
                // only at the end.
                bool ok = true;
                foreach (var v in values)
                {
                    string path = v.Hive + "\\" + v.Key;
                    // Unlike RegFlag, the off side always writes OffValue and never deletes the
                    // value.
                    bool w = on ? Reg.WriteInt(path, v.Name, v.OnValue) : Reg.WriteInt(path, v.Name, v.OffValue);
                    if (!w) ok = false;
                }
                if (!ok && Platform.Win) throw new InvalidOperationException("Registry-Schreibfehler: " + id);
            },
        };
    }

    /// <summary>Mehrere Registry-REG_SZ als EINE Kachel (alle müssen on-Wert haben).</summary>
    public static Tweak MultiRegString(string id, string title, string desc, string group, string tag,
        string icon, (string Hive, string Key, string Name, string OnValue, string OffValue)[] values,
        TweakRisk risk = TweakRisk.None, bool restart = false, string? warning = null)
    {
        return new Tweak
        {
            Id = id, Title = title, Description = desc, Group = group, Tag = tag, Icon = icon,
            Risk = risk, NeedsRestart = restart, Warning = warning,
            Detect = () =>
            {
                // This comparison is ordinal and case-sensitive, unlike RegString; an empty list
                // passes the loop and reads as on.
                foreach (var v in values)
                    if (!string.Equals(Reg.ReadString(v.Hive + "\\" + v.Key, v.Name), v.OnValue, StringComparison.Ordinal)) return false;
                return true;
            },
            Apply = on =>
            {
                bool ok = true;
                foreach (var v in values)
                {
                    // Every entry is tried before any failure is reported.
                    if (!Reg.WriteString(v.Hive + "\\" + v.Key, v.Name, on ? v.OnValue : v.OffValue)) ok = false;
                }
                if (!ok && Platform.Win) throw new InvalidOperationException("Registry-Schreibfehler: " + id);
            },
        };
    }

    /// <summary>Registry-REG_SZ einseitig.</summary>
    public static Tweak RegString(string id, string title, string desc, string group, string tag,
        string icon, string hive, string key, string name, string onValue, string? offValue,
        TweakRisk risk = TweakRisk.None, bool restart = false, string? warning = null)
    {
        // Same path scheme as RegFlag, captured once for both delegates.
        string path = hive + "\\" + key;
        // Detect ignores case, so "Deny" and "deny" both count as on.
        return new Tweak
        {
            Id = id, Title = title, Description = desc, Group = group, Tag = tag, Icon = icon,
            Risk = risk, NeedsRestart = restart, Warning = warning,
            Detect = () => string.Equals(Reg.ReadString(path, name), onValue, StringComparison.OrdinalIgnoreCase),
            Apply = on =>
            {
                // A null offValue deletes the value, which Detect then treats as off.
                bool ok = on ? Reg.WriteString(path, name, onValue)
                             : (offValue != null ? Reg.WriteString(path, name, offValue)
                                                 : Reg.DeleteValue(path, name));
                if (!ok && Platform.Win) throw new InvalidOperationException("Registry-Schreibfehler: " + id);
            },
        };
    }

    /// <summary>Dienst per Kachel. Wirkt nach dem nächsten Neustart.</summary>
    public static Tweak Service(string id, string title, string desc, string group, string icon,
        string serviceName, int level = 1, int fallbackStart = (int)ServiceStart.Auto,
        TweakRisk risk = TweakRisk.None, string? warning = null)
    {
        // The service's Start and ImagePath values are read directly under this key, independent
        // of ServiceControl.
        string key = "HKLM\\SYSTEM\\CurrentControlSet\\Services\\" + serviceName;
        // On means the service is disabled, so Detect is true only while Start holds the Disabled
        // value.
        return new Tweak
        {
            Id = id, Title = title, Description = desc, Group = group, Tag = "System", Icon = icon,
            Risk = risk, Warning = warning, NeedsRestart = true,
            Unavailable = () => Platform.Win
                && Reg.ReadInt(key, "Start") == null   // kein Start-Eintrag ...
                && Reg.ReadString(key, "ImagePath") == null, // ... und kein ImagePath uebrig
            Detect = () => Reg.ReadInt(key, "Start") == (int)ServiceStart.Disabled,
            Apply = on =>
            {
                // Switching off calls Restore with fallbackStart, which is Auto by default.
                bool ok = on ? ServiceControl.Disable(serviceName)
                             : ServiceControl.Restore(serviceName, fallbackStart);
                if (!ok && Platform.Win) throw new InvalidOperationException("Dienst-Schreibfehler: " + serviceName);
                // Registry-Probe als letzter Check: ohne Start-Wert ist der Dienst nicht lesbar.
                int? readBack = Reg.ReadInt(key, "Start");
                // Even after a reported success, a missing Start value afterwards is treated as an
                // error.
                if (Platform.Win && readBack == null) throw new InvalidOperationException("Dienst nicht lesbar: " + serviceName + " (evtl. geschützt).");
            },
        };
    }

    /// <summary>sc.exe config start=-Argument je StartType (Start=4/"disabled" bzw. boot/system/auto/demand).</summary>
    public static string StartTypeArg(int start) => start switch
    {
        (int)ServiceStart.Boot => "boot",
        (int)ServiceStart.System => "system",
        (int)ServiceStart.Auto => "auto",
        (int)ServiceStart.Disabled => "disabled",
        _ => "demand",
    };

    /// <summary>Einmalige Aktion (kein Toggle / kein Detect).</summary>
    public static Tweak Action(string id, string title, string desc, string group, string tag,
        string icon, Action run, TweakRisk risk = TweakRisk.None, bool restart = false, string? warning = null)
    {
        // Detect returns null so the tile has no on or off state, and Apply ignores the toggle
        // flag and always runs the action.
        return new Tweak
        {
            Id = id, Title = title, Description = desc, Group = group, Tag = tag, Icon = icon,
            Risk = risk, NeedsRestart = restart, Warning = warning, IsAction = true,
            Detect = () => null,
            Apply = _ => run(),
        };
    }
}
