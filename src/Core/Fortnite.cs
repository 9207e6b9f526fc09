using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Dalvidex.Core;

/// <summary>Wo Fortnite und seine GameUserSettings.ini liegen.</summary>
public static class FortniteLocation
{
    /// <summary>Installationsordner aus den Daten des Epic-Launchers; null, wenn nicht installiert.</summary>
    public static string? Root
    {
        get
        {
            try
            {
                var dat = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
                if (!File.Exists(dat)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(dat));
                if (!doc.RootElement.TryGetProperty("InstallationList", out var list)) return null;
                foreach (var e in list.EnumerateArray())
                    if (e.TryGetProperty("AppName", out var app) && app.GetString() == "Fortnite"
                        && e.TryGetProperty("InstallLocation", out var loc)
                        && loc.GetString() is { Length: > 0 } dir && Directory.Exists(dir))
                        return dir;
            }
            catch (Exception ex) { Log.Write("Fortnite-Pfad: " + ex.Message); }
            return null;
        }
    }

    /// <summary>Pfad der GameUserSettings.ini im Profil (die Datei muss noch nicht bestehen).</summary>
    public static string? ConfigFile()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return string.IsNullOrWhiteSpace(local) ? null
            : Path.Combine(local, "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
    }
}

/// <summary>Lesen und Schreiben der GameUserSettings.ini (INI mit Abschnitten, UTF-16 oder UTF-8).</summary>
public static class FortniteConfig
{
    public static bool GameIsRunning()
    {
        try
        {
            var running = Process.GetProcessesByName("FortniteClient-Win64-Shipping");
            foreach (var p in running) p.Dispose();
            return running.Length > 0;
        }
        catch { return false; }
    }

    /// <summary>Text und Kodierung (nach BOM) der Datei.</summary>
    public static (string Text, Encoding Encoding) ReadIni(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Encoding enc = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE ? Encoding.Unicode
            : bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF ? Encoding.BigEndianUnicode
            : bytes.Length >= 3 && bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF ? new UTF8Encoding(true)
            : new UTF8Encoding(false);
        int bom = enc.GetPreamble().Length;
        return (enc.GetString(bytes, bom, bytes.Length - bom), enc);
    }

    /// <summary>Setzt <paramref name="key"/> im Abschnitt <paramref name="section"/>; legt beides bei Bedarf an.</summary>
    public static List<string> SetSection(List<string> lines, string section, string key, string value)
    {
        var result = new List<string>(lines);
        int head = result.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (head < 0)
        {
            while (result.Count > 0 && result[^1].Trim().Length == 0) result.RemoveAt(result.Count - 1);
            result.Add("[" + section + "]");
            result.Add(key + "=" + value);
            return result;
        }
        int insert = head + 1;
        for (int i = head + 1; i < result.Count && !result[i].TrimStart().StartsWith('['); i++)
        {
            var l = result[i].Trim();
            int eq = l.IndexOf('=');
            if (eq > 0 && l[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                result[i] = key + "=" + value;
                return result;
            }
            if (l.Length > 0) insert = i + 1;
        }
        result.Insert(insert, key + "=" + value);
        return result;
    }

    /// <summary>Ohne Spiel- und Sicherungsprüfung: an = ausgewählte Werte setzen, aus = die
    /// von diesem Programm gesetzten Zeilen und seine Markierung wieder entfernen.</summary>
    public static void ApplyUnchecked(string path, bool on)
    {
        if (!File.Exists(path) && !on) return;
        var (text, enc) = File.Exists(path) ? ReadIni(path) : ("", (Encoding)Encoding.Unicode);
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        lines.RemoveAll(l => l.StartsWith(FortniteGus.Marker, StringComparison.Ordinal) || l.StartsWith(FortniteGus.LegacyMarker, StringComparison.Ordinal));
        var selected = FortniteGus.LoadSelection();
        foreach (var s in FortniteGus.Catalog().Where(s => selected.Contains(s.Key)))
        {
            if (on) lines = SetSection(lines, s.Section, s.Key, s.Value);
            else lines.RemoveAll(l => l.Trim().Equals(s.Key + "=" + s.Value, StringComparison.OrdinalIgnoreCase));
        }
        IoFiles.ClearReadOnly(path);
        File.WriteAllText(path, string.Join("\r\n", lines), enc);
        Log.Write($"GUS {(on ? "gesetzt" : "zurückgenommen")} (ohne Sicherung): {path}");
    }
}
