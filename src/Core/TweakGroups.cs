namespace Dalvidex.Core;

/// <summary>Die Gruppen der Maßnahmen; dieselben Namen nutzen Tier.PageOfGroup und die grp_*-Texte.</summary>
public static class TweakGroups
{
    public const string Allgemein = "Allgemein";
    public const string Erweitert = "Erweitert";
    public const string Netzwerk = "Netzwerk";
    public const string Datenschutz = "Datenschutz";
    public const string Fortnite = "Fortnite";
}
