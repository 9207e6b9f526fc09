namespace Dalvidex.Core;

/// <summary>
/// Nutzungsstufe. Der Start ist auf <see cref="Free"/> gelegt;
/// <see cref="Pro"/> gibt die zusätzlichen Bereiche frei.
///
/// Die Stufe steuert, in welchen Bereichen eine Änderung ausgelöst
/// werden darf.
/// </summary>
public static class Tier
{
    public const string Free = "free";
    public const string Pro  = "pro";

    /// <summary>Die Bereiche der Freistufe.</summary>
    public static readonly string[] FreePages =
    {
        "start", "general", "bios", "restore", "info"
    };

    public static readonly string[] ProPages =
    {
        "advanced", "network", "privacy", "fortnite", "services", "debloat"
    };

    /// <summary>
    /// Gate protects _current and _erlaubt together, so readers never see a tier paired with
    /// another tier's page set.
    /// </summary>
    private static readonly object Gate = new();
    private static string _current = Free;
    /// <summary>
    /// The starting state matches Apply(Free) but does not raise Changed.
    /// </summary>
    private static HashSet<string> _erlaubt = new(FreePages, StringComparer.OrdinalIgnoreCase);

    /// <summary>Wird nach einem Stufenwechsel ausgelöst.</summary>
    public static event Action Changed;

    public static string Current
    {
        get { lock (Gate) return _current; }
    }

    public static bool IsPro => Current == Pro;

    /// <summary>
    /// Anything other than "pro" (case and surrounding spaces ignored), including null, counts as
    /// Free.
    /// </summary>
    public static string Normalize(string value)
        => (value ?? "").Trim().ToLowerInvariant() == Pro ? Pro : Free;

    /// <summary>
    /// Stufe und freigegebene Seiten setzen. <paramref name="pages"/> hat Vorrang
    /// vor der Stufenvorgabe. Ohne Angabe gelten die üblichen
    /// Bereiche der angegebenen Stufe.
    /// </summary>
    public static void Apply(string tier,
                             IEnumerable<string> pages = null,
                             IEnumerable<string> locked = null)
    {
        string wert = Normalize(tier);

        var freigegeben = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var gesperrt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (wert == Pro)
        {
            foreach (string p in FreePages) freigegeben.Add(p);
            foreach (string p in ProPages) freigegeben.Add(p);
        }
        else foreach (string p in FreePages) freigegeben.Add(p);

        if (pages is not null)
        {
            // Blank entries are ignored. If every entry is blank, the tier defaults stay in
            // effect.
            var angabe = pages.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            if (angabe.Count > 0)
            {
                var ausNachricht = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string p in angabe)
                {
                    string wert2 = p.Trim();
                    // Auf der Freistufe kann keine Angabe Pro-Bereiche öffnen.
                    if (wert == Free &&
                        !FreePages.Contains(wert2, StringComparer.OrdinalIgnoreCase)) continue;
                    ausNachricht.Add(wert2);
                }
                // Given pages replace the defaults rather than extending them. For example, Pro
                // with ["network"] allows only "network", not even "start". If the Free filter
                // removes everything, the defaults remain.
                if (ausNachricht.Count > 0) freigegeben = ausNachricht;
            }
        }

        if (locked is not null)
        {
            foreach (string p in locked.Where(p => !string.IsNullOrWhiteSpace(p)))
                gesperrt.Add(p.Trim());
            // Auf der Freistufe gehören Pro-Bereiche immer in die Sperrliste,
            // unabhängig davon, was eine Nachricht meldet.
            if (wert == Free)
                foreach (string p in ProPages.Where(p => !freigegeben.Contains(p)))
                    gesperrt.Add(p);
        }

        bool geaendert;
        lock (Gate)
        {
            // The comparison ignores order and case, so an identical set in another order does not
            // count as a change.
            geaendert = _current != wert || !_erlaubt.SetEquals(freigegeben);
            _current = wert;
            // The set is replaced whole and is never modified afterwards, so readers under the
            // lock always see a complete set.
            _erlaubt = freigegeben;
        }
        // Logging and Changed run outside the lock. Repeating Apply with the same values is
        // silent.
        if (geaendert)
        {
            Log.Write($"Stufe: {wert.ToUpperInvariant()} " +
                      $"(freigegeben: {string.Join(", ", freigegeben.OrderBy(x => x))})");
            Changed?.Invoke();
        }
    }

    /// <summary>Auf die Freistufe zurück.</summary>
    public static void Reset() => Apply(Free);

    /// <summary>Gilt der Bereich für die aktuelle Stufe? Unbekannte Bereiche gelten
    /// als nicht freigegeben, nie als Freigabe.</summary>
    public static bool AllowsPage(string kind)
    {
        // Null or blank names are never allowed.
        if (string.IsNullOrWhiteSpace(kind)) return false;
        string wert = kind.Trim();
        lock (Gate) return _erlaubt.Contains(wert);
    }

    /// <summary>Die auf der aktuellen Stufe gesperrten Bereiche (für die Vorlagen).</summary>
    public static IReadOnlyCollection<string> LockedPages()
    {
        // Only ProPages can be reported as locked. A free page left out by a pages list does not
        // appear here.
        lock (Gate) return ProPages.Where(p => !_erlaubt.Contains(p)).ToList();
    }

    /// <summary>Bereich einer Maßnahme anhand ihrer Gruppe.</summary>
    public static string PageOfGroup(string group) => (group ?? "").Trim() switch
    {
        "Allgemein"   => "general",
        "Erweitert"   => "advanced",
        "Netzwerk"    => "network",
        "Datenschutz" => "privacy",
        "Fortnite"    => "fortnite",
        _             => "other"
    };

    /// <summary>Kennzeichnung eines Bereichs: PRO, solange er nicht freigegeben ist, sonst leer.</summary>
    public static string BadgeFor(string kind) => AllowsPage(kind) ? "" : "PRO";

    /// <summary>Ist ein Bereich erst ab Pro nutzbar?</summary>
    public static bool NeedsPro(string kind)
        => !string.IsNullOrWhiteSpace(kind) &&
           ProPages.Contains(kind.Trim(), StringComparer.OrdinalIgnoreCase);
}
