namespace Dalvidex.ViewModels
{
    /// <summary>One category on the dashboard: an unlocked category carries its <see cref="Applied"/>/<see cref="Total"/>
    /// progress; a locked category (<see cref="IsLocked"/>) shows a lock badge instead of a count.</summary>
    public sealed class DashboardCategory
    {
        public required string Name { get; init; }
        public required string IconKey { get; init; }
        public int Applied      { get; init; }
        public int Total        { get; init; }
        public bool IsLocked    { get; init; }
        /// <summary>
        /// ShowCount and ShowLock are complements, so exactly one of the count and the lock badge
        /// is visible.
        /// </summary>
        public bool ShowCount => !IsLocked;
        public bool ShowLock  => IsLocked;

        /// <summary>Arc proportion (0–100); zero on a locked row (no ring drawn).</summary>
        public double Percent => !IsLocked && Total != 0 ? (double)Applied / Total * 100.0 : 0;
        /// <summary>
        /// An unlocked row shows the raw count, for example 3/8, and a zero total shows as 0/0.
        /// </summary>
        public string PercentText => IsLocked ? "" : Applied + "/" + Total;
        /// <summary>The category's header icon, resolved for the Dashboard card.</summary>
        public Avalonia.Media.Geometry? Icon => Core.Icons.Get(IconKey);
    }
}
