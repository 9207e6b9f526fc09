using System.Collections.Generic;

namespace Dalvidex.Core
{
    /// <summary>Ergebnis eines Konsolenaufrufs (Rückgabecode, Zeitüberschreitung und Ausgabe).</summary>
    public readonly record struct ConsoleResult(int Code, bool TimedOut, IReadOnlyList<string> Lines)
    {
        /// <summary>Alle Zeilen zusammengefasst, leer wenn keine vorliegen.</summary>
        public string Text => Lines is { Count: > 0 } lines ? string.Join(" ", lines) : "";

        public bool Has(string needle)
        {
            if (Lines is null) return false;
            foreach (var line in Lines)
                if (line.Contains(needle, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        public bool HasAny(params string[] needles)
        {
            foreach (var needle in needles)
                if (Has(needle)) return true;
            return false;
        }
    }
}
