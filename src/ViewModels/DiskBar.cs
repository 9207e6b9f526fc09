using System.Globalization;
using Avalonia.Media;
using Dalvidex.Core;

namespace Dalvidex.ViewModels
{
    /// <summary>One fixed‑drive segment of the segmented capacity bar — its share of the combined
    /// total, its rendered width, and a per‑segment colour from a fixed palette cycle.</summary>
    public sealed class DiskBar
    {
        public required string Name { get; init; }
        public double UsedGb        { get; init; }
        public double TotalGb       { get; init; }
        public double UsedPercent   { get; init; }
        private static readonly IBrush[] SegmentPalette =
        {
            new SolidColorBrush(Color.Parse("#5EE0F5")), new SolidColorBrush(Color.Parse("#60A5FA")),
            new SolidColorBrush(Color.Parse("#4F46E5")), new SolidColorBrush(Color.Parse("#8B5CF6")),
            new SolidColorBrush(Color.Parse("#2DD4BF")), new SolidColorBrush(Color.Parse("#3A4152"))
        };
        /// <summary>
        /// The index wraps around the six colours, so segment 6 reuses the first colour. The index
        /// must not be negative.
        /// </summary>
        public static IBrush Palette(int index) => SegmentPalette[index % SegmentPalette.Length];
        /// <summary>
        /// For UsedGb 512 and TotalGb 1945.6 this renders as 512 and 1.9, with the localized GB and
        /// TB units.
        /// </summary>
        public string UsageText     => FormatGb(UsedGb) + " · " + FormatGb(TotalGb);

        /// <summary>Formats a size in GB, switching to TB with one decimal place from 1024 GB.</summary>
        private static string FormatGb(double gb) => gb >= 1024
            ? (gb / 1024.0).ToString("0.#", CultureInfo.CurrentCulture) + " " + Loc.T("unitTb")
            : gb.ToString("0", CultureInfo.CurrentCulture) + " " + Loc.T("unitGb");
        /// <summary>Share of the bar taken by this segment.</summary>
        public double SharePercent  { get; set; }
        /// <summary>
        /// Width mirrors SharePercent, so a segment's width is its percent share of the bar.
        /// </summary>
        public double Width => SharePercent;
        public double FillWidth     { get; set; }
        /// <summary>
        /// This defaults to the first palette colour until a caller assigns one.
        /// </summary>
        public IBrush SegmentBrush  { get; set; } = SegmentPalette[0];
    }
}
