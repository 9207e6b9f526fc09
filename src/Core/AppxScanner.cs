using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalvidex.Core;

/// <summary>Installierte Store-Pakete, per Get-AppxPackage gelesen und bis zum nächsten <see cref="Invalidate"/> gemerkt.</summary>
public static class AppxScanner
{
    private static readonly object Gate = new();
    private static HashSet<string>? _names;

    public static HashSet<string> InstalledPackageNames()
    {
        lock (Gate) return _names ??= Query();
    }

    private static HashSet<string> Query()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!Platform.Win) return set;
        var (code, output) = Shell.PowerShell("Get-AppxPackage | Select-Object -ExpandProperty Name", 60000);
        if (code != 0)
        {
            Log.Write("AppxScanner: Abfrage fehlgeschlagen (" + code + ")");
            return set;
        }
        foreach (var line in output.Split('\n'))
            if (line.Trim().Length > 0) set.Add(line.Trim());
        return set;
    }

    /// <summary>Wie das Entfernen („Name*“): ein Paket zählt, wenn ein Name mit ihm beginnt.</summary>
    public static bool IsInstalled(ISet<string> installed, string package)
        => !string.IsNullOrWhiteSpace(package)
           && installed.Any(n => n.StartsWith(package, StringComparison.OrdinalIgnoreCase));

    /// <summary>Liest den Paketbestand sofort neu. Get-AppxPackage braucht bis zu 60 s:
    /// nur im Hintergrund aufrufen (Prüfen, Entfernen/Wiederherstellen).</summary>
    public static void Invalidate()
    {
        var set = Query();
        lock (Gate) _names = set;
    }
}
