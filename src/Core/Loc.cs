using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;

namespace Dalvidex.Core
{
    /// <summary>
    /// Laufzeit-Zweisprachigkeit DE/EN.
    ///
    /// Eine umschaltbare Sprache, Standard = Deutsch, Wechsel LIVE ohne Neustart. Ablauf:
    ///  - UI-Texte: Loc.T("Schlüssel") bzw. Loc.F("Schlüssel", ...) gegen LocUi.De / LocUi.En.
    ///  - Katalog-Freitexte: Loc.Catalog
    ///    liest das Feld "<id>.<feld>" aus LocCatalog.En, Deutsch kommt unverändert
    ///    aus dem Katalog.
    ///  - Kategorien/Gruppen/Badges: Loc.Category / Loc.Group / Loc.Tag.
    /// </summary>
    public static class Loc
    {
        public const string De = "de";
        public const string En = "en";

        public static string Code { get; private set; } = De;

        public static bool IsEn => Code == En;

        static string FilePath => Path.Combine(Paths.DataDir, "lang.txt");

        static Loc()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var c = File.ReadAllText(FilePath).Trim().ToLowerInvariant();
                    // Only "en", "en-gb" and "en-us" select English. Any other content, a missing
                    // file or a read error leaves German. The empty catch keeps a file failure
                    // from breaking the static initializer and with it every Loc call.
                    if (c == En || c == "en-gb" || c == "en-us") Code = En;
                }
            }
            catch { }
        }

        public static event Action? Changed;

        public static void Set(string code)
        {
            // Any code other than "en" (case-insensitive) falls back to German.
            var c = string.Equals(code, En, StringComparison.OrdinalIgnoreCase) ? En : De;
            // Setting the current language again does nothing: no file write and no Changed event.
            if (c == Code) return;
            Code = c;
            // A failed save is only logged. The switch still applies for this session and Changed
            // still fires.
            try { File.WriteAllText(FilePath, c); } catch (Exception ex) { Log.Write("Sprache speichern: " + ex.Message); }
            Changed?.Invoke();
        }

        // ---------- Wörterbuch-Lookup

        /// <summary>
        /// Schlüssel auflösen. Unbekannte Schlüssel kommen literal zurück:
        /// das macht fehlende Politur sichtbar statt sie still zu verschlucken.
        /// </summary>
        public static string T(string key)
        {
            var dict = IsEn ? LocUi.En : LocUi.De;
            if (dict.TryGetValue(key, out var v)) return v;
            // A key missing in English falls back to the German text, and only then to the key
            // itself.
            if (LocUi.De.TryGetValue(key, out var d)) return d;
            return key;
        }

        /// <summary>Format-Schlüssel mit Platzhaltern ({0},{1},...).</summary>
        public static string F(string key, params object[] args)
        {
            // Invariant culture keeps number formatting independent of the system locale. If the
            // text and the arguments don't match, the unformatted text is returned instead of
            // throwing.
            try { return string.Format(System.Globalization.CultureInfo.InvariantCulture, T(key), args); }
            catch { return T(key); }
        }

        /// <summary>
        /// Katalog-Freitext für <paramref name="id"/>.<paramref name="field"/>. Bei Deutsch
        /// oder fehlender Übersetzung kommt der deutsche Katalogtext unverändert zurück.
        /// </summary>
        public static string Catalog(string id, string field, string german)
        {
            if (!IsEn) return german;
            // The lookup key is id and field joined by a dot, e.g. "x.title".
            if (LocCatalog.En.TryGetValue(id + "." + field, out var v))
                return v;
            return german;
        }

        /// <summary>Badge-Tag ("preview" → "Vorschau" / "Preview").</summary>
        public static string Tag(string tag) =>
            T("tag_" + tag) is var v && v != "tag_" + tag ? v : tag;

        /// <summary>Tweak-Gruppe ("Privacy" → "Datenschutz" / "Privacy").</summary>
        public static string Group(string group) =>
            T("grp_" + group) is var v && v != "grp_" + group ? v : group;

        /// <summary>Aufgaben-Kategorie ("Clean" → "Aufräumen" / "Cleanup").</summary>
        public static string Category(string category) =>
            T("cat_" + category) is var v && v != "cat_" + category ? v : category;

        // ---------- Politur-Prüfungen (reine Datentests)

        /// <summary>
        /// Die UI-Wörterbücher müssen schlüsselgleich sein: jeder DE-Schlüssel hat ein EN,
        /// jeder EN-Schlüssel hat ein DE (also: nicht übersetzt vergessen, UND kein toter
        /// Eintrag). Katalog-Freitext ist bewusst partiell.
        /// </summary>
        public static bool UiDictionariesMatch(out string detail)
        {
            var missingEn = LocUi.De.Keys.Except(LocUi.En.Keys).OrderBy(k => k).ToList();
            var missingDe = LocUi.En.Keys.Except(LocUi.De.Keys).OrderBy(k => k).ToList();
            if (missingEn.Count == 0 && missingDe.Count == 0) { detail = ""; return true; }
            detail = $"EN fehlt {missingEn.Count} [{string.Join(", ", missingEn)}] DE fehlt {missingDe.Count} [{string.Join(", ", missingDe)}]";
            return false;
        }

        public static bool UiHasNoBlanks(out string detail)
        {
            // Whitespace-only values count as blank, not just empty ones.
            var blanks = LocUi.De.Where(kv => string.IsNullOrWhiteSpace(kv.Value)).Select(kv => "de:" + kv.Key)
                .Concat(LocUi.En.Where(kv => string.IsNullOrWhiteSpace(kv.Value)).Select(kv => "en:" + kv.Key)).ToList();
            detail = string.Join(", ", blanks);
            return blanks.Count == 0;
        }

        /// <summary>Hat das Katalog-Feld eine EN-Übersetzung?</summary>
        public static bool CatalogHas(string id, string field) => LocCatalog.En.ContainsKey(id + "." + field);
    }

    /// <summary>
    /// Der bindbare Accessor: der Indexer liefert `Loc.T(key)`; `Notify()` stößt nach
    /// einem Sprachwechsel alle gebundenen Strings neu an.
    /// </summary>
    public sealed class LocBag : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string this[string key] => Loc.T(key);

        /// <summary>Alle Strings neu (nach Sprachwechsel).</summary>
        public void Notify()
        {
            // Indexer bindings may listen on "Item[]" or "Item". The empty name signals that all
            // properties changed.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item"));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(""));
        }
    }
}
