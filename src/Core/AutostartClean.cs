using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dalvidex.Core;

/// <summary>
/// Nimmt Autostart-Ballast (Edge, Teams, Copilot, Overlays, RGB-Suiten, Overwolf) aus den
/// Run-Schlüsseln, merkt sich jeden entfernten Eintrag und schreibt ihn beim Ausschalten zurück.
/// Steam und Epic bleiben.
/// </summary>
public static class AutostartClean
{
    private static readonly string[] RunKeys =
    {
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
        @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
    };

    private static readonly string[] Clutter =
    {
        "msedge", "MicrosoftEdgeAutoLaunch", "Teams", "Copilot", "Overlay", "GameBar", "Overwolf",
        "iCUE", "Corsair", "Razer", "Synapse", "Armoury", "LightingService", "Aura", "SignalRgb", "OpenRGB",
        "LGHUB", "Logitech G HUB", "Mystic Light", "SteelSeries",
    };

    private static readonly string[] Keep = { "steam", "EpicGamesLauncher", "Epic Games" };

    private static readonly object Gate = new();
    private static readonly List<(string Key, string Name, string Command)> Tracked = new();

    private static string TrackFile => Path.Combine(Paths.DataDir, "autostart.txt");

    /// <summary>Gehört ein Run-Eintrag zum Ballast? Steam und Epic nie.</summary>
    internal static bool ShouldGo(string name, string command)
    {
        var text = name + " " + command;
        if (Keep.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase))) return false;
        return Clutter.Any(c => text.Contains(c, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Beim Start: die früher entfernten Einträge aus der Datenablage laden.</summary>
    public static void LoadTracked()
    {
        lock (Gate)
        {
            Tracked.Clear();
            try
            {
                if (!File.Exists(TrackFile)) return;
                foreach (var line in File.ReadAllLines(TrackFile))
                {
                    var p = line.Split('\t');
                    if (p.Length == 3) Tracked.Add((p[0], p[1], p[2]));
                }
            }
            catch (Exception ex) { Log.Write("Autostart laden: " + ex.Message); }
        }
    }

    private static void SaveTracked()
    {
        try { File.WriteAllLines(TrackFile, Tracked.Select(t => t.Key + "\t" + t.Name + "\t" + t.Command)); }
        catch (Exception ex) { Log.Write("Autostart speichern: " + ex.Message); }
    }

    private static IEnumerable<(string Key, string Name, string Command)> Current()
    {
        foreach (var key in RunKeys)
            foreach (var name in Reg.ValueNames(key))
                if (Reg.ReadString(key, name) is { } cmd && ShouldGo(name, cmd))
                    yield return (key, name, cmd);
    }

    /// <summary>Optimiert, wenn kein Ballast mehr in den Run-Schlüsseln steht.</summary>
    public static bool? Detect() => Platform.Win ? !Current().Any() : null;

    public static void Apply(bool on)
    {
        lock (Gate)
        {
            // Auch wenn ein Eintrag nicht entfernbar ist: die schon entfernten bleiben gespeichert.
            try
            {
                if (on)
                {
                    foreach (var e in Current().ToList())
                    {
                        if (!Reg.DeleteValue(e.Key, e.Name)) throw new InvalidOperationException("Autostart: " + e.Name);
                        Tracked.Add(e);
                        Log.Write("Autostart entfernt: " + e.Name);
                    }
                }
                else
                {
                    foreach (var e in Tracked.ToList())
                        if (Reg.WriteString(e.Key, e.Name, e.Command)) Tracked.Remove(e);
                }
            }
            finally { SaveTracked(); }
        }
    }
}
