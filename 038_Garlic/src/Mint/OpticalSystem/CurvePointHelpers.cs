/*
 * Evaluates and inverts curves given as unordered CurvePoint lists. Both directions drop null
 * points and sort by input, then share Evaluate. Evaluate handles exact hits at a point and
 * otherwise hands the segment to EvaluateSegment, which uses the right-hand point's function:
 * hold, linear, smoothstep, natural cubic spline over a run, or least-squares cubic over a run.
 * The inverse scans segments whose end outputs bracket the target and bisects inside them with
 * SolveInSegment. One absolute tolerance, 1e-9, serves for matching inputs and outputs and for the
 * bisection width.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mint.OpticalSystem
{
    /// <summary>
    /// Evaluates curves of <see cref="CurvePoint"/>s. Outside the curve's inputs, and for an empty
    /// curve, the result is NaN.
    /// </summary>
    public static class CurvePointHelpers
    {
        private const double SameInputTolerance = 1e-9;

        /// <summary>
        /// Strict less-than: values exactly 1e-9 apart are not equal.
        /// </summary>
        public static bool IsEqualWithThreshold(this double value, double other)
        {
            return Math.Abs(value - other) < SameInputTolerance;
        }

        /// <summary>
        /// Extension form with the arguments reversed, forwarding to the two-argument overload.
        /// </summary>
        public static double CalculateOutputAtSpecificWavelength(this IEnumerable<CurvePoint> points, double wavelength)
        {
            return CalculateOutputAtSpecificWavelength(wavelength, points);
        }

        public static double CalculateOutputAtSpecificWavelength(double wavelength, IEnumerable<CurvePoint> points)
        {
            if (points == null || double.IsNaN(wavelength))
            {
                return double.NaN;
            }
            // Sorting happens on each call, so the caller's point order does not matter.
            return Evaluate(wavelength, SortByInput(points));
        }

        /// <summary>
        /// The inverse of <see cref="CalculateOutputAtSpecificWavelength(double, IEnumerable{CurvePoint})"/>:
        /// the input at which the curve reaches the given output. The first segment, in input
        /// order, that reaches it is used; NaN when no segment does.
        /// </summary>
        public static double CalculateWavelengthAtSpecificOutput(double output, IEnumerable<CurvePoint> points)
        {
            if (points == null || double.IsNaN(output))
            {
                return double.NaN;
            }
            List<CurvePoint> sorted = SortByInput(points);
            if (sorted.Count == 0)
            {
                return double.NaN;
            }
            if (sorted.Count == 1)
            {
                // A single point answers only its own output, within the tolerance.
                return Math.Abs(sorted[0].Output - output) < SameInputTolerance ? sorted[0].Input : double.NaN;
            }
            for (int i = 1; i < sorted.Count; i++)
            {
                CurvePoint left = sorted[i - 1];
                CurvePoint right = sorted[i];
                // Only segments whose two end outputs bracket the target are searched: ends 10 and
                // 20 bracket 15 but not 25, even where a spline between them would reach 25.
                double lowOutput = Math.Min(left.Output, right.Output);
                double highOutput = Math.Max(left.Output, right.Output);
                if (output < lowOutput || output > highOutput)
                {
                    continue;
                }
                // A segment of zero width (same input at both ends) maps every output between its
                // ends to that input.
                if (right.Input - left.Input < SameInputTolerance)
                {
                    return left.Input;
                }
                // With no sign change inside the segment, as for a step, NaN comes back and the
                // scan moves on to the next segment.
                double result = SolveInSegment(output, left.Input, right.Input, sorted);
                if (!double.IsNaN(result))
                {
                    return result;
                }
            }
            return double.NaN;
        }

        private static List<CurvePoint> SortByInput(IEnumerable<CurvePoint> points)
        {
            return points.Where(d => d != null).OrderBy(d => d.Input).ToList();
        }

        /// <summary>
        /// Bisection on the evaluated curve between two inputs, for a segment whose ends bracket
        /// the output.
        /// </summary>
        private static double SolveInSegment(double output, double from, double to, List<CurvePoint> sorted)
        {
            // The left end goes through Evaluate, so a RightStep or SplineFit point at that input
            // gives its curve value rather than its stored output.
            double low = from;
            double high = to;
            double lowDiff = Evaluate(low, sorted) - output;
            // Steps keep the left output across the segment, so the right end is taken from the
            // right point itself.
            double highDiff = sorted.First(d => Math.Abs(d.Input - high) < SameInputTolerance).Output - output;
            // A hit at either end returns that end without bisecting.
            if (Math.Abs(lowDiff) < SameInputTolerance)
            {
                return low;
            }
            if (Math.Abs(highDiff) < SameInputTolerance)
            {
                return high;
            }
            // Equal signs at both ends bracket no crossing, so NaN lets the caller try the next
            // segment.
            if (double.IsNaN(lowDiff) || Math.Sign(lowDiff) == Math.Sign(highDiff))
            {
                return double.NaN;
            }
            // At most 200 halvings, stopping once the interval is narrower than 1e-9; a 100 nm
            // segment gets there after 37 steps.
            for (int i = 0; i < 200 && high - low > SameInputTolerance; i++)
            {
                double middle = (low + high) / 2.0;
                double middleDiff = Evaluate(middle, sorted) - output;
                if (Math.Abs(middleDiff) < SameInputTolerance)
                {
                    return middle;
                }
                // The half whose end has the same sign as the low end is dropped, keeping the sign
                // change inside [low, high]; only lowDiff has to be tracked for that.
                if (Math.Sign(middleDiff) == Math.Sign(lowDiff))
                {
                    low = middle;
                    lowDiff = middleDiff;
                }
                else
                {
                    high = middle;
                }
            }
            // Without an exact hit, the midpoint of the last interval is returned.
            return (low + high) / 2.0;
        }

        private static double Evaluate(double x, List<CurvePoint> sorted)
        {
            if (sorted.Count == 0)
            {
                return double.NaN;
            }
            // Inputs outside the curve by less than the tolerance still count as inside.
            if (x < sorted[0].Input - SameInputTolerance || x > sorted[sorted.Count - 1].Input + SameInputTolerance)
            {
                return double.NaN;
            }

            // Exact hits are matched within the tolerance; with duplicate inputs the first in
            // sorted order is taken.
            int exact = sorted.FindIndex(d => Math.Abs(d.Input - x) < SameInputTolerance);
            if (exact >= 0)
            {
                CurvePoint point = sorted[exact];
                // A RightStep point holds the previous output at its own input, so the jump
                // happens just after it; as the first point it returns its own output.
                if (point.Function == CurveFunction.RightStep && exact > 0)
                {
                    return sorted[exact - 1].Output;
                }
                // A point inside a fitted run takes the fit's value, not its own.
                if (point.Function == CurveFunction.SplineFit)
                {
                    if (exact > 0)
                    {
                        return EvaluateSegment(x, sorted, exact);
                    }
                    // For a first point whose next point begins a fitted run, the fit of the
                    // segment ending at index 1 is used, and CollectRun extends that run back to
                    // include point 0.
                    if (sorted.Count > 1 && sorted[1].Function == CurveFunction.SplineFit)
                    {
                        return EvaluateSegment(x, sorted, 1);
                    }
                }
                return point.Output;
            }

            // x lies strictly between two inputs here, since inputs within the tolerance of the
            // ends were caught above, so rightIndex is at least 1 and a left point exists.
            int rightIndex = sorted.FindIndex(d => d.Input > x);
            return EvaluateSegment(x, sorted, rightIndex);
        }

        /// <summary>
        /// Evaluates the segment that ends at sorted[rightIndex], by that point's function.
        /// </summary>
        private static double EvaluateSegment(double x, List<CurvePoint> sorted, int rightIndex)
        {
            CurvePoint left = sorted[rightIndex - 1];
            CurvePoint right = sorted[rightIndex];
            switch (right.Function)
            {
                case CurveFunction.None:
                case CurveFunction.RightStep:
                    // None and RightStep hold the left output across the whole segment, so the
                    // curve steps at the right point.
                    return left.Output;
                case CurveFunction.Linear:
                    // Linear: for left (500, 10) and right (600, 30), x = 550 gives 10 + 50 * 20 /
                    // 100 = 20.
                    return left.Output + (x - left.Input) * (right.Output - left.Output) / (right.Input - left.Input);
                case CurveFunction.SmoothStep:
                    double t = (x - left.Input) / (right.Input - left.Input);
                    // Smoothstep 3t² - 2t³ has zero slope at both ends; at t = 0.5 it also gives
                    // the midpoint, 20 for the same ends.
                    return left.Output + (right.Output - left.Output) * t * t * (3.0 - 2.0 * t);
                case CurveFunction.Spline:
                    // Spline and fit use the whole run around the segment, so moving one point of
                    // the run changes the curve along all of the run's segments.
                    return NaturalCubicSpline(x, CollectRun(sorted, rightIndex, CurveFunction.Spline));
                case CurveFunction.SplineFit:
                    return LeastSquaresCubic(x, CollectRun(sorted, rightIndex, CurveFunction.SplineFit));
                default:
                    return double.NaN;
            }
        }

        /// <summary>
        /// The points of a run of one function around the segment ending at rightIndex: every
        /// consecutive point with that function, plus the point before the run as its start.
        /// </summary>
        private static List<CurvePoint> CollectRun(List<CurvePoint> sorted, int rightIndex, CurveFunction function)
        {
            // Walks back over points with the function and stops at the first one without it, or
            // at index 0; that point becomes the run's start node.
            int first = rightIndex - 1;
            while (first > 0 && sorted[first].Function == function)
            {
                first--;
            }
            int last = rightIndex;
            while (last + 1 < sorted.Count && sorted[last + 1].Function == function)
            {
                last++;
            }
            // Exactly equal inputs are collapsed to their first point, avoiding a zero spacing
            // between nodes in the spline and fit.
            return sorted.GetRange(first, last - first + 1)
                         .GroupBy(d => d.Input)
                         .Select(d => d.First())
                         .ToList();
        }

        private static double NaturalCubicSpline(double x, List<CurvePoint> nodes)
        {
            int n = nodes.Count;
            // One node left after collapsing gives a constant.
            if (n == 1)
            {
                return nodes[0].Output;
            }
            double[] xs = nodes.Select(d => d.Input).ToArray();
            double[] ys = nodes.Select(d => d.Output).ToArray();
            double[] h = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                h[i] = xs[i + 1] - xs[i];
            }

            // Second derivatives m: zero at both ends, tridiagonal system inside (Thomas algorithm).
            double[] m = new double[n];
            if (n > 2)
            {
                int size = n - 2;
                double[] diagonal = new double[size];
                double[] upper = new double[size];
                double[] rhs = new double[size];
                for (int i = 0; i < size; i++)
                {
                    // Row i of the spline equations: h[i] m[i] + 2(h[i] + h[i+1]) m[i+1] + h[i+1]
                    // m[i+2] equals six times the slope change at node i + 1; unknown i of this
                    // system is m[i + 1].
                    diagonal[i] = 2.0 * (h[i] + h[i + 1]);
                    upper[i] = h[i + 1];
                    rhs[i] = 6.0 * ((ys[i + 2] - ys[i + 1]) / h[i + 1] - (ys[i + 1] - ys[i]) / h[i]);
                }
                // Forward elimination: the sub-diagonal entry of row i is h[i], the same value as
                // the upper entry of row i - 1, so it needs no array of its own.
                for (int i = 1; i < size; i++)
                {
                    double factor = h[i] / diagonal[i - 1];
                    diagonal[i] -= factor * upper[i - 1];
                    rhs[i] -= factor * rhs[i - 1];
                }
                // Back substitution fills m[1] to m[n-2], leaving m[0] and m[n-1] at zero for the
                // natural end conditions.
                m[size] = rhs[size - 1] / diagonal[size - 1];
                for (int i = size - 2; i >= 0; i--)
                {
                    m[i + 1] = (rhs[i] - upper[i] * m[i + 2]) / diagonal[i];
                }
            }

            int k = 0;
            // Picks the interval holding x: x up to xs[1] uses interval 0, and anything past the
            // last inner node uses the last interval.
            while (k < n - 2 && x > xs[k + 1])
            {
                k++;
            }
            double a = (xs[k + 1] - x) / h[k];
            double b = (x - xs[k]) / h[k];
            // Linear interpolation plus curvature terms; for nodes at 0, 1, 2 with outputs 0, 1,
            // 0, m[1] = -3 and x = 0.5 gives 0.5 + 1.125 / 6 = 0.6875.
            return a * ys[k] + b * ys[k + 1]
                   + ((a * a * a - a) * m[k] + (b * b * b - b) * m[k + 1]) * h[k] * h[k] / 6.0;
        }

        /// <summary>
        /// Least-squares polynomial of degree min(3, n - 1) over the nodes, solved on inputs scaled
        /// to [-1, 1] to keep the normal equations well conditioned.
        /// </summary>
        private static double LeastSquaresCubic(double x, List<CurvePoint> nodes)
        {
            // Degree follows the node count: two nodes give a line, three a parabola, four an
            // exact cubic and more a least-squares cubic.
            int degree = Math.Min(3, nodes.Count - 1);
            if (degree < 1)
            {
                return nodes[0].Output;
            }
            double min = nodes.Min(d => d.Input);
            double max = nodes.Max(d => d.Input);
            double center = (min + max) / 2.0;
            double halfWidth = (max - min) / 2.0;
            // Maps the lowest input to -1 and the highest to +1: a run from 500 to 600 has center
            // 550 and half-width 50, so 575 becomes 0.5.
            Func<double, double> scale = v => (v - center) / halfWidth;

            int size = degree + 1;
            // Augmented normal equations: entry [row, column] sums u^(row + column) over the
            // nodes, and the last column sums u^row times the output.
            double[,] matrix = new double[size, size + 1];
            foreach (CurvePoint node in nodes)
            {
                double u = scale(node.Input);
                double[] powers = new double[2 * degree + 1];
                powers[0] = 1.0;
                for (int p = 1; p < powers.Length; p++)
                {
                    powers[p] = powers[p - 1] * u;
                }
                for (int row = 0; row < size; row++)
                {
                    for (int column = 0; column < size; column++)
                    {
                        matrix[row, column] += powers[row + column];
                    }
                    matrix[row, size] += powers[row] * node.Output;
                }
            }

            // Gauss-Jordan elimination with partial pivoting: the row with the largest absolute
            // entry in the pivot column is swapped up, then that column is cleared in every other
            // row, leaving a diagonal matrix.
            for (int pivot = 0; pivot < size; pivot++)
            {
                int best = pivot;
                for (int row = pivot + 1; row < size; row++)
                {
                    if (Math.Abs(matrix[row, pivot]) > Math.Abs(matrix[best, pivot]))
                    {
                        best = row;
                    }
                }
                for (int column = 0; column <= size; column++)
                {
                    double swap = matrix[pivot, column];
                    matrix[pivot, column] = matrix[best, column];
                    matrix[best, column] = swap;
                }
                for (int row = 0; row < size; row++)
                {
                    if (row == pivot)
                    {
                        continue;
                    }
                    double factor = matrix[row, pivot] / matrix[pivot, pivot];
                    for (int column = pivot; column <= size; column++)
                    {
                        matrix[row, column] -= factor * matrix[pivot, column];
                    }
                }
            }

            double scaled = scale(x);
            double result = 0.0;
            double power = 1.0;
            for (int p = 0; p < size; p++)
            {
                // After elimination each coefficient is its right-hand side divided by its
                // diagonal entry, summed as a polynomial in the scaled x.
                result += matrix[p, size] / matrix[p, p] * power;
                power *= scaled;
            }
            return result;
        }
    }
}
