/*
 * Applies a fixed table of graphics keys to the game's GameUserSettings.ini, using values taken
 * from a master ini. Catalog keeps only the table entries whose section and key exist in the
 * master, and caches that list under Gate. The user's chosen keys live in a plain text file that
 * LoadSelection filters against the catalog. Apply either restores the ini from its .bak copy or
 * runs WriteSelected, which backs the file up, removes old marker lines, sets each chosen key in
 * its section, checks the result, then writes a temp file and moves it over the target.
 * LooksSelectedApplied reports whether every chosen key=value line is already present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalvidex.Core;

/// <summary>
/// Grafik-Einstellungen → GameUserSettings.ini (key=value).
/// Master aus eingebetteter Resource (einmalig geladen).
/// </summary>
public static class FortniteGus
{
    /// <summary>
    /// WriteSelected removes every line starting with this marker and then inserts one new marker
    /// line at the top, so repeated applies leave a single marker line.
    /// </summary>
    internal const string Marker = "; TweakCore";
    /// <summary>
    /// Lines with this older marker are removed on each write as well, but no new line with it is
    /// ever written.
    /// </summary>
    internal const string LegacyMarker = "; Dalvidex";

    /// <summary>
    /// Opened through Avalonia's AssetLoader in LoadMasterText. If that fails, a copy under the
    /// application's base directory is tried instead.
    /// </summary>
    private const string MasterUri = "avares://TweakCore/Assets/fortnite/GameUserSettings.ini";

    /// <summary>
    /// Catalog builds the cache inside this lock. LoadMasterText is only called from there, so both
    /// cached fields are filled by one thread at a time.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Section | Key | LabelDe | LabelEn.</summary>
    private static readonly (string Section, string Key, string De, string En)[] Spec =
    {
        ("/Script/FortniteGame.FortGameUserSettings", "bUseVSync", "VSync", "VSync"),
        ("/Script/FortniteGame.FortGameUserSettings", "bUseDynamicResolution", "Dynamische Auflösung", "Dynamic resolution"),
        ("/Script/FortniteGame.FortGameUserSettings", "FullscreenMode", "Vollbildmodus", "Fullscreen mode"),
        ("/Script/FortniteGame.FortGameUserSettings", "LastConfirmedFullscreenMode", "Letzter Vollbildmodus", "Last fullscreen mode"),
        ("/Script/FortniteGame.FortGameUserSettings", "PreferredFullscreenMode", "Bevorzugter Vollbildmodus", "Preferred fullscreen mode"),
        ("/Script/FortniteGame.FortGameUserSettings", "FrameRateLimit", "FPS-Limit", "Frame rate limit"),
        ("/Script/FortniteGame.FortGameUserSettings", "FrontendFrameRateLimit", "Lobby-FPS-Limit", "Frontend frame rate limit"),
        ("/Script/FortniteGame.FortGameUserSettings", "b120FpsMode", "120-FPS-Modus", "120 FPS mode"),
        ("/Script/FortniteGame.FortGameUserSettings", "bMotionBlur", "Bewegungsunschärfe", "Motion blur"),
        ("/Script/FortniteGame.FortGameUserSettings", "bShowGrass", "Gras", "Grass"),
        ("/Script/FortniteGame.FortGameUserSettings", "bShowFPS", "FPS-Anzeige", "Show FPS"),
        ("/Script/FortniteGame.FortGameUserSettings", "bRayTracing", "Raytracing", "Ray tracing"),
        ("/Script/FortniteGame.FortGameUserSettings", "bUseNanite", "Nanite", "Nanite"),
        ("/Script/FortniteGame.FortGameUserSettings", "bDisableMouseAcceleration", "Mausbeschleunigung aus", "Mouse acceleration off"),
        ("/Script/FortniteGame.FortGameUserSettings", "LowInputLatencyModeIsEnabled", "Niedrige Eingabelatenz", "Low input latency"),
        ("/Script/FortniteGame.FortGameUserSettings", "bIsEnergySavingEnabledIdle", "Energiesparen im Idle", "Energy saving while idle"),
        ("/Script/FortniteGame.FortGameUserSettings", "bIsEnergySavingEnabledFocusLoss", "Energiesparen ohne Fokus", "Energy saving on focus loss"),
        ("/Script/FortniteGame.FortGameUserSettings", "EnergySavingLevelFocusLoss", "Energiesparstufe ohne Fokus", "Focus-loss energy level"),
        ("/Script/FortniteGame.FortGameUserSettings", "DesiredGlobalIlluminationQuality", "GI-Qualität", "GI quality"),
        ("/Script/FortniteGame.FortGameUserSettings", "DesiredReflectionQuality", "Reflexionsqualität", "Reflection quality"),
        ("/Script/FortniteGame.FortGameUserSettings", "DLSSQuality", "DLSS", "DLSS"),
        ("/Script/FortniteGame.FortGameUserSettings", "bEnableDLSSFrameGeneration", "DLSS Frame Generation", "DLSS frame generation"),
        ("/Script/FortniteGame.FortGameUserSettings", "FortAntiAliasingMethod", "Anti-Aliasing", "Anti-aliasing"),
        ("/Script/FortniteGame.FortGameUserSettings", "TemporalSuperResolutionQuality", "TSR", "TSR"),
        ("/Script/FortniteGame.FortGameUserSettings", "PreNaniteGlobalIlluminationQuality", "GI vor Nanite", "Pre-Nanite GI"),
        ("/Script/FortniteGame.FortGameUserSettings", "PreNaniteReflectionQuality", "Reflexion vor Nanite", "Pre-Nanite reflections"),
        ("/Script/FortniteGame.FortGameUserSettings", "LatencyTweak2", "Latency-Tweak", "Latency tweak"),
        ("/Script/FortniteGame.FortGameUserSettings", "NeverUpscaledResolutionQuality", "Render-Skala (ohne Upscale)", "Never-upscaled resolution"),
        ("/Script/FortniteGame.FortGameUserSettings", "PotentiallyUpscaledResolutionQuality", "Render-Skala (Upscale)", "Potentially upscaled resolution"),
        ("/Script/FortniteGame.FortGameUserSettings", "XeSSQuality", "XeSS", "XeSS"),
        ("/Script/FortniteGame.FortGameUserSettings", "ArmASRQuality", "Arm ASR", "Arm ASR"),
        ("/Script/FortniteGame.FortGameUserSettings", "QualcommGSRQuality", "Qualcomm GSR", "Qualcomm GSR"),
        ("/Script/FortniteGame.FortGameUserSettings", "bArmASREnabled", "Arm ASR an", "Arm ASR on"),
        ("/Script/FortniteGame.FortGameUserSettings", "bAllowUIParallax", "UI-Parallaxe", "UI parallax"),
        ("/Script/FortniteGame.FortGameUserSettings", "bUseGPUCrashDebugging", "GPU-Crash-Debug", "GPU crash debugging"),
        ("/Script/FortniteGame.FortGameUserSettings", "bStopRenderingInBackground", "Kein Render im Hintergrund", "Stop rendering in background"),
        ("/Script/FortniteGame.FortGameUserSettings", "DisplayGamma", "Gamma", "Gamma"),
        ("/Script/FortniteGame.FortGameUserSettings", "UserInterfaceContrast", "UI-Kontrast", "UI contrast"),
        ("D3DRHIPreference", "PreferredRHI", "RHI (DirectX)", "Preferred RHI"),
        ("RayTracing", "r.RayTracing.EnableInGame", "Raytracing im Spiel", "Ray tracing in-game"),
        ("ScalabilityGroups", "sg.ResolutionQuality", "3D-Auflösung", "3D resolution"),
        ("ScalabilityGroups", "sg.ViewDistanceQuality", "Sichtweite", "View distance"),
        ("ScalabilityGroups", "sg.AntiAliasingQuality", "Anti-Aliasing-Stufe", "Anti-aliasing quality"),
        ("ScalabilityGroups", "sg.ShadowQuality", "Schatten", "Shadows"),
        ("ScalabilityGroups", "sg.GlobalIlluminationQuality", "Global Illumination", "Global illumination"),
        ("ScalabilityGroups", "sg.ReflectionQuality", "Reflexionen", "Reflections"),
        ("ScalabilityGroups", "sg.PostProcessQuality", "Nachbearbeitung", "Post-process"),
        ("ScalabilityGroups", "sg.TextureQuality", "Texturen", "Textures"),
        ("ScalabilityGroups", "sg.EffectsQuality", "Effekte", "Effects"),
        ("ScalabilityGroups", "sg.FoliageQuality", "Laub", "Foliage"),
        ("ScalabilityGroups", "sg.ShadingQuality", "Shading", "Shading"),
        ("ScalabilityGroups", "sg.LandscapeQuality", "Landschaft", "Landscape"),
    };

    /// <summary>
    /// Set once by Catalog and never cleared in this class, so the master is parsed at most once
    /// per process.
    /// </summary>
    private static IReadOnlyList<GusSetting>? _catalog;
    private static string? _masterText;

    public static string SelectionFile => Path.Combine(Paths.DataDir, "gus-selection.txt");

    public static bool GameIsRunning()
        => FortniteConfig.GameIsRunning();

    /// <summary>Launcher + Spiel beenden.</summary>
    public static bool TryStopGame()
    {
        // Outside Windows no process is touched and the result is true.
        if (!Platform.Win) return true;
        try
        {
            // Each game process tree is killed and then given up to 8000 ms to exit. A failure on
            // one process is logged and the loop goes on with the next.
            foreach (var p in Process.GetProcessesByName("FortniteClient-Win64-Shipping"))
            {
                try { p.Kill(entireProcessTree: true); }
                catch (Exception ex) { Log.Write("Fortnite stop: " + ex.Message); }
                try { p.WaitForExit(8000); } catch { }
                p.Dispose();
            }
            foreach (var p in Process.GetProcessesByName("FortniteLauncher"))
            {
                try { p.Kill(entireProcessTree: true); }
                catch (Exception ex) { Log.Write("Fortnite stop: " + ex.Message); }
                try { p.WaitForExit(8000); } catch { }
                p.Dispose();
            }
        }
        catch (Exception ex) { Log.Write("Fortnite stop: " + ex.Message); }
        // The result comes from checking again whether the game is running, not from whether the
        // kills succeeded.
        return !GameIsRunning();
    }

    /// <summary>Alle Spec-Keys, die im Master vorkommen.</summary>
    public static IReadOnlyList<GusSetting> Catalog()
    {
        lock (Gate)
        {
            if (_catalog is not null) return _catalog;
            var masterMap = ParseMaster(LoadMasterText());
            var list = new List<GusSetting>();
            foreach (var s in Spec)
            {
                // The lookup key is section, a NUL character, then key, which is the same form
                // ParseMaster builds, and it is compared case-insensitively. Table entries missing
                // from the master are skipped, so the catalog can be shorter than Spec.
                if (!masterMap.TryGetValue(s.Section + "\0" + s.Key, out var val)) continue;
                list.Add(new GusSetting
                {
                    Section = s.Section,
                    Key = s.Key,
                    Value = val,
                    LabelDe = s.De,
                    LabelEn = s.En,
                });
            }
            _catalog = list;
            return _catalog;
        }
    }

    /// <summary>
    /// Ausgewählte Keys. Keine Datei oder Lesefehler → alle Keys.
    /// </summary>
    public static HashSet<string> LoadSelection()
    {
        var all = Catalog().Select(s => s.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A missing file means every key is selected. An existing but empty file gives an
            // empty set, and WriteSelected then throws.
            if (!File.Exists(SelectionFile)) return all;
            var sel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ln in File.ReadAllLines(SelectionFile))
            {
                var t = ln.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                // Names not found in the catalog are dropped, so outdated or misspelled lines are
                // ignored when the file is read.
                if (all.Contains(t)) sel.Add(t);
            }
            return sel;
        }
        catch (Exception ex)
        {
            Log.Write("GUS selection read: " + ex.Message);
            return all;
        }
    }

    public static void SaveSelection(IEnumerable<string> keys)
    {
        var ok = Catalog().Select(s => s.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only catalog keys are kept, and case-insensitive duplicates are removed with the first
        // spelling kept. An empty input writes an empty file, which later reads as "nothing
        // selected", not "all".
        var picked = keys.Where(ok.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        Directory.CreateDirectory(Paths.DataDir);
        File.WriteAllLines(SelectionFile, picked);
        Log.Write("GUS selection saved: " + picked.Length + " keys");
    }

    public static bool LooksSelectedApplied()
    {
        var path = FortniteLocation.ConfigFile();
        if (path is null || !File.Exists(path)) return false;
        try
        {
            // Each line is trimmed and matched whole and case-insensitively. Spaces inside a line
            // still count, and the section is not checked, so a matching line in any section is
            // accepted.
            var lines = FortniteConfig.ReadIni(path).Text.Split('\n')
                .Select(l => l.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var sel = LoadSelection();
            // With nothing selected, the settings are never reported as applied.
            if (sel.Count == 0) return false;
            foreach (var s in Catalog())
            {
                if (!sel.Contains(s.Key)) continue;
                // One selected key whose exact key=value line is missing is enough to return
                // false.
                if (!lines.Contains(s.Key + "=" + s.Value)) return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("GUS detect: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Checks run in this order: platform, then config path, then running game. The running-game
    /// check applies only when enabling, so Revert may run while the game is open.
    /// </summary>
    public static void Apply(bool enable)
    {
        if (!Platform.Win)
        {
            Log.Write("GUS: nicht Windows – keine Datei geschrieben.");
            throw new InvalidOperationException("Nicht Windows.");
        }
        var path = FortniteLocation.ConfigFile();
        if (path is null)
        {
            Log.Write("GUS: GameUserSettings.ini-Pfad unbekannt.");
            throw new InvalidOperationException("GameUserSettings.ini nicht gefunden.");
        }
        if (enable && GameIsRunning())
        {
            Log.Write("GUS: Fortnite läuft – Datei nicht geschrieben.");
            throw new InvalidOperationException("Fortnite läuft.");
        }
        if (!enable)
        {
            Revert(path);
            return;
        }
        WriteSelected(path);
    }

    private static void Revert(string path)
    {
        var bak = path + ".bak";
        try
        {
            // Read-only is cleared before the copy so it can overwrite the file, and cleared again
            // afterwards so the restored file is left writable.
            if (File.Exists(bak))
            {
                IoFiles.ClearReadOnly(path);
                File.Copy(bak, path, overwrite: true);
                IoFiles.ClearReadOnly(path);
                Log.Write("GUS: wiederhergestellt aus " + bak);
                return;
            }
        }
        catch (Exception ex) { Log.Write("GUS bak restore: " + ex.Message); }
        // Reached when there is no .bak or the restore threw. In both cases the work is handed to
        // FortniteConfig's own disable path.
        FortniteConfig.ApplyUnchecked(path, false);
    }

    private static void WriteSelected(string path)
    {
        var selected = LoadSelection();
        var writeList = Catalog().Where(s => selected.Contains(s.Key)).ToList();
        // An empty selection stops the write before any backup or file change is made.
        if (writeList.Count == 0)
        {
            Log.Write("GUS: keine Keys ausgewählt.");
            throw new InvalidOperationException("Keine Grafik-Keys ausgewählt.");
        }

        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // UTF-16 is used for a new file. For an existing file it is replaced by the encoding that
        // ReadIni reports, so the file keeps its encoding.
        Encoding encoding = Encoding.Unicode;

        string current;
        if (File.Exists(path))
        {
            var sz = new FileInfo(path).Length;
            // Files over 1 MiB (1,048,576 bytes) are refused before they are read.
            if (sz > 1_048_576) throw new InvalidOperationException("GameUserSettings.ini zu groß.");
            (current, encoding) = FortniteConfig.ReadIni(path);
        }
        else
        {
            // A missing file starts with the two section headers that the Spec table uses most.
            current = "[/Script/FortniteGame.FortGameUserSettings]\r\n" +
                      "[ScalabilityGroups]\r\n";
        }

        var bak = path + ".bak";
        // The .bak is created only when none exists yet, so it keeps the state from before the
        // first apply, and Revert returns to that state.
        if (File.Exists(path) && !File.Exists(bak))
            File.Copy(path, bak, overwrite: false);

        if (File.Exists(path))
        {
            // A timestamped copy is made on every apply. Overwriting lets two applies in the same
            // second replace each other's copy instead of throwing.
            var backupCopy = Path.Combine(Paths.BackupDir,
                $"GameUserSettings.{DateTime.Now:yyyyMMdd-HHmmss}.ini");
            File.Copy(path, backupCopy, overwrite: true);
        }

        // Line endings are normalised to LF before splitting, so the list holds no stray CR
        // characters. They are joined with CRLF again further down.
        var lines = new List<string>(current.Replace("\r\n", "\n").Split('\n'));
        lines.RemoveAll(l => l.StartsWith(Marker, StringComparison.Ordinal)
                             || l.StartsWith(LegacyMarker, StringComparison.Ordinal));

        foreach (var s in writeList)
            lines = FortniteConfig.SetSection(lines, s.Section, s.Key, s.Value);

        // Inserted after all keys are set, so the marker sits above the first section header.
        lines.Insert(0, Marker + " Grafik/Gameplay");

        var text = string.Join("\r\n", lines);

        // Each expected key=value must appear as a case-insensitive substring of the final text.
        // For example, bShowGrass=False passes if that text appears anywhere, whatever its
        // section.
        foreach (var s in writeList)
            if (text.IndexOf(s.Key + "=" + s.Value,
                    StringComparison.OrdinalIgnoreCase) < 0)
                throw new InvalidOperationException("GUS-Verify fehlgeschlagen: " + s.Key);

        // The text is written to this temp file first and then moved over the target, so the
        // target is never left half-written by WriteAllText.
        var tmp = path + ".tweakcore.tmp";
        try
        {
            // A temp file left from an earlier run is removed first, and any error while removing
            // it is ignored.
            if (File.Exists(tmp))
            {
                IoFiles.ClearReadOnly(tmp);
                File.Delete(tmp);
            }
        }
        catch { }

        // Cleared so the move can replace the target, and cleared again after the move for the new
        // file.
        IoFiles.ClearReadOnly(path);
        try
        {
            File.WriteAllText(tmp, text, encoding);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // Runs whether the move succeeded or not, so a failed write does not leave the temp
            // file behind.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
        IoFiles.ClearReadOnly(path);

        Log.Write($"GUS applied {writeList.Count} keys -> {path}");
    }

    private static string LoadMasterText()
    {
        // No lock here: this is only called from Catalog, which already holds Gate.
        if (_masterText is not null) return _masterText;
        try
        {
            using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(MasterUri));
            // UTF-8 is the default, but a byte order mark switches the decoder to the encoding it
            // names.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            _masterText = reader.ReadToEnd();
            return _masterText;
        }
        catch (Exception ex) { Log.Write("GUS master resource: " + ex.Message); }

        var fallback = Path.Combine(AppContext.BaseDirectory, "Assets", "fortnite", "GameUserSettings.ini");
        if (File.Exists(fallback))
        {
            _masterText = FortniteConfig.ReadIni(fallback).Text;
            return _masterText;
        }
        // With no resource and no file the master is empty. The catalog is then empty, and every
        // apply fails with "no keys selected".
        _masterText = "";
        return _masterText;
    }

    /// <summary>"[SEC]\0key" → Wert aus Master.</summary>
    private static Dictionary<string, string> ParseMaster(string text)
    {
        // Lines are trimmed. Blank lines and lines starting with ';' or '#' are skipped. Keys
        // found before any header get an empty section name.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sec = "";
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var ln = raw.Trim();
            if (ln.Length == 0 || ln[0] == ';' || ln[0] == '#') continue;
            // For example, "[ScalabilityGroups]" sets sec to "ScalabilityGroups" for the lines
            // that follow.
            if (ln[0] == '[' && ln[^1] == ']') { sec = ln[1..^1]; continue; }
            var eq = ln.IndexOf('=');
            // Lines with no '=' or a leading '=' are skipped, since they have no key.
            if (eq <= 0) continue;
            var key = ln[..eq];
            var val = ln[(eq + 1)..];
            // Nothing is trimmed around '=', so "a = b" gives key "a " and value " b". For a
            // repeated key, the last value wins.
            dict[sec + "\0" + key] = val;
        }
        return dict;
    }
}
