// Stand-in for Accord.NET's Accord.Math.Matrix and Elementwise and Accord.Statistics.Measures
// (Accord is not served): the members that the code base calls.
using System.Linq;
using MathNet.Numerics.Statistics;

namespace Accord.Math
{
    public static class Matrix
    {
        public static double Max(double[] values)
        {
            return values.Max();
        }

        public static double Max(double[] values, out int imax)
        {
            imax = 0;
            for (int i = 1; i < values.Length; i++)
                if (values[i] > values[imax]) imax = i;
            return values[imax];
        }

        public static double Min(double[] values)
        {
            return values.Min();
        }
    }

    public static class Elementwise
    {
        public static double[] Subtract(double[] a, double b)
        {
            return a.Select(x => x - b).ToArray();
        }

        public static double[] Divide(double[] a, double b)
        {
            return a.Select(x => x / b).ToArray();
        }
    }
}

namespace Accord.Statistics
{
    public static class Measures
    {
        public static double Quantile(double[] values, double probability)
        {
            return values.QuantileCustom(probability, QuantileDefinition.R6);
        }

        public static double StandardDeviation(this double[] values)
        {
            return MathNet.Numerics.Statistics.Statistics.StandardDeviation(values);
        }
    }
}
