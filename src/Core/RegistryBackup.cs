/*
 * Exports a fixed list of registry branches one by one with reg.exe into a per-call temp folder,
 * then merges the parts into one timestamped UTF-16 .reg file in the backup folder with a single
 * header. Import plays such a file back with reg.exe, but only after checking its location, name,
 * size and first line. Both methods return early when activation is missing, and export also
 * requires Windows. The temp folder is removed in every case, and the order of Keys sets both the
 * part file names and the order of sections in the merged file.
 */
using System.Runtime.InteropServices;

namespace Dalvidex.Core;

/// <summary>
/// Registry-Sicherung. Statt eines einzigen `reg export HKLM` (Minuten,
/// interaktiver Dialog) werden die von den Optimierungen
/// betroffenen Zweige gezielt exportiert – schnell, still und per Import
/// wiederherstellbar.
/// </summary>
public static class RegistryBackup
{
    /// <summary>Exportiert alle betroffenen Zweige nach BackupDir und
    /// fügt sie zu einer Datei zusammen.</summary>
    public static (bool ok, string file, int groups) ExportAll()
    {
        // The target name is built before any check, so every return, failures included, reports
        // the same path; ExportAll only writes to it once at least one part exists.
        var file = Path.Combine(Paths.BackupDir, $"registry-{DateTime.Now:yyyyMMdd-HHmmss}.reg");
        // Eine Registry-Sicherung ist Teil der Pro-Funktion.
        if (!License.RequireActivated()) return (false, file, 0);
        if (!Platform.Win) return (false, file, 0);

        // A fresh GUID folder per call keeps the part files of two concurrent exports apart.
        var tmp = Path.Combine(Path.GetTempPath(),
                               "tweakcore-reg-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(tmp);
            var parts = new List<string>();
            for (int i = 0; i < Keys.Length; i++)
            {
                // The index is formatted with two digits, so the 31 keys give 00.reg to 30.reg in
                // Keys order.
                var part = Path.Combine(tmp, $"{i:D2}.reg");
                // The /y switch overwrites without prompting, and each branch gets at most 60
                // seconds; reg.exe output is discarded.
                var (code, _) = Shell.Run("reg.exe",
                    $"export \"{Keys[i]}\" \"{part}\" /y", 60000);
                // A branch that is missing on this machine, or that yields an empty file, is
                // skipped instead of aborting, so the returned group count can be lower than
                // Keys.Length.
                if (code == 0 && File.Exists(part) && new FileInfo(part).Length > 0)
                    parts.Add(part);
            }
            // When no branch exported, no output file is created at all.
            if (parts.Count == 0) return (false, file, 0);

            // Zusammenfügen: Kopfzeile einmal, die Kopfzeile jeder
            // Teildatei dafür entfernen.
            using var outp = new StreamWriter(file, false, System.Text.Encoding.Unicode);
            // The merged file gets exactly one header plus a blank line, written in Unicode
            // encoding.
            outp.WriteLine("Windows Registry Editor Version 5.00");
            outp.WriteLine();
            foreach (var p in parts)
            {
                bool headerDone = false;
                foreach (var line in File.ReadAllLines(p))
                {
                    // Every line up to and including the first one starting with the header text
                    // is dropped, so a part without such a line contributes nothing.
                    if (!headerDone)
                    {
                        if (line.StartsWith("Windows Registry Editor", StringComparison.Ordinal))
                            headerDone = true;
                        continue;
                    }
                    // Blank lines inside a part are dropped, and the single blank line written
                    // after each part separates the sections.
                    if (line.Length > 0) outp.WriteLine(line);
                }
                outp.WriteLine();
            }
            // The count is the number of parts that were actually merged.
            return (true, file, parts.Count);
        }
        catch (Exception e)
        {
            Log.Write("RegistryBackup.ExportAll: " + e.Message);
            return (false, file, 0);
        }
        finally
        {
            // This runs even after the early return at zero parts, and a failed delete is ignored
            // so it cannot replace the result.
            try { Directory.Delete(tmp, true); } catch { }
        }
    }

