using Avalonia.Media;
using Dalvidex.Core;

namespace Dalvidex.ViewModels
{
    /// <summary>One color-coded flag of the BIOS-status card: its dot and value hue come from <see cref="Kind"/> —
    /// <c>"ok"</c> blue, <c>"off"</c> light gray, anything else neutral gray.</summary>
    public sealed class BiosFlag
    {
        /// <summary>
        /// These brushes are static, so every flag shares the same three instances instead of
        /// allocating its own.
        /// </summary>
        private static readonly IBrush OkBrush      = new SolidColorBrush(Color.Parse("#3B82F6"));
        private static readonly IBrush OffBrush     = new SolidColorBrush(Color.Parse("#7A90A4"));
        private static readonly IBrush UnknownBrush = new SolidColorBrush(Color.Parse("#5F6575"));

        public required string Title { get; init; }
        public required string Value { get; init; }
        public required string Kind { get; init; }

        /// <summary>
        /// Kind is matched exactly and case-sensitively, so "OK" or any other spelling gets the
        /// neutral brush.
        /// </summary>
        public IBrush Dot => Kind switch
        {
            "ok" => OkBrush,
            "off" => OffBrush,
            _ => UnknownBrush
        };

        /// <summary>
        /// This uses the same mapping as Dot, so a flag's dot and its value text always share one
        /// hue.
        /// </summary>
        public IBrush ValueBrush => Kind switch
        {
            "ok" => OkBrush,
            "off" => OffBrush,
            _ => UnknownBrush
        };
    }

    /// <summary>One row of a BIOS module inventory — a single pre-rendered line of text.</summary>
    public sealed class BiosModuleRow
    {
        public required string Text { get; init; }
    }
}
