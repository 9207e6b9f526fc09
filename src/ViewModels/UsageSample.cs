using Avalonia;

namespace Dalvidex.ViewModels
{
    /// <summary>One CPU‑usage sample, with its plot position in <see cref="X"/> and <see cref="Y"/>
    /// and the sampled <see cref="Value"/>.</summary>
    public sealed class UsageSample : ObservableObject
    {
        private double _x, _y;
        public double X
        {
            get => _x;
            set => Set(ref _x, value);
        }
        public double Y
        {
            get => _y;
            set => Set(ref _y, value);
        }
        public double Value { get; init; }
        /// <summary>
        /// The point is built fresh from X and Y on every read. Value stays fixed after creation.
        /// </summary>
        public Point Point  => new Point(X, Y);
    }
}
