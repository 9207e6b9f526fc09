namespace Dalvidex.Core;

/// <summary>Wie stark eine Maßnahme eingreift.</summary>
public enum TweakRisk { None, Warn, Danger }

/// <summary>Die Registry-Werte „Start“ eines Dienstes.</summary>
public enum ServiceStart { Boot = 0, System = 1, Auto = 2, Demand = 3, Disabled = 4 }
