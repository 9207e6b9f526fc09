namespace Dalvidex.Core
{
    /// <summary>Eine vorinstallierte App im Entfernen-Katalog.</summary>
    public sealed class DebloatApp
    {
        public required string Id { get; init; }
        public required string Name { get; init; }
        public required string Package { get; init; }
        public required string Description { get; init; }
        public int Level { get; init; } = 1;
    }
}