    /// <summary>Spielt eine Registry-Datei per reg.exe zurück („Undo“).</summary>
    public static (bool ok, string message) Import(string path)
    {
        // Auch der Rückweg ist Teil der Pro-Funktion (Sicherung aufs Windows
        // zurückspielen).
        if (!License.RequireActivated()) return (false, Loc.T("licReject"));
        try
        {
            // Sicherheitsnetz: reg.exe spielt mit den Rechten des
            // Nutzers in HKLM/HKCU – darum nur Dateien aus dem
            // Dalvidex-Sicherungsordner zulassen und vorher prüfen,
            // dass es eine Registry-Datei ist.
            var full = Path.GetFullPath(path);
            // Both paths are normalized with GetFullPath, so relative input and ".." segments are
            // resolved before the case-insensitive prefix comparison.
            var backupRoot = Path.GetFullPath(Paths.BackupDir);
            if (!full.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase))
                return (false, Loc.T("regNotFolder"));
            var name = Path.GetFileName(full);
            // The name must follow the registry-*.reg pattern that ExportAll writes.
            if (!name.StartsWith("registry-", StringComparison.OrdinalIgnoreCase) ||
                !name.EndsWith(".reg", StringComparison.OrdinalIgnoreCase))
                return (false, Loc.T("regNotReg"));
            if (!File.Exists(full)) return (false, Loc.T("regMissing"));
            // The cap is 64 MiB, which is 67,108,864 bytes.
            if (new FileInfo(full).Length > 64L * 1024 * 1024)
                return (false, Loc.T("regHuge"));
            // ReadLines only reads what is needed for the first line, and an empty file yields "",
            // which then fails the header check.
            var firstLine = File.ReadLines(full).FirstOrDefault() ?? "";
            if (!firstLine.StartsWith("Windows Registry Editor", StringComparison.Ordinal))
                return (false, Loc.T("regBad"));

            // The import may run for up to two minutes, and the full path is quoted so that spaces
            // survive.
            var (code, output) = Shell.Run("reg.exe", $"import \"{full}\"", 120000);
            Log.Write($"Registry-Import {name}: {code} {output}");
            // Only exit code 0 counts as a successful import.
            return code == 0 ? (true, Loc.T("regImported"))
                             : (false, Loc.T("importFail"));
        }
        catch (Exception e)
        {
            Log.Write("RegistryBackup.Import: " + e.Message);
            return (false, Loc.T("regImpossible"));
        }
    }

    /// <summary>Die von Optimierungen berührten Zweige statt dem
    /// gesamten HKLM.</summary>
    public static readonly string[] Keys =
    {
        @"HKCU\Control Panel\Desktop\WindowMetrics",
        @"HKCU\Control Panel\Mouse",
        @"HKCU\System\GameConfigStore",
        @"HKCU\Software\Microsoft\GameBar",
        @"HKCU\Software\Microsoft\InputPersonalization",
        @"HKCU\Software\Microsoft\Siuf\Rules",
        @"HKCU\Software\Microsoft\Speech_OneCore\Settings\OnlineSpeechPrivacy",
        @"HKCU\Software\Microsoft\DirectX\UserGpuPreferences",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\GameDVR",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
        @"HKCU\Software\Policies\Microsoft\Windows\CloudContent",
        @"HKCU\Software\Policies\Microsoft\Windows\Explorer",
        @"HKCU\Software\Policies\Microsoft\Windows\WindowsCopilot",
        @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer",
        @"HKLM\SOFTWARE\Microsoft\Windows\Dwm",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\GameDVR",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors",
        @"HKLM\SOFTWARE\Policies\Microsoft\Windows\System",
        @"HKLM\SYSTEM\CurrentControlSet\Control\GraphicsDrivers",
        @"HKLM\SYSTEM\CurrentControlSet\Control\Power",
        @"HKLM\SYSTEM\CurrentControlSet\Control\PriorityControl",
        @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters",
        @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management",
        @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Power",
        @"HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters",
    };
}
