namespace Dalvidex.Core;

/// <summary>Ein abschaltbarer Hintergrunddienst aus dem Dienstkatalog.</summary>
public sealed class ServiceEntry
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string ServiceName { get; init; }
    /// <summary>Profilstufe: 1 Minimum, 2 Mittel, 3 Extrem.</summary>
    public int Level { get; init; } = 1;
    public string Category { get; init; } = "System";
    public string Description { get; init; } = "";
    public TweakRisk Risk { get; init; }

    /// <summary>Steht der Registry-Wert „Start“ des Dienstes auf deaktiviert?</summary>
    public bool IsDisabled
        => Reg.ReadInt(@"HKLM\SYSTEM\CurrentControlSet\Services\" + ServiceName, "Start") == (int)ServiceStart.Disabled;
}
