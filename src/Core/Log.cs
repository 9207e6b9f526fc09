using System;
using System.IO;

namespace Dalvidex.Core;

/// <summary>Protokoll: eine Zeile mit Zeitstempel je Eintrag in <see cref="Paths.LogFile"/>.</summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Hängt eine Zeile an; mehrere Fäden dürfen gleichzeitig schreiben. Wirft nie.</summary>
    public static void Write(string text)
    {
        try
        {
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine;
            lock (Gate) File.AppendAllText(Paths.LogFile, line);
        }
        catch { }
    }
}
