namespace Dalvidex.Core;

/// <summary>Eine optimierbare Systemeinstellung aus der zentralen Maßnahmenliste.</summary>
public sealed class Tweak
{
    public required string Id          { get; init; }
    public required string Title       { get; init; }
    public required string Description { get; init; }

    public string Group { get; set; } = TweakGroups.Allgemein;

    /// <summary>Quell- und Prüfkenngruppe.</summary>
    public string Tag       { get; init; } = "System";

    /// <summary>Symbol vor dem Titel.</summary>
    public string Icon      { get; init; } = "chip";

    /// <summary>Zählt zur Bewertung (= keine Extra-Maßnahme).</summary>
    public bool CountsTowardScore => Group != "Extra";

    /// <summary>Wie stark die Optimierung in laufende Programme eingreift.</summary>
    public TweakRisk Risk { get; init; }

    /// <summary>Wirkt erst nach einem Neustart bzw. einer Neuanmeldung;
    /// der Zustand wird nach dem Anwenden nicht nachgeprüft.</summary>
    public bool NeedsRestart { get; init; }

    /// <summary>Kurzer Warnhinweis für riskante Optimierungen.</summary>
    public string Warning { get; init; }

    /// <summary>Einmalige Aufgabe statt Schalter (eigene Zeile im Baum).</summary>
    public bool IsAction { get; init; }

    /// <summary>Auf der Seite Optimiert mit aufgelistet.</summary>
    public bool ShowOptimized { get; init; }

    /// <summary>Maßnahme besitzt ein Auswahlfeld.</summary>
    public bool HasPicker { get; init; }

    /// <summary>Liefert true, wenn die Maßnahme auf diesem Gerät nicht
    /// nutzbar ist.</summary>
    public Func<bool> Unavailable { get; init; } = () => false;

    // ---- Zustand & Anwenden ------------------------------------------

    /// <summary>Zustand einer Windows-Einstellung (true = optimiert). Kommt von
    /// Windows (Registry, Dienst); bei nicht vorhandenem Zustand kein Schalter.</summary>
    public Func<bool?> Detect { get; init; } = () => null;

    /// <summary>Schalter setzen: true/false = „ein/aus" einer Einstellung;
    /// true = die Aufgabe ausführen.</summary>
    public Action<bool> Apply { get; init; } = _ => { };

    /// <summary>Wendet die Maßnahme an; false, wenn sie fehlschlägt oder der
    /// Zustand danach das Gegenteil des gewünschten ist.</summary>
    public bool Execute(bool on)
    {
        if (!License.RequireActivated()) return false;   // Pro-Funktion
        // Bereichsprüfung: eine Ausführung außerhalb der Stufe ist kein Erfolg
        // (das Anzeigen und Prüfen bleibt davon unberührt).
        if (!CatalogUnlock.Allows(Id)) return false;
        try
        {
            Apply(on);
            if (!NeedsRestart && !IsAction && Detect() == !on) return false;
            return true;
        }
        catch (Exception e) { Log.Write($"Execute {Id}: {e.Message}"); return false; }
    }
}
