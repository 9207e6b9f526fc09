using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Dalvidex.Core;

/// <summary>
/// Ursprünglicher StartType je Dienst, gespeichert in der Dienst-Datei als `name=start` je Zeile.
/// </summary>
public static class ServiceState
{
    static readonly object Gate = new();
    static Dictionary<string, int>? _cache;

    static Dictionary<string, int> Load()
    {
        lock (Gate)
        {
            return _cache ?? LoadLocked();
        }
    }

    /// <summary>Nur unter Gate aufrufen.</summary>
    static Dictionary<string, int> LoadLocked()
    {
        _cache = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        try
        {
            string f = Paths.ServiceFile;
            if (!File.Exists(f)) return _cache;

            foreach (string raw in File.ReadAllLines(f))
            {
                string l = raw.Trim();
                if (l.Length == 0) continue;

                // Format `name=start`; Altformat `{"name":start, ...}` wird toleriert. Namen werden geprueft.
                int eq = l.IndexOf('=');
                if (eq > 0 && !l.StartsWith("{"))
                {
                    string nm = l.Substring(0, eq).Trim().Trim('"');
                    if (Platform.ServiceNameValid(nm) && int.TryParse(l[(eq + 1)..].Trim(), out int v0)) _cache[nm] = v0;
                    continue;
                }

                foreach (string token in l.Trim('{', '}', ' ').Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = token.IndexOf(':');
                    if (colon <= 0) continue;
                    string tk = token.Substring(0, colon).Trim().Trim('"');
                    if (Platform.ServiceNameValid(tk) && int.TryParse(token[(colon + 1)..].Trim(), out int v)) _cache[tk] = v;
                }
            }
        }
        catch (Exception ex)
        {
            // Ein Lesefehler ist keine leere Datei: nichts merken, der nächste Zugriff liest neu.
            Log.Write("ServiceState laden: " + ex.Message);
            _cache = null;
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
        return _cache;
    }

    public static int? Get(string name) { lock (Gate) { return (_cache ?? LoadLocked()).TryGetValue(name, out int v) ? v : null; } }

    public static void Save(string name, int start)
    {
        lock (Gate)
        {
            var d = _cache ?? LoadLocked();
            if (_cache is null) return;   // Datei nicht lesbar: nicht mit nur diesem Eintrag überschreiben
            if (d.ContainsKey(name)) return;
            d[name] = start;
            Persist(d);
        }
    }

    /// <summary>Immer unter Gate rufen. Erst komplett schreiben, dann atomar umbenennen —
    /// ein Absturz darf die Datei NICHT leeren (sonst ist der Ur-Startup weg und Zurücksetzen bricht).</summary>
    static void Persist(Dictionary<string, int> d)
    {
        try
        {
            string f = Paths.ServiceFile;
            string tmp = f + ".tmp";
            var sb = new StringBuilder();
            foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            File.WriteAllText(tmp, sb.ToString());
            File.Move(tmp, f, overwrite: true);
        }
        catch (Exception ex) { Log.Write("ServiceState speichern: " + ex.Message); }
    }

    public static IEnumerable<string> Touched { get { lock (Gate) return Load().Keys.ToList(); } }
}
