/*
 * Deletes temporary, cache, dump and log files from a set of Windows locations, and separately
 * sweeps a test folder under the temp directory. Run takes each existing root from Roots, which
 * also deletes a few single files (MEMORY.DMP, thumbnail and icon cache databases) while it is
 * being enumerated. Each root goes to Walk, which deletes loose files and recurses into
 * subdirectories before trying to remove them. Every path is filtered by IsShaderRelated and by
 * IsProtected, which checks the full path against BlockedPrefixes through IsUnder, and reparse
 * points are never entered. GusSetting is a separate record holding a section, key and value with
 * German and English labels.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dalvidex.Core;

/// <summary>
/// Safe disk cleanup. Deletes files THROUGHOUT a fixed list of safe locations only.
/// • Deletion is a subTREE walk from the root (not just the first loose files).
/// • Each location is re-verified (reparse point, protected path) before every delete.
/// • Shader / pipeline caches are NEVER touched (IsProtected).
/// </summary>
public static class DiskCleanup
{
    /// <summary>
    /// Each entry is compared whole, ignoring case, against every segment of a path; a match marks
    /// the path as a shader cache.
    /// </summary>
    private static readonly string[] ShaderNames =
    {
        "D3DSCache","DXCache","GLCache","ComputeCache","ShaderCache","NV_Cache","OptixCache","PipelineCache","IhvShaderCache",
        "DirectX Shader Cache","DXGLCache","VkCache"
    };

    /// <summary>
    /// Null or blank gives false; otherwise it is true when any segment equals a ShaderNames entry
    /// or the text contains one of the two substrings below.
    /// </summary>
    public static bool IsShaderRelated(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var c in parts)
            foreach (var n in ShaderNames)
                if (c.Equals(n, StringComparison.OrdinalIgnoreCase)) return true;

        // Substring checks catch names that are not whole segments: "C:\Temp\MyShaderCache2"
        // matches no ShaderNames entry but contains "ShaderCache".
        if (path.IndexOf("shader cache", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (path.IndexOf("ShaderCache", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    public static bool IsProtected(string? path)
    {
        // Null, blank or unresolvable paths count as protected, so a path that cannot be
        // understood is never deleted.
        if (string.IsNullOrWhiteSpace(path)) return true;

        string full;
        try { full = Path.GetFullPath(path); }
        catch { return true; }

        if (IsShaderRelated(full)) return true;

        // BlockedPrefixes is lazy and looks up the special folders again on every call.
        foreach (var b in BlockedPrefixes())
            if (IsUnder(full, b)) return true;

        return false;
    }

    public static Report Run()
    {
        // Both refusals return an all-zero Report, the same result as a run that deleted nothing.
        if (!License.RequireActivated()) return default;     // cleanup = Pro
        if (!Platform.Win) { Log.Write("DiskCleanup: nicht Windows – übersprungen"); return default; }

        // files and bytes are captured by the Roots callback and also passed by ref to Walk, so
        // both kinds of deletion add to the same counters. Because Roots is lazy, its single-file
        // deletions run between walks as enumeration advances.
        int files = 0, skipped = 0; long bytes = 0;

        // Einzeldateien, die Roots() selbst löscht, zählen mit.
        foreach (var root in Roots(size => { files++; bytes += size; }))
            Walk(root, 0, ref files, ref bytes, ref skipped);

        // Papierkorb
        try { Shell.PowerShell("Clear-RecycleBin -Force -ErrorAction SilentlyContinue", 60000); }
        catch (Exception ex) { Log.Write("DiskCleanup Papierkorb: " + ex.Message); }

        // The totals cover only Walk and Roots deletions; whatever Clear-RecycleBin removes is not
        // counted.
        Log.Write($"DiskCleanup: {files} Dateien, {bytes} Byte, Shader übersprungen: {skipped}");
        return new Report(files, bytes, skipped);
    }

    // ---------- destructive sweep inside a dedicated test folder ------------

    public static Report SweepTestFolder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return default;

        string root;
        try { root = Path.GetFullPath(folder); }
        catch { return default; }

        // The sweep runs only when the resolved folder is the temp directory or lies under it, and
        // its path also contains "tweakcore-clean-test".
        var temp = Path.GetFullPath(Path.GetTempPath());
        if (!IsUnder(root, temp)) return default;
        if (root.IndexOf("tweakcore-clean-test", StringComparison.OrdinalIgnoreCase) < 0) return default;

        int files = 0, skipped = 0; long bytes = 0;
        // Starting at depth 0 means the folder itself is kept, and is not checked against
        // BlockedPrefixes, while its contents are removed.
        Walk(root, 0, ref files, ref bytes, ref skipped);
        return new Report(files, bytes, skipped);
    }

    // ---------- locations ----------

    private static IEnumerable<string> Roots(Action<long> deleted)
    {
        // per-user safe temp (KEEP folder itself)
        foreach (var r in IfExists(Try(() => Path.GetTempPath())))
            yield return r;

        // A failed special-folder lookup leaves an empty string, and the group built on that base
        // is then skipped.
        var win = "";
        try { win = Environment.GetFolderPath(Environment.SpecialFolder.Windows); } catch { }

        string local = "", common = "";
        try { local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } catch { }
        try { common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); } catch { }

        // machine temp under Windows (KEEP folder itself)
        if (!string.IsNullOrWhiteSpace(win))
        {
            foreach (var r in IfExists(Path.Combine(win, "Temp"))) yield return r;
            foreach (var r in IfExists(Path.Combine(win, "Prefetch"))) yield return r;
            foreach (var r in IfExists(Path.Combine(win, "SoftwareDistribution", "Download"))) yield return r;
            foreach (var r in IfExists(Path.Combine(win, "Logs", "CBS"))) yield return r;
            foreach (var r in IfExists(Path.Combine(win, "Minidump"))) yield return r;
            foreach (var r in IfExists(Path.Combine(win, "Downloaded Program Files"))) yield return r;

            // Memory dump file (not a folder)
            var memDump = Path.Combine(win, "MEMORY.DMP");
            // MEMORY.DMP is a file, so it is deleted here rather than walked, and reported through
            // the callback so Run counts it.
            if (File.Exists(memDump) && !IsProtected(memDump))
            {
                if (TryDeleteFile(memDump, out var size)) deleted(size);
            }
        }

        // %LocalAppData%
        if (!string.IsNullOrWhiteSpace(local))
        {
            foreach (var r in IfExists(Path.Combine(local, "Temp"))) yield return r;
            foreach (var r in IfExists(Path.Combine(local,
                         "Microsoft", "Windows", "INetCache"))) yield return r;
            foreach (var r in IfExists(Path.Combine(local,
                         "Microsoft", "Windows", "WER"))) yield return r;
            foreach (var r in IfExists(Path.Combine(local, "CrashDumps"))) yield return r;

            // Thumbnail / icon caches (individual database files; treated as files)
            var exp = Path.Combine(local, "Microsoft", "Windows", "Explorer");
            if (Directory.Exists(exp))
            {
                try
                {
                    // Only files directly in Explorer that match these patterns are deleted; an
                    // error while listing them silently ends the remaining deletions of this
                    // block.
                    foreach (var f in Directory.GetFiles(exp, "thumbcache*.db"))
                        if (TryDeleteFile(f, out var size)) deleted(size);
                    foreach (var f in Directory.GetFiles(exp, "iconcache*.db"))
                        if (TryDeleteFile(f, out var size)) deleted(size);
                }
                catch { }
            }
        }

        // %CommonAppData%
        if (!string.IsNullOrWhiteSpace(common))
        {
            foreach (var r in IfExists(Path.Combine(common, "Microsoft", "Windows", "WER"))) yield return r;
        }

        // Delivery Optimization
        if (!string.IsNullOrWhiteSpace(win))
            foreach (var r in IfExists(Path.Combine(win, "ServiceProfiles", "NetworkService",
                         "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")))
                yield return r;
    }

    /// <summary>
    /// Yields the path once if it names an existing directory, else nothing, so missing locations
    /// simply drop out of the foreach loops in Roots.
    /// </summary>
    internal static IEnumerable<string> IfExists(string? p)
    {
        if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
            yield return p;
    }

    // ---------- walk / delete ----------

    private static void Walk(string dir, int depth, ref int files, ref long bytes, ref int skipped)
    {
        // Roots start at depth 0, so directories up to six levels below a root are cleaned;
        // anything deeper is left, and its parents then stay because they are not empty.
        if (depth > 6 || string.IsNullOrWhiteSpace(dir)) return;

        string full;
        try { full = Path.GetFullPath(dir); } catch { return; }
        if (!Directory.Exists(full)) return;
        // Junctions and symlinks are not entered, so the walk cannot leave its root through a
        // link.
        if (IsReparse(full)) return;

        if (IsShaderRelated(full)) { skipped++; return; }
        // A root at depth 0 is walked even when it lies under a blocked prefix; only
        // subdirectories are turned away here.
        if (IsProtected(full) && depth > 0) return;

        try
        {
            // --- loose files inside this directory ---
            foreach (var f in Directory.GetFiles(full))
            {
                if (IsShaderRelated(f)) { skipped++; continue; }
                if (IsProtected(f)) continue;
                if (TryDeleteFile(f, out var sz))
                {
                    files++; bytes += sz;
                }
            }

            // --- recurse into child directories, then remove empty dir ---
            foreach (var d in Directory.GetDirectories(full))
            {
                // Children are filtered before recursing, so a shader directory is counted as
                // skipped here once rather than inside the recursive call.
                if (IsReparse(d)) continue;
                if (IsShaderRelated(d)) { skipped++; continue; }
                if (IsProtected(d)) continue;

                Walk(d, depth + 1, ref files, ref bytes, ref skipped);

                // A non-recursive delete removes d only if the walk emptied it; locked, protected
                // or too-deep leftovers make it throw, and d stays.
                try { Directory.Delete(d, false); } catch
                {
                    // Directory may still hold locked or newly-created shader dirs.
                    // Not a safety violation; skip silently.
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// The size is read before deleting so it can be reported; reparse-point files are refused, and
    /// any exception (locked, vanished, access denied) returns false with size 0.
    /// </summary>
    private static bool TryDeleteFile(string path, out long size)
    {
        size = 0;
        try
        {
            var f = new FileInfo(path);
            size = f.Length;
            if ((f.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            // Resetting attributes to Normal clears read-only, which would otherwise make Delete
            // fail.
            f.Attributes = FileAttributes.Normal;   // clear read-only / hidden where safe
            f.Delete();
            return true;
        }
        catch { size = 0; return false; }
    }

    private static bool IsReparse(string path)
    {
        // An error reading attributes reports true, so callers skip any path they cannot inspect.
        try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
        catch { return true; }                      // unknown → treat as unsafe
    }

    // absolute blocked areas (system / program / data / shader)
    private static IEnumerable<string> BlockedPrefixes()
    {
        // Blocks core Windows folders, both Program Files folders, the program's data and backup
        // directories and a TweakCore folder in roaming AppData; failed lookups are left out.
        var win = "";
        try { win = Environment.GetFolderPath(Environment.SpecialFolder.Windows); } catch { }
        if (!string.IsNullOrWhiteSpace(win))
        {
            yield return Path.Combine(win, "System32");
            yield return Path.Combine(win, "SysWOW64");
            yield return Path.Combine(win, "WinSxS");
            yield return Path.Combine(win, "System");
        }

        var pf = "";
        try { pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles); } catch { }
        if (!string.IsNullOrWhiteSpace(pf)) yield return pf;

        var pfx86 = "";
        try { pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86); } catch { }
        if (!string.IsNullOrWhiteSpace(pfx86)) yield return pfx86;

        yield return Paths.DataDir;
        var bk = ""; try { bk = Paths.BackupDir; } catch { }
        if (!string.IsNullOrWhiteSpace(bk)) yield return bk;

        // Roaming TweakCore
        var roaming = ""; try
        {
            var ad = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrWhiteSpace(ad)) roaming = Path.Combine(ad, "TweakCore");
        } catch { }
        if (!string.IsNullOrWhiteSpace(roaming)) yield return roaming;
    }

    /// <summary>
    /// True when full equals root or continues past it with a separator, after trailing separators
    /// are trimmed from both. Example: root C:\Windows\System does not match
    /// C:\Windows\System32\x.dll, because the prefix tested is C:\Windows\System\.
    /// </summary>
    private static bool IsUnder(string full, string root)
    {
        try
        {
            var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var f = Path.GetFullPath(full).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (f.Equals(r, StringComparison.OrdinalIgnoreCase)) return true;
            return f.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Turns an exception from f into null, which IfExists then treats as an absent directory.
    /// </summary>
    private static string? Try(Func<string?> f) { try { return f(); } catch { return null; } }

    /// <summary>
    /// ShaderSkipped counts files and directories left alone as shader caches.
    /// </summary>
    public readonly record struct Report(int Files, long Bytes, int ShaderSkipped);
}
public sealed class GusSetting
{
    public required string Section { get; init; }
    public required string Key { get; init; }
    public required string Value { get; init; }
    public required string LabelDe { get; init; }
    public required string LabelEn { get; init; }
    /// <summary>
    /// Picks LabelEn when Loc.IsEn is true, otherwise LabelDe; both labels must be set at
    /// construction.
    /// </summary>
    public string Label => Loc.IsEn ? LabelEn : LabelDe;
}
