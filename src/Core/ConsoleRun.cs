using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Dalvidex.Core;

/// <summary>Startet ein Konsolenprogramm verborgen und sammelt seine Ausgabezeilen.</summary>
public static class ConsoleRun
{
    /// <summary>
    /// Wartet höchstens <paramref name="timeoutMs"/> und beendet den Prozess danach.
    /// Code -1: nicht startbar oder abgebrochen. chkdsk und sfc schreiben unter
    /// Windows UTF-16. Ohne <paramref name="withErrors"/> wird die Fehlerausgabe
    /// gelesen, aber verworfen.
    /// </summary>
    public static ConsoleResult Run(string exe, string args, int timeoutMs, bool withErrors = true)
    {
        var lines = new List<string>();
        var name = Path.GetFileNameWithoutExtension(exe).ToLowerInvariant();
        Encoding? encoding = Platform.Win && name is "chkdsk" or "sfc" ? Encoding.Unicode : null;
        var info = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding,
        };
        try
        {
            using var p = new Process { StartInfo = info };
            DataReceivedEventHandler add = (_, e) =>
            {
                if (e.Data is null) return;
                var l = e.Data.Replace("\0", "").Trim();
                if (l.Length > 0) lock (lines) lines.Add(l);
            };
            p.OutputDataReceived += add;
            if (withErrors) p.ErrorDataReceived += add;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            if (!p.WaitForExit(timeoutMs))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                Log.Write($"ConsoleRun: {exe} nach {timeoutMs} ms abgebrochen");
                lock (lines) return new ConsoleResult(-1, true, lines.ToArray());
            }
            p.WaitForExit();
            lock (lines) return new ConsoleResult(p.ExitCode, false, lines.ToArray());
        }
        catch (Exception ex)
        {
            Log.Write($"ConsoleRun: {exe} nicht startbar – {ex.Message}");
            return new ConsoleResult(-1, false, new[] { ex.Message });
        }
    }
}
