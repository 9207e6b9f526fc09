using Avalonia.Media;
using Dalvidex.Core;

namespace Dalvidex.ViewModels
{
    /// <summary>One row of the Fortnite preflight checks; <see cref="Ok"/> is either true or false.</summary>
    public sealed class FortniteCheck
    {
        public required string Label { get; init; }

        /// <summary>False renders the row with the muted brush.</summary>
        public required bool Ok { get; init; }
        /// <summary>
        /// A failed check gets the gray brush. OkBrush is the same blue as the BIOS "ok" flag.
        /// </summary>
        public IBrush Brush => Ok ? OkBrush : OffBrush;
        private static readonly IBrush OkBrush = new SolidColorBrush(Color.Parse("#3B82F6"));
        private static readonly IBrush OffBrush = new SolidColorBrush(Color.Parse("#5B6A78"));
    }
}
