// Stand-in for SciChart's SciChart.Core.Extensions (SciChart is not served): the double helpers the
// code calls, NaN test and equality within a relative tolerance.
namespace SciChart.Core.Extensions
{
    public static class DoubleExtensions
    {
        private const double RelativeTolerance = 1e-10;

        public static bool IsNaN(this double value)
        {
            return double.IsNaN(value);
        }

        /// <summary>
        /// True when the two values differ by no more than 1e-10 of the larger magnitude (or of 1,
        /// for values below 1); never for NaN.
        /// </summary>
        public static bool IsEqualTo(this double value, double other)
        {
            if (value == other)
                return true;
            var scale = System.Math.Max(1.0, System.Math.Max(System.Math.Abs(value), System.Math.Abs(other)));
            return System.Math.Abs(value - other) <= RelativeTolerance * scale;
        }
    }
}
