using System;
using System.Text;

namespace Dalvidex.Core;

/// <summary>Verborgene Aufrufe von PowerShell, sc.exe und anderen Programmen.</summary>
public static class Shell
{
    /// <summary>Programm starten, höchstens <paramref name="timeoutMs"/> warten; liefert
    /// Rückgabecode und Standardausgabe (ohne Fehlerausgabe, etwa die CLIXML-Fortschrittsmeldungen
    /// von PowerShell). Nicht startbar oder abgebrochen: Code -1.</summary>
    public static (int Code, string Output) Run(string exe, string args, int timeoutMs = 30000)
    {
        var r = ConsoleRun.Run(exe, args, timeoutMs, withErrors: false);
        return (r.TimedOut ? -1 : r.Code, string.Join(Environment.NewLine, r.Lines));
    }

    /// <summary>PowerShell-Skript, als -EncodedCommand übergeben (keine Anführungsprobleme).</summary>
    public static (int Code, string Output) PowerShell(string script, int timeoutMs = 30000)
        => Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
               + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), timeoutMs);

    /// <summary>Dienststeuerung über sc.exe.</summary>
    public static (int Code, string Output) Sc(string args) => Run("sc.exe", args, 30000);

    /// <summary>Wert als PowerShell-Zeichenkette in einfachen Anführungszeichen.</summary>
    public static string PsQuote(string value) => "'" + (value ?? "").Replace("'", "''") + "'";
}
