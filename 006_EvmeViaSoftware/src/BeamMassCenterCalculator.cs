/*
 * Reduces a 2D intensity array to a centroid and a width along each axis, plus one line profile
 * through the centroid in each direction; X refers to the second array index and Y to the first.
 * For each axis the array is summed across the other axis into a 1D profile. The
 * intensity-weighted mean index of that profile is the centre, and calcSpectrumParams supplies the
 * width. Both centres are computed before the cuts, because CutX is the row at the rounded CenterY
 * and CutY is the column at the rounded CenterX.
 */
namespace EvmeVia.Software
{
    using System;
    using System.Linq;
    using Accord.Math;
    using EvmeVia.SpectrumAlgorithms;
    
    using static EvmeVia.SpectrumAlgorithms.spectrumAlg;
    
    public class BeamMassCenterCalculator
    {
        public CalculationResult CalculateMassCenterAndWidth(int[,] data, double widthLevel)
        {
            CalculationResult result = new CalculationResult();
            var tempResult = this.CalculateSingleDimensionCenterAndWidth(data, true, widthLevel);
            result.CenterX = tempResult.Item1;
            result.WidthX = tempResult.Item2;
            tempResult = this.CalculateSingleDimensionCenterAndWidth(data, false, widthLevel);
            result.CenterY = tempResult.Item1;
            result.WidthY = tempResult.Item2;
            result.CutX = this.CalculateCut(data, true, result.CenterY);
            result.CutY = this.CalculateCut(data, false, result.CenterX);

            return result;
        }

        private double[] CalculateCut(int[,] data, bool isX, double position)
        {
            // Rounds to the nearest row or column index, e.g. a centre of 12.6 selects index 13.
            int positionConverted = (int)Math.Round(position);
            double[] cut = new double[data.GetLength(isX ? 1 : 0)];
            for (int i = 0; i < data.GetLength(isX ? 1 : 0); i ++)
            {
                double sum = 0;
                if (!isX) sum = data[i, positionConverted];
                if (isX) sum = data[positionConverted, i];
                cut[i] = sum;
            }
            return cut;
        }

        private Tuple<double, double> CalculateSingleDimensionCenterAndWidth(int[,] data, bool isX, double widthLevel)
        {
            // The range check runs on every call, so an invalid level throws before the X axis is
            // computed.
            if (widthLevel <= 0 || widthLevel >= 1) throw new ArgumentOutOfRangeException("widthLevel should be between 0 and 1 non-inclusive");

            double sum = 0;
            double weightedSum = 0;
            // For X the profile runs along the second index and each entry sums one column; for Y
            // it runs along the first index and each entry sums one row.
            int dimensionCount = data.GetLength(isX ? 1 : 0);
            double[] cut = new double[dimensionCount];
            for (int i = 0; i < dimensionCount; i++)
            {
                double sumOfCut = 0;
                for (int j = 0; j < data.GetLength(isX ? 0 : 1); j ++)
                {
                    double value = 0;
                    if (isX) value = (double)data[j, i];
                    if (!isX) value = (double)data[i, j];
                    sumOfCut += value;
                }

                cut[i] = sumOfCut;
                sum += sumOfCut;
                // Example: a profile of 1, 2, 1 gives a sum of 4 and a weighted sum of 0 + 2 + 2 =
                // 4, so the centre is index 1.
                weightedSum += sumOfCut * i;
            }

            // An all-zero profile falls back to the middle index.
            double center = sum == 0 ? dimensionCount / 2d : weightedSum / sum;
            // The profile is passed with an x axis of consecutive values starting at 100, one per
            // index, and only the width field of the result is used.
            var result = calcSpectrumParams(Enumerable.Range(100, cut.Length).Select<int, double>(x => x).ToArray(), cut, widthLevel, false);

            return Tuple.Create(center, result.width);
        }

        public class CalculationResult
        {
            public double CenterX { get; set; }
            public double CenterY { get; set; }

            public double WidthX { get; set; }
            public double WidthY { get; set; }

            public double[] CutX { get; set; }
            public double[] CutY { get; set; }
        }
    }
}
